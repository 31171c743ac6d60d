using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Overrun;

internal enum GrassPreset { Baixo, Medio, Maximo, Personalizado }

/// <summary>
/// Janela "Overrun" (F7): o preset atual, Baixo / Médio / Máximo, "Personalizar" para o
/// painel completo e "Fechar".
/// </summary>
internal static class GrassPanel
{
    /// <summary>Valores de cada preset, na ordem de <see cref="GrassPreset"/>; sobem do Baixo ao Máximo.</summary>
    internal static readonly (float Density, float Distance, bool Shadows, float ShadowDistance, float LodBias)[] Values =
    {
        (0.6f, 60f, false, 50f, 1f),
        (1f, 100f, true, 100f, 1.5f),
        (1.6f, 180f, true, 200f, 2.5f),
    };

    private static readonly string[] Names = { "Baixo", "Médio", "Máximo", "Personalizado" };

    private static GameObject _panel;
    private static Text _current;

    internal static bool IsOpen => _panel != null && _panel.activeSelf;

    /// <summary>Grava o preset e os seus valores; vale também sem a janela construída.</summary>
    internal static void Select(GrassPreset preset)
    {
        var v = Values[(int)preset];
        OverrunPlugin.Preset.Value = preset;
        OverrunPlugin.GlobalDensity.Value = v.Density;
        OverrunPlugin.Distance.Value = v.Distance;
        OverrunPlugin.GrassShadows.Value = v.Shadows;
        OverrunPlugin.ShadowDistance.Value = v.ShadowDistance;
        OverrunPlugin.LodBias.Value = v.LodBias;
        ShowCurrent();
    }

    /// <summary>Um ajuste feito à mão no painel: o preset passa a Personalizado.</summary>
    internal static void MarkCustom()
    {
        OverrunPlugin.Preset.Value = GrassPreset.Personalizado;
        ShowCurrent();
    }

    internal static void Show(bool visible)
    {
        if (_panel == null)
            Create();
        _panel.SetActive(visible);
        ShowCurrent();
        GUIManager.BlockInput(visible);
    }

    private static void ShowCurrent()
    {
        if (_current != null)
            _current.text = "Atual: " + Names[(int)OverrunPlugin.Preset.Value];
    }

    private static void Create()
    {
        _panel = GUIManager.Instance.CreateWoodpanel(
            GUIManager.CustomGUIFront.transform,
            new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, 420, 480, true);
        _panel.name = "Overrun_Presets";
        Transform p = _panel.transform;

        UiKit.Label(p, "Overrun — Grama", new Vector2(0f, 200f), 30, UiKit.Orange, 380f, 44f, TextAnchor.MiddleCenter);
        _current = UiKit.Label(p, "", new Vector2(0f, 160f), 18, UiKit.Dim, 380f, 28f, TextAnchor.MiddleCenter);
        float y = 100f;
        for (int i = 0; i < Values.Length; i++)
        {
            GrassPreset preset = (GrassPreset)i;
            UiKit.Button(p, Names[i], new Vector2(0f, y), 240f, 44f, () => Select(preset));
            y -= 56f;
        }
        UiKit.Button(p, "Personalizar", new Vector2(0f, y), 240f, 44f, () => { _panel.SetActive(false); CustomPanel.Open(); });
        UiKit.Button(p, "Fechar", new Vector2(0f, y - 70f), 240f, 44f, () => Show(false));
    }
}
