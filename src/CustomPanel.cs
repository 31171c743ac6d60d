/*
 * Builds an in-game settings panel on the first Open and reuses it afterwards. Every control sits
 * in a fixed-height row inside a vertically laid-out scroll view. Each control reads and writes
 * one BepInEx config entry through a getter and setter lambda, and most writes also call
 * GrassPanel.MarkCustom. The refresh actions gathered while building are replayed on every Open,
 * so the controls show current config values. The two bottom buttons hide this panel and call
 * GrassPanel.Show, passing true for "Voltar" and false for "Fechar".
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Overrun;

/// <summary>
/// Painel embutido "Overrun — Personalizar" no próprio jogo (Jotunn GUI): grama
/// (densidade geral, altura máxima, distância, saturação, grama em todos os
/// biomas), desempenho (sombras, detalhe ao longe) e ajustes e cor por bioma.
/// Cada controle grava na config na hora.
/// </summary>
internal static class CustomPanel
{
    private const float HeaderWidth = 640f;

    /// <summary>
    /// Stays null until the first Open; after that it is only shown or hidden, never rebuilt.
    /// </summary>
    private static GameObject _panel;
    private static RectTransform _content;
    /// <summary>
    /// Filled by the UiKit controls during Create. It is cleared first so that a rebuild does not
    /// keep actions that point at old controls.
    /// </summary>
    private static readonly List<Action> _refreshers = new List<Action>();

    internal static bool IsOpen => _panel != null && _panel.activeSelf;

    internal static void Open()
    {
        if (_panel == null)
            Create();
        _panel.SetActive(true);
        // Runs after activation so that config changes made while the panel was closed appear in
        // the controls.
        foreach (Action a in _refreshers)
            a();
    }

    internal static void Close()
    {
        if (_panel != null)
            _panel.SetActive(false);
    }

    private static void Create()
    {
        _refreshers.Clear();
        _panel = GUIManager.Instance.CreateWoodpanel(
            GUIManager.CustomGUIFront.transform,
            new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, 760, 800, true);
        _panel.name = "Overrun_Personalizar";
        Transform p = _panel.transform;

        UiKit.Label(p, "Overrun — Personalizar", new Vector2(0f, 365f), 30, UiKit.Orange, 700f, 44f, TextAnchor.MiddleCenter);
        UiKit.Label(p, "Todas as opções do mod. As mudanças valem na hora.", new Vector2(0f, 330f), 16, UiKit.Dim, 700f, 24f, TextAnchor.MiddleCenter);

        ColorBlock cb = ColorBlock.defaultColorBlock;
        cb.normalColor = new Color(0.6f, 0.45f, 0.3f, 1f);
        cb.highlightedColor = new Color(0.8f, 0.6f, 0.35f, 1f);
        cb.pressedColor = new Color(1f, 0.63f, 0.24f, 1f);
        GameObject scroll = GUIManager.Instance.CreateScrollView(p, false, true, 10f, 6f, cb, new Color(0f, 0f, 0f, 0.35f), 700f, 600f);
        RectTransform sv = (RectTransform)scroll.transform;
        // With centred anchors, anchoredPosition is measured from the panel centre, so the view
        // sits 5 units above it.
        sv.anchorMax = sv.anchorMin = new Vector2(0.5f, 0.5f);
        sv.anchoredPosition = new Vector2(0f, 5f);
        _content = scroll.GetComponentInChildren<ScrollRect>().content;
        // Rows are placed only by this layout group. Each row's LayoutElement height decides the
        // spacing.
        VerticalLayoutGroup vlg = _content.GetComponent<VerticalLayoutGroup>();
        if (vlg == null)
            vlg = _content.gameObject.AddComponent<VerticalLayoutGroup>();
        vlg.childControlHeight = true;
        vlg.childControlWidth = true;
        vlg.childForceExpandHeight = false;
        vlg.childForceExpandWidth = true;
        vlg.spacing = 4f;
        vlg.padding = new RectOffset(10, 20, 10, 10);
        ContentSizeFitter fit = _content.GetComponent<ContentSizeFitter>();
        if (fit == null)
            fit = _content.gameObject.AddComponent<ContentSizeFitter>();
        // PreferredSize makes the content as tall as all rows together, so the scroll range grows
        // with the number of biome sections.
        fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        Header("Geral");
        Toggle("Mod ativado", OverrunPlugin.Enabled);
        Slider("Densidade geral (todos os biomas)", OverrunPlugin.GlobalDensity, 0.2f, 3f, 0.05f, v => v.ToString("0.00") + "x");
        // Values below 0.05 read "sem limite"; grass rebuilding applies the height cap only when
        // this value is above 0.
        Slider("Altura máxima da grama", OverrunPlugin.MaxHeight, 0f, 3f, 0.05f, v => v < 0.05f ? "sem limite" : v.ToString("0.00") + " m");
        Slider("Distância da grama", OverrunPlugin.Distance, 40f, 250f, 5f, v => v.ToString("0") + " m");
        // marksCustom is false here, so moving saturation is the one slider change that does not
        // call GrassPanel.MarkCustom.
        Slider("Saturação", OverrunPlugin.SaturationLevel, 0.8f, 1.5f, 0.01f, v => v.ToString("0.00"), false);
        Toggle("Grama em todos os biomas", OverrunPlugin.AddWhereMissing);

        Header("Desempenho");
        Toggle("Sombra da grama (desligar = mais FPS)", OverrunPlugin.GrassShadows);
        Slider("Distância das sombras", OverrunPlugin.ShadowDistance, 0f, 300f, 10f, v => v < 1f ? "do jogo" : v.ToString("0") + " m");
        Slider("Detalhe ao longe", OverrunPlugin.LodBias, 0f, 3f, 0.1f, v => v < 0.05f ? "do jogo" : v.ToString("0.0") + "x");

        // Adds one section per land biome that has a config entry. A biome without an entry gets
        // no section.
        foreach (Heightmap.Biome b in GrassPatches.LandBiomes)
        {
            if (!OverrunPlugin.Biomes.TryGetValue(b, out OverrunPlugin.BiomeConfig cfg))
                continue;
            Header(cfg.Label);
            Slider("Densidade", cfg.Density, 0f, 5f, 0.05f, v => v.ToString("0.00") + "x");
            Slider("Grama baixa (tamanho)", cfg.Low, 0.2f, 2f, 0.05f, v => v.ToString("0.00") + "x");
            Slider("Grama alta (tamanho)", cfg.High, 0.5f, 3f, 0.05f, v => v.ToString("0.00") + "x");
            ColorRows(cfg.Color);
        }

        UiKit.Button(p, "Voltar", new Vector2(-90f, -350f), 150f, 40f, () => { Close(); GrassPanel.Show(true); });
        UiKit.Button(p, "Fechar", new Vector2(90f, -350f), 150f, 40f, () => { Close(); GrassPanel.Show(false); });
        // The panel is built hidden; Open activates it right after Create returns.
        _panel.SetActive(false);
    }

    /// <summary>
    /// The height is set as both minimum and preferred, so the layout group can neither shrink the
    /// row nor stretch it.
    /// </summary>
    private static Transform Row(float height)
    {
        GameObject go = new GameObject("linha", typeof(RectTransform), typeof(LayoutElement));
        go.transform.SetParent(_content, false);
        LayoutElement le = go.GetComponent<LayoutElement>();
        le.preferredHeight = height;
        le.minHeight = height;
        return go.transform;
    }

    private static void Header(string text)
    {
        UiKit.Label(Row(46f), text, new Vector2(0f, -4f), 22, UiKit.Orange, HeaderWidth, 32f, TextAnchor.MiddleCenter);
    }

    /// <summary>
    /// Each slider occupies a 60-unit row. Its setter writes the config value at once.
    /// </summary>
    private static void Slider(string title, ConfigEntry<float> entry, float min, float max, float step, Func<float, string> fmt, bool marksCustom = true)
    {
        UiKit.Slider(Row(60f), title, 14f, 600f, min, max, step,
            () => entry.Value, v => { entry.Value = v; if (marksCustom) GrassPanel.MarkCustom(); }, fmt, _refreshers);
    }

    private static void Toggle(string title, ConfigEntry<bool> entry)
    {
        UiKit.Toggle(Row(36f), title, 0f, 600f,
            () => entry.Value, v => { entry.Value = v; GrassPanel.MarkCustom(); }, _refreshers);
    }

    private static void ColorRows(ConfigEntry<Color> entry)
    {
        // Alpha acts as the on/off flag, with above 0.01 meaning a custom colour. Toggling writes
        // only alpha, 1 or 0, and keeps RGB, so switching back on restores the previous colour.
        UiKit.Toggle(Row(36f), "Cor própria neste bioma (desmarcado = cor original do jogo)", 0f, 600f,
            () => entry.Value.a > 0.01f,
            v => { Color c = entry.Value; c.a = v ? 1f : 0f; entry.Value = c; GrassPanel.MarkCustom(); }, _refreshers);
        Channel("Vermelho", entry, 0);
        Channel("Verde", entry, 1);
        Channel("Azul", entry, 2);
    }

    private static void Channel(string name, ConfigEntry<Color> entry, int ch)
    {
        // Channel index 0, 1 or 2 selects r, g or b through the Color indexer. The label shows
        // 0–255, so 0.5 becomes RoundToInt(127.5) = 128.
        UiKit.Slider(Row(60f), "   " + name, 14f, 600f, 0f, 1f, 0.01f,
            () => entry.Value[ch],
            v =>
            {
                Color c = entry.Value;
                c[ch] = v;
                // Editing any channel also enables the custom colour. For example, (0.2, 0.6, 0.1,
                // 0) with red set to 0.3 is stored as (0.3, 0.6, 0.1, 1).
                if (c.a < 0.01f)
                    c.a = 1f;
                entry.Value = c;
                GrassPanel.MarkCustom();
            },
            v => Mathf.RoundToInt(v * 255f).ToString(), _refreshers);
    }

}
