/*
 * These tests drive the F7 windows through Game.Run scripts that press keys, click numbered
 * controls, set control values and dump the UI as text. They check that the preset window applies
 * a preset at once and blocks input while open. They check that the custom panel writes each
 * setting as soon as it moves, and shows and saves current values.
 */
using System.IO;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace Overrun.Tests;

public class PanelTests
{
    [Fact]
    public void PresetWindowSelectsPresetsAndOpensTheCustomPanel()
    {
        ClutterSystem cs = Game.NewWorld();
        // F7 opens the preset window with Médio as the current preset, and input stays blocked
        // while it is open.
        Assert.Contains("Atual: Médio", Game.Run("key F7", "ui"));
        Assert.True(GUIManager.InputBlocked);

        string ui = Game.Run("click 1", "ui");                 // Baixo
        Assert.Contains("Atual: Baixo", ui);
        // Baixo's density is 0.6, so the meadows amount is 80 × 0.6 = 48.
        Assert.Equal(48, Game.Entry(cs, "Grass meadows").m_amount);
        Assert.Equal(60f, cs.m_distance);
        // Baixo also turns grass shadows off and sets a shadow distance of 50 and a LOD bias of 1.
        Assert.Equal((false, 50f, 1f), (OverrunPlugin.GrassShadows.Value, OverrunPlugin.ShadowDistance.Value, OverrunPlugin.LodBias.Value));

        Assert.Contains("Atual: Máximo", Game.Run("click 3", "ui"));
        // 128 is 80 × 1.6.
        Assert.Equal(128, Game.Entry(cs, "Grass meadows").m_amount);
        Assert.Equal(180f, cs.m_distance);

        // Personalizar replaces the preset window with the custom panel; F7 then closes it and
        // unblocks input.
        ui = Game.Run("click 4", "ui");                        // Personalizar
        Assert.Contains("Overrun — Personalizar", ui);
        Assert.DoesNotContain("Atual:", ui);
        Assert.Contains("no window is open", Game.Run("key F7", "ui"));
        Assert.False(GUIManager.InputBlocked);

        Assert.Contains("no window is open", Game.Run("key F7", "click 5", "ui"));   // Fechar
    }

    [Fact]
    public void CustomPanelWritesEachSettingAtOnceAndShowsCurrentValues()
    {
        ClutterSystem cs = Game.NewWorld();
        string ui = Game.Run("key F7", "click 4", "ui");
        foreach (string section in new[] { "Geral", "Desempenho", "Prado", "Floresta Negra", "Pântano", "Montanha", "Planícies", "Terras Nebulosas", "Ashlands", "Deep North" })
            Assert.Contains(section + "\n", ui);
        // Game.Number finds a control's number in the UI dump, so the later set and click commands
        // can address it.
        int density = Game.Number(ui, "Densidade geral");

        ui = Game.Run($"set {density} 1.5", "ui");
        // The label shows the value with two decimals.
        Assert.Contains("1.50x", ui);
        Assert.Equal(120, Game.Entry(cs, "Grass meadows").m_amount);
        Game.Run($"set {density} 1.47");                          // snaps to the 0.05 step
        // 1.47 / 0.05 = 29.4, which rounds to step 29, giving 1.45.
        Assert.Equal(1.45f, OverrunPlugin.GlobalDensity.Value, 4);

        // After a manual edit, the preset window reports Personalizado.
        Assert.Contains("Atual: Personalizado", Game.Run($"click {Game.Number(ui, "\"Voltar\"")}", "ui"));
        ui = Game.Run("click 1", "click 4", "ui");               // Baixo, then Personalizar again
        // Reopening the panel shows Baixo's 0.60x, and the config file holds the same value.
        Assert.Contains("Densidade geral (todos os biomas)\n0.60x", ui);
        Assert.Contains("GlobalDensity = 0.6", File.ReadAllText(Path.Combine(Paths.ConfigPath, OverrunPlugin.GUID + ".cfg")));

        Assert.Contains("no window is open", Game.Run($"click {Game.Number(ui, "\"Fechar\"")}", "ui"));
    }

    [Fact]
    public void AColourChannelPaintsTheBiomesGrassAndTheToggleGivesItBack()
    {
        ClutterSystem cs = Game.NewWorld();
        ClutterSystem.Clutter meadows = Game.Entry(cs, "Grass meadows");
        string ui = Game.Run("key F7", "click 4", "ui");
        // Setting the meadows red channel to 0.9 replaces only the meadows prefab with a tinted
        // copy named with the biome; forest keeps its own prefab.
        Game.Run($"set {Game.Number(ui, "Prado", "Vermelho")} 0.9");

        GameObject painted = meadows.m_prefab;
        Assert.Equal("instanced_meadows_grass_Meadows", painted.name);
        Assert.Equal(new Color(0.9f, 0.7f, 0.25f, 1f), painted.GetComponentsInChildren<InstanceRenderer>(true)[0].m_material.color);
        Assert.Equal("instanced_forest_grass", Game.Entry(cs, "Grass forest").m_prefab.name);
        Runner.Frame();
        // After a frame, a clone of the tinted copy exists in the scene.
        Assert.Contains(Object.FindObjectsOfType<InstanceRenderer>(), ir => ir.gameObject.name == "instanced_meadows_grass_Meadows(Clone)");

        // Turning the own colour off restores the original prefab and destroys the copy, which
        // then compares equal to null.
        Game.Run($"set {Game.Number(ui, "Prado", "Cor própria")} off");
        Assert.Equal("instanced_meadows_grass", meadows.m_prefab.name);
        Assert.True(painted == null);
    }
}
