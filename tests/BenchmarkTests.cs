/*
 * These tests drive the F8 benchmark and the F9 biome tour through Game.Run command scripts, then
 * read the report folders written under the BepInEx root. They check that each run finishes or
 * cancels with its message in the returned text, and that its results are present. They also check
 * that the player, the settings and the grass amounts afterwards match what they were before the
 * run.
 */
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

namespace Overrun.Tests;

public class BenchmarkTests
{
    /// <summary>
    /// Max uses the default string comparer, so this returns the latest run only while matching
    /// folder names sort in creation order; with no match it returns null and the Path.Combine that
    /// follows throws.
    /// </summary>
    private static string Newest(string pattern) =>
        Directory.GetDirectories(Path.Combine(Paths.BepInExRootPath, "Overrun_Testes"), pattern).Max();

    [Fact]
    public void F8MeasuresTheFiveModesHereAndPutsTheSettingsBack()
    {
        ClutterSystem cs = Game.NewWorld();
        // A custom density and preset are set before F8 so the test can prove the benchmark
        // restores them and does not leave its last mode in place.
        OverrunPlugin.GlobalDensity.Value = 1.2f;
        OverrunPlugin.Preset.Value = GrassPreset.Personalizado;

        Assert.Contains("Teste concluído!", Game.Run("key F8", "wait 60"));
        string dir = Newest("2*");
        // The first three lines are a header; each remaining row is split on " | ", giving the
        // mode label in column 0, the fps in column 1 and, in column 3, a file name inside the run
        // folder.
        string[] rows = File.ReadAllLines(Path.Combine(dir, "resultado.txt")).Skip(3).ToArray();
        Assert.Equal(new[] { "1_Jogo_original", "2_Baixo", "3_Medio", "4_Maximo", "5_Seu_ajuste" }, rows.Select(r => r.Split(" | ")[0]));
        // The invariant culture makes a value such as "45.3" parse the same on machines whose
        // locale uses a decimal comma.
        float[] fps = rows.Select(r => float.Parse(r.Split(" | ")[1], System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        // Baixo, Medio and Maximo must give strictly falling fps; the failure message lists all
        // five values.
        Assert.True(fps[1] > fps[2] && fps[2] > fps[3], string.Join(", ", fps));
        Assert.All(rows, r => Assert.True(File.Exists(Path.Combine(dir, r.Split(" | ")[3]))));

        Assert.Equal((true, 1.2f, GrassPreset.Personalizado), (OverrunPlugin.Enabled.Value, OverrunPlugin.GlobalDensity.Value, OverrunPlugin.Preset.Value));
        // 96 is the meadows amount of 80 times the restored density of 1.2.
        Assert.Equal(96, Game.Entry(cs, "Grass meadows").m_amount);
        Assert.False(Hud.instance.m_userHidden);
    }

    [Fact]
    public void F9ToursEveryBiomeStandsOnGrassAndReturns()
    {
        Game.NewWorld();
        Player p = Player.m_localPlayer;
        Vector3 start = p.transform.position;

        // The long wait leaves time for all eight biomes; each one must leave five PNGs and a
        // report line with its position, the grass prefab name and the tuft count.
        Assert.Contains("Tour concluído!", Game.Run("key F9", "wait 800"));
        string root = Newest("Biomas_*");
        string report = File.ReadAllText(Path.Combine(root, "resultado.txt"));
        foreach (string label in new[] { "1_Prado", "2_Floresta_Negra", "3_Pantano", "4_Montanha", "5_Planicies", "6_Terras_Nebulosas", "7_Ashlands", "8_Deep_North" })
        {
            Assert.Equal(5, Directory.GetFiles(Path.Combine(root, label), "*.png").Length);
            Assert.Matches($@"\[{label}\] posição .* \| grama: instanced_\w+_grass \(\d+ tufos\)", report);
        }
        // The tour must return the player to the start point and switch god and ghost mode off
        // again.
        Assert.True(p.transform.position == start);
        Assert.False(p.InGodMode() || p.InGhostMode());
    }

    [Fact]
    public void ASecondPressCancelsTheTourAndPutsEverythingBack()
    {
        ClutterSystem cs = Game.NewWorld();
        Player p = Player.m_localPlayer;
        Vector3 start = p.transform.position;

        string said = Game.Run("key F9", "wait 30");
        // Thirty frames into the tour, the player is still flying in god and ghost mode, so the
        // second press cancels it mid-run.
        Assert.True(p.InGodMode() && p.InGhostMode());
        Assert.Contains("Teste cancelado.", Game.Run("key F9"));
        Assert.True(p.transform.position == start);
        Assert.False(p.InGodMode() || p.InGhostMode());
        // The cancel restores the default Medio preset, so the meadows amount is back to its base
        // of 80.
        Assert.Equal((true, GrassPreset.Medio, 80), (OverrunPlugin.Enabled.Value, OverrunPlugin.Preset.Value, Game.Entry(cs, "Grass meadows").m_amount));
        // A further 60 frames give no message, so nothing from the cancelled tour keeps running.
        Assert.DoesNotContain("[mensagem]", Game.Run("wait 60"));
    }

    [Fact]
    public void ATourInAWorldWithNoDryLandReportsEachBiomeNotFound()
    {
        Game.NewWorld();
        // A water level of 1000 puts all land underwater, so every biome search fails.
        ZoneSystem.instance.m_waterLevel = 1000f;

        Assert.Contains("Tour concluído!", Game.Run("key F9", "wait 60"));
        string report = File.ReadAllText(Path.Combine(Newest("Biomas_*"), "resultado.txt"));
        // The split count minus one counts the occurrences; the test expects one per biome, eight
        // in all.
        Assert.Equal(8, report.Split("não encontrado neste mundo").Length - 1);
    }
}
