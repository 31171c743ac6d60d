/*
 * These tests change the plugin's config entries and check how the clutter system's entries
 * follow: amount, scale range, prefab, shadows and distance. They also cover the quality settings
 * and colour grading the mod sets. Every test starts from Game.NewWorld. Each setting change must
 * take effect at once, with no extra frame. Turning the mod off must give back the game's own
 * values.
 */
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.PostProcessing;
using Xunit;
using Biome = Heightmap.Biome;

namespace Overrun.Tests;

public class GrassTests
{
    [Fact]
    public void StartBindsTheSettingsAndTheWakingClutterSystemTakesThem()
    {
        // The settings are changed in the callback passed to NewWorld, so the values must be read
        // while the clutter system wakes, not through a later change event.
        ClutterSystem cs = Game.NewWorld(() =>
        {
            OverrunPlugin.GlobalDensity.Value = 0.5f;
            OverrunPlugin.Biomes[Biome.Meadows].Density.Value = 1.5f;
            OverrunPlugin.Distance.Value = 150f;
        });

        // The changed value must also be saved to the config file named after the plugin GUID.
        Assert.Contains("GlobalDensity = 0.5", File.ReadAllText(Path.Combine(Paths.ConfigPath, OverrunPlugin.GUID + ".cfg")));
        Assert.Equal(60, Game.Entry(cs, "Grass meadows").m_amount);   // 80 x 1.5 x 0.5
        Assert.Equal(30, Game.Entry(cs, "Grass forest").m_amount);    // 60 x 1 x 0.5
        Assert.Equal(150f, cs.m_distance);
    }

    [Fact]
    public void EverySettingChangeRebuildsAtOnce()
    {
        ClutterSystem cs = Game.NewWorld();
        // The entries are checked straight after the two assignments; only the draw count needs a
        // frame.
        OverrunPlugin.GlobalDensity.Value = 2f;
        OverrunPlugin.Distance.Value = 200f;
        Assert.Equal(160, Game.Entry(cs, "Grass meadows").m_amount);
        Assert.Equal(200f, cs.m_distance);
        Runner.Frame();
        // The draw count scales with the new meadows amount of 160, so the rebuilt entry reached
        // the renderer within one frame.
        Assert.Equal(160 * 20, cs.Drawn);
    }

    [Fact]
    public void GameLevelSettingsFollowTheModAndFallBackToTheGame()
    {
        Game.NewWorld();
        ColorGradingModel grading = Object.FindObjectOfType<PostProcessingBehaviour>().profile.colorGrading;
        OverrunPlugin.SaturationLevel.Value = 1.3f;
        // With nothing else changed, the mod's shadow distance of 100 and LOD bias of 1.5 are
        // active, and saturation is written straight into the colour grading.
        Assert.Equal(100f, QualitySettings.shadowDistance);
        Assert.Equal(1.5f, QualitySettings.lodBias);
        Assert.Equal(1.3f, grading.settings.basic.saturation);

        // A shadow distance of 0.5 and a LOD bias of 0 are not applied; the game's 80 and 1 come
        // back instead.
        OverrunPlugin.ShadowDistance.Value = 0.5f;
        OverrunPlugin.LodBias.Value = 0f;
        Assert.Equal(80f, QualitySettings.shadowDistance);
        Assert.Equal(1f, QualitySettings.lodBias);

        OverrunPlugin.ShadowDistance.Value = 150f;
        OverrunPlugin.LodBias.Value = 2f;
        // Once the mod is disabled, even valid values give way to the game's own settings, and
        // saturation returns to 1.
        OverrunPlugin.Enabled.Value = false;
        Assert.Equal(80f, QualitySettings.shadowDistance);
        Assert.Equal(1f, QualitySettings.lodBias);
        Assert.Equal(1f, grading.settings.basic.saturation);
    }

    [Fact]
    public void AMaskOfSeveralBiomesTakesTheWidestValues()
    {
        ClutterSystem cs = Game.NewWorld();
        ClutterSystem.Clutter forest = Game.Entry(cs, "Grass forest");
        forest.m_biome = Biome.BlackForest | Biome.Swamp;
        OverrunPlugin.BiomeConfig f = OverrunPlugin.Biomes[Biome.BlackForest], s = OverrunPlugin.Biomes[Biome.Swamp];
        // Across the biomes in the mask, the smallest Low, the largest High and the largest
        // Density win; Swamp keeps a High of 1 and BlackForest keeps a Density of 1.
        f.Low.Value = 0.8f;
        f.High.Value = 1.2f;
        s.Density.Value = 2f;
        s.Low.Value = 0.6f;
        f.Color.Value = new Color(1f, 0f, 0f, 1f);

        Assert.Equal(120, forest.m_amount);             // 60 x max(1, 2)
        Assert.Equal(0.48f, forest.m_scaleMin, 4);      // 0.8 x min(0.8, 0.6)
        Assert.Equal(1.32f, forest.m_scaleMax, 4);      // 1.1 x max(1.2, 1)
        Assert.Equal("instanced_forest_grass", forest.m_prefab.name);   // no colour on a mixed mask
    }

