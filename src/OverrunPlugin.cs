using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.PostProcessing;

namespace Overrun;

/// <summary>
/// Entrada do mod: liga as configurações (arquivo BepInEx/config/&lt;GUID&gt;.cfg), aplica
/// os patches do Harmony e lê as teclas: F7 janela de presets, F8 teste aqui, F9 tour
/// de biomas. Toda mudança de configuração vale na hora.
/// </summary>
[BepInPlugin(GUID, "Overrun", Version)]
public class OverrunPlugin : BaseUnityPlugin
{
    public const string GUID = "overrun.grass";
    public const string Version = "1.0.0";

    internal static ConfigEntry<bool> Enabled, GrassShadows, AddWhereMissing;
    internal static ConfigEntry<GrassPreset> Preset;
    internal static ConfigEntry<float> GlobalDensity, MaxHeight, Distance, SaturationLevel, ShadowDistance, LodBias;
    internal static readonly Dictionary<Heightmap.Biome, BiomeConfig> Biomes = new Dictionary<Heightmap.Biome, BiomeConfig>();

    /// <summary>Ajustes de um bioma; cor com alfa 0 = cor do jogo.</summary>
    internal sealed class BiomeConfig
    {
        public string Label;
        public ConfigEntry<float> Density, Low, High;
        public ConfigEntry<Color> Color;
    }

    /// <summary>Nomes na ordem de <see cref="GrassPatches.LandBiomes"/>.</summary>
    private static readonly string[] BiomeLabels =
    {
        "Prado", "Floresta Negra", "Pântano", "Montanha", "Planícies", "Terras Nebulosas", "Ashlands", "Deep North",
    };

    private static ManualLogSource _log;
    // Valores do próprio jogo, para o mod desligado e as marcas "do jogo".
    private static float _gameShadowDistance, _gameLodBias, _gameSaturation;
    private static PostProcessingBehaviour _post;

    private void Awake()
    {
        _log = Logger;
        _gameShadowDistance = QualitySettings.shadowDistance;
        _gameLodBias = QualitySettings.lodBias;
        var medio = GrassPanel.Values[(int)GrassPreset.Medio];

        Enabled = Config.Bind("Geral", "Enabled", true, "Mod ativado");
        Preset = Config.Bind("Geral", "Preset", GrassPreset.Medio, "Baixo, Medio, Maximo ou Personalizado");
        GlobalDensity = Config.Bind("Geral", "GlobalDensity", medio.Density, "Densidade geral (todos os biomas)");
        MaxHeight = Config.Bind("Geral", "MaxHeight", 0f, "Altura máxima da grama em metros (0 = sem limite)");
        Distance = Config.Bind("Geral", "Distance", medio.Distance, "Distância da grama em metros");
        SaturationLevel = Config.Bind("Geral", "Saturation", 1f, "Saturação da imagem");
        AddWhereMissing = Config.Bind("Geral", "AddWhereMissing", true, "Grama em todos os biomas");
        GrassShadows = Config.Bind("Desempenho", "GrassShadows", medio.Shadows, "Sombra da grama");
        ShadowDistance = Config.Bind("Desempenho", "ShadowDistance", medio.ShadowDistance, "Distância das sombras (abaixo de 1 = do jogo)");
        LodBias = Config.Bind("Desempenho", "LodBias", medio.LodBias, "Detalhe ao longe (abaixo de 0.05 = do jogo)");
        for (int i = 0; i < GrassPatches.LandBiomes.Length; i++)
        {
            string label = BiomeLabels[i];
            Biomes[GrassPatches.LandBiomes[i]] = new BiomeConfig
            {
                Label = label,
                Density = Config.Bind(label, "Density", 1f, "Densidade"),
                Low = Config.Bind(label, "Low", 1f, "Tamanho da grama baixa"),
                High = Config.Bind(label, "High", 1f, "Tamanho da grama alta"),
                Color = Config.Bind(label, "Color", new Color(0.45f, 0.7f, 0.25f, 0f), "Cor da grama (alfa 0 = cor do jogo)"),
            };
        }

        Config.SettingChanged += (_, _) =>
        {
            ApplyGameSettings();
            GrassPatches.Rebuild();
        };
        ApplyGameSettings();
        new Harmony(GUID).PatchAll();
        Log($"Overrun {Version} carregado.");
    }

    private void Update()
    {
        // A câmera nasce com o mundo, depois do mod: a saturação entra assim que ela existir.
        if (_post == null && (_post = FindObjectOfType<PostProcessingBehaviour>()) != null)
        {
            _gameSaturation = _post.profile.colorGrading.settings.basic.saturation;
            ApplyGameSettings();
        }
        if (Input.GetKeyDown(KeyCode.F7))
        {
            if (GrassPanel.IsOpen || CustomPanel.IsOpen)
            {
                CustomPanel.Close();
                GrassPanel.Show(false);
            }
            else
                GrassPanel.Show(true);
        }
        if (Input.GetKeyDown(KeyCode.F8))
            Benchmark.ToggleHere(this);
        if (Input.GetKeyDown(KeyCode.F9))
            Benchmark.ToggleTour(this);
    }

    /// <summary>
    /// Sombras, detalhe ao longe e saturação; com o mod desligado, ou abaixo das marcas
    /// "do jogo", voltam os valores do jogo.
    /// </summary>
    private static void ApplyGameSettings()
    {
        bool on = Enabled.Value;
        QualitySettings.shadowDistance = on && ShadowDistance.Value >= 1f ? ShadowDistance.Value : _gameShadowDistance;
        QualitySettings.lodBias = on && LodBias.Value >= 0.05f ? LodBias.Value : _gameLodBias;
        if (_post == null)
            return;
        ColorGradingModel grading = _post.profile.colorGrading;
        ColorGradingModel.Settings settings = grading.settings;
        settings.basic.saturation = on ? SaturationLevel.Value : _gameSaturation;
        grading.settings = settings;
    }

    internal static void Log(string msg) => _log?.LogInfo(msg);
}