    [Fact]
    public void MaxHeightCapsTheScaleAndZeroMeansNoCap()
    {
        ClutterSystem cs = Game.NewWorld();
        ClutterSystem.Clutter meadows = Game.Entry(cs, "Grass meadows");
        OverrunPlugin.MaxHeight.Value = 0.4f;          // 0.5 m mesh: cap 0.8
        Assert.Equal(0.8f, meadows.m_scaleMax, 4);
        Assert.Equal(0.68f, meadows.m_scaleMin, 4);

        // A MaxHeight of 0 lifts the cap, and the game's range of 0.9 to 1.2 returns.
        OverrunPlugin.MaxHeight.Value = 0f;
        Assert.Equal(1.2f, meadows.m_scaleMax, 4);
        Assert.Equal(0.9f, meadows.m_scaleMin, 4);
    }

    [Fact]
    public void GrassIsAddedOnceWhereALandBiomeLacksIt()
    {
        ClutterSystem cs = Game.NewWorld();
        // A second apply must not add the missing-biome grass again: exactly four added entries
        // remain.
        OverrunPlugin.GlobalDensity.Value = 1.5f;      // a second apply
        var added = cs.m_clutter.Where(c => c.m_name.Contains("(Overrun")).ToList();
        Assert.Equal(new[] { Biome.Mountain, Biome.Mistlands, Biome.AshLands, Biome.DeepNorth }, added.Select(c => c.m_biome));
        Assert.All(added, c => Assert.Equal("instanced_meadows_grass", c.m_prefab.name));
        // 120 is the meadows model's game amount of 80 times the density of 1.5.
        Assert.Equal(120, added[0].m_amount);           // scaled from the model's game amount

        Game.Run("goto 1500 1240");                     // a mountain: the added grass grows above the model's altitude band
        Runner.Frame();
        Assert.Equal(120 * 10 + 30 * 10, cs.Drawn);

        // Turning the option off removes every added entry.
        OverrunPlugin.AddWhereMissing.Value = false;
        Assert.DoesNotContain(cs.m_clutter, c => c.m_name.Contains("(Overrun"));
    }

    [Fact]
    public void ShadowsGoOffAndComeBackAsTheyWere()
    {
        ClutterSystem cs = Game.NewWorld();
        // The first InstanceRenderer is taken, including inactive children.
        InstanceRenderer ir = Game.Entry(cs, "Grass meadows").m_prefab.GetComponentsInChildren<InstanceRenderer>(true)[0];
        OverrunPlugin.GrassShadows.Value = false;
        Assert.False(ir.CastsShadows);
        Runner.Frame();
        // After a frame, no grass instance has been drawn with shadows.
        Assert.Equal(0, cs.Shadowed);

        OverrunPlugin.GrassShadows.Value = true;
        Assert.True(ir.CastsShadows);

        // A colour set while shadows are off: the tinted copy casts shadows again when they come back.
        OverrunPlugin.GrassShadows.Value = false;
        OverrunPlugin.Biomes[Biome.Meadows].Color.Value = new Color(1f, 0f, 0f, 1f);
        OverrunPlugin.GrassShadows.Value = true;
        // The prefab is fetched again because colouring swapped in a tinted copy; the renderer
        // fetched earlier belongs to the old prefab.
        Assert.True(Game.Entry(cs, "Grass meadows").m_prefab.GetComponentsInChildren<InstanceRenderer>(true)[0].CastsShadows);
    }

    [Fact]
    public void ModOffGivesBackTheGameValues()
    {
        ClutterSystem cs = Game.NewWorld();
        ClutterSystem.Clutter meadows = Game.Entry(cs, "Grass meadows");
        OverrunPlugin.GlobalDensity.Value = 2f;
        OverrunPlugin.MaxHeight.Value = 0.3f;
        OverrunPlugin.GrassShadows.Value = false;
        OverrunPlugin.Biomes[Biome.Meadows].Color.Value = new Color(1f, 0f, 0f, 1f);

        OverrunPlugin.Enabled.Value = false;
        // These are the game's meadows values, with the density, height cap, shadow and colour
        // changes all undone.
        Assert.Equal((80, 0.9f, 1.2f), (meadows.m_amount, meadows.m_scaleMin, meadows.m_scaleMax));
        Assert.Equal("instanced_meadows_grass", meadows.m_prefab.name);
        Assert.True(meadows.m_prefab.GetComponentsInChildren<InstanceRenderer>(true)[0].CastsShadows);
        // Five entries means the added missing-biome grass was removed.
        Assert.Equal(5, cs.m_clutter.Count);
        Assert.Equal(60f, cs.m_distance);

        // With clutter quality Off the mod leaves the game's distance alone.
        OverrunPlugin.Enabled.Value = true;
        // FieldRefAccess returns the private m_quality field by reference, so this assignment
        // writes into the clutter system itself.
        AccessTools.FieldRefAccess<ClutterSystem, ClutterSystem.Quality>("m_quality")(cs) = ClutterSystem.Quality.Off;
        OverrunPlugin.Distance.Value = 200f;
        // 40 is the game's own distance for quality Off; the 200 set just before is ignored.
        Assert.Equal(40f, cs.m_distance);
    }
}
