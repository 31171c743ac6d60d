using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace Overrun;

/// <summary>
/// Personalização de grama: as configurações valem na hora graças a um Harmony
/// Postfix em ClutterSystem.ApplySettings; dá para colocar grama em biomas onde o
/// jogo não coloca e uma cor por bioma. A lista de clutter guarda os valores
/// originais; cada mudança reconstrói a partir deles.
/// </summary>
[HarmonyPatch(typeof(ClutterSystem))]
internal static class GrassPatches
{
    /// <summary>Último ClutterSystem acordado (a grama é global, não depende de zona).</summary>
    private static ClutterSystem _instance;

    [HarmonyPostfix]
    [HarmonyPatch("Awake")]
    private static void AwakePostfix(ClutterSystem __instance)
    {
        // A new ClutterSystem brings its own clutter list, so entries recorded from an earlier
        // instance are dropped before the game's current values are taken as the baseline.
        _instance = __instance;
        Originals.Clear();
        Added.Clear();
        foreach (ClutterSystem.Clutter c in __instance.m_clutter)
            Originals[c] = new Original
            {
                Amount = c.m_amount, Min = c.m_scaleMin, Max = c.m_scaleMax, Prefab = c.m_prefab,
            };
        // Settings apply as soon as the system wakes, without waiting for a change in the panel.
        Apply();
    }

    /// <summary>A distância volta aos valores do jogo a cada ApplySettings.</summary>
    [HarmonyPostfix]
    [HarmonyPatch("ApplySettings")]
    private static void ApplySettingsPostfix(ClutterSystem __instance)
    {
        // With the mod off or clutter quality Off, the distance the game just set is left alone.
        if (!OverrunPlugin.Enabled.Value || QualityRef(__instance) == ClutterSystem.Quality.Off)
            return;
        DistanceRef(__instance) = OverrunPlugin.Distance.Value;
    }

    /// <summary>
    /// Recomputa a lista de clutter a partir dos valores originais e dos ajustes
    /// atuais (mod desligado = valores do jogo), adicionando grama onde faltar e
    /// aplicando a altura máxima.
    /// </summary>
    private static void Apply()
    {
        if (_instance == null)
            return;
        List<ClutterSystem.Clutter> list = _instance.m_clutter;

        // Grama adicionada em execução anterior sai da lista e do dicionário de originais.
        foreach (ClutterSystem.Clutter added in Added)
        {
            // Grass added by the last run is removed before AddMissingBiomes runs again, so
            // repeated applies never stack duplicate entries.
            list.Remove(added);
            Originals.Remove(added);
        }
        Added.Clear();

        // Prefabs antigos (cor já aplicada) voltam sempre aos originais antes de reavaliar.
        foreach (ClutterSystem.Clutter c in list)
        {
            // Every entry points back at its game prefab before the tinted copies below are
            // destroyed, so no entry keeps a destroyed copy.
            if (Originals.TryGetValue(c, out Original o))
                c.m_prefab = o.Prefab;
        }
        // Cópias de grama pintadas da rodada anterior (o objeto pai esconde todas).
        foreach (UnityEngine.Object o in Tinted)
        {
            // Unity's null check is also true for objects that were already destroyed.
            if (o != null)
            {
                // A copy's cached height and its renderers' shadow modes go with it.
                if (o is GameObject g)
                {
                    PrefabHeight.Remove(g);
                    foreach (InstanceRenderer ir in g.GetComponentsInChildren<InstanceRenderer>(true))
                        ShadowOrig.Remove(ir);
                    foreach (Renderer r in g.GetComponentsInChildren<Renderer>(true))
                        ShadowOrig.Remove(r);
                }
                UnityEngine.Object.Destroy(o);
            }
        }
        Tinted.Clear();

        bool on = OverrunPlugin.Enabled.Value;

        // Grama em biomas onde o jogo não coloca (o oceano fica de fora).
        if (on && OverrunPlugin.AddWhereMissing.Value)
            AddMissingBiomes(list);

        float maxH = OverrunPlugin.MaxHeight.Value;
        float gDens = OverrunPlugin.GlobalDensity.Value;
        foreach (ClutterSystem.Clutter c in list)
        {
            // Entries with no recorded original are not touched.
            if (!Originals.TryGetValue(c, out Original o))
                continue;
            if (!on)
            {
                c.m_amount = o.Amount;
                c.m_scaleMin = o.Min;
                c.m_scaleMax = o.Max;
                continue;
            }

            // Bioma único da máscara quando possível (a cor por bioma só cabe aí).
            Heightmap.Biome biome = SingleBiome(c.m_biome);
            float dens = 1f, low = 1f, high = 1f;
            bool found = false;
            // When a mask covers several configured biomes, the widest result wins: highest
            // density, smallest low, largest high. For example, 1.5/0.8/1.2 and 2/0.6/1.0 give
            // 2/0.6/1.2.
            foreach (Heightmap.Biome b in LandBiomes)
            {
                if ((c.m_biome & b) == 0 || !OverrunPlugin.Biomes.TryGetValue(b, out OverrunPlugin.BiomeConfig cfg))
                    continue;
                if (!found)
                {
                    dens = cfg.Density.Value; low = cfg.Low.Value; high = cfg.High.Value;
                    found = true;
                }
                else
                {
                    dens = Mathf.Max(dens, cfg.Density.Value);
                    low = Mathf.Min(low, cfg.Low.Value);
                    high = Mathf.Max(high, cfg.High.Value);
                }
            }
            if (!found)
            {
                // Grama de bioma sem config: valores originais.
                c.m_amount = o.Amount;
                c.m_scaleMin = o.Min;
                c.m_scaleMax = o.Max;
                continue;
            }

            // Always scaled from the game's amount, never from the last result. For example, 80 ×
            // 1.5 × 0.5 = 60. Negative products clamp to 0.
            c.m_amount = Mathf.Max(0, Mathf.RoundToInt(o.Amount * dens * gDens));
            float min = o.Min * low;
            float max = o.Max * high;
            float meshH = Height(o.Prefab);
            // A height of 0 (no mesh found) or a MaxHeight of 0 means no cap.
            if (meshH > 0.01f && maxH > 0f)
            {
                // This is the scale at which the blade top reaches maxH metres. For example, a 0.5
                // m mesh with maxH 0.4 gives cap 0.8, so max 1.2 becomes 0.8 and min is held to at
                // most 0.68.
                float cap = maxH / meshH;
                max = Mathf.Min(max, cap);
                min = Mathf.Min(min, max * 0.85f);
            }
            c.m_scaleMin = min;
            // Keeps max ≥ min after capping.
            c.m_scaleMax = Mathf.Max(min, max);

            // Cor por bioma (desmarcada = original): cópia pintada da grama.
            if (biome != 0 && OverrunPlugin.Biomes.TryGetValue(biome, out OverrunPlugin.BiomeConfig biomeCfg)
                && biomeCfg.Color.Value.a > 0.01f && IsGrass(o.Prefab))
                c.m_prefab = TintedCopy(o.Prefab, biomeCfg.Color.Value, biome);
        }

        // Sombra por prefab (também nas cópias pintadas).
        bool shadows = !on || OverrunPlugin.GrassShadows.Value;
        foreach (ClutterSystem.Clutter c in list)
            SetShadows(c.m_prefab, shadows);
    }

    /// <summary>Liga/desliga sombra de instâncias (estático) e objetos (CLOD).</summary>
    private static void SetShadows(GameObject prefab, bool on)
    {
        if (prefab == null)
            return;
        foreach (InstanceRenderer ir in prefab.GetComponentsInChildren<InstanceRenderer>(true))
        {
            // The mode seen the first time is stored as the original, before it is ever
            // overwritten. Later toggles restore that value.
            if (!ShadowOrig.ContainsKey(ir))
                ShadowOrig[ir] = IrShadow(ir);
            IrShadow(ir) = on ? ShadowOrig[ir] : ShadowCastingMode.Off;
        }
        foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
        {
            if (!ShadowOrig.ContainsKey(r))
                ShadowOrig[r] = r.shadowCastingMode;
            r.shadowCastingMode = on ? ShadowOrig[r] : ShadowCastingMode.Off;
        }
    }

    /// <summary>O bioma da máscara quando tem só um bit de bioma terrestre.</summary>
    private static Heightmap.Biome SingleBiome(Heightmap.Biome mask)
    {
        // Returns 0 when the mask has no land biome or has more than one.
        Heightmap.Biome found = 0;
        foreach (Heightmap.Biome b in LandBiomes)
        {
            if ((mask & b) == 0)
                continue;
            if (found != 0)
                return 0;
            found = b;
        }
        return found;
    }

    /// <summary>Adiciona grama a cada bioma de <see cref="LandBiomes"/> que ainda não tenha.</summary>
    private static void AddMissingBiomes(List<ClutterSystem.Clutter> list)
    {
        // Referência: a Grama do Prado instanciada; se não achar por nome, a primeira grama habilitada.
        ClutterSystem.Clutter model = list.FirstOrDefault(c => c.m_enabled && c.m_instanced &&
            c.m_prefab != null && c.m_prefab.name == "instanced_meadows_grass");
        if (model == null)
            model = list.FirstOrDefault(c => c.m_enabled && c.m_prefab != null && c.m_prefab.name.Contains("meadows_grass"));
        if (model == null)
        {
            OverrunPlugin.Log("Grama do Prado não encontrada; nenhum bioma ganhou grama nova.");
            return;
        }

        foreach (Heightmap.Biome bio in LandBiomes)
        {
            // A biome counts as having grass if any enabled entry with a grass or moss prefab
            // covers it.
            if (list.Any(c => c.m_enabled && (c.m_biome & bio) != 0 && IsGrass(c.m_prefab)))
                continue;
            ClutterSystem.Clutter c = new ClutterSystem.Clutter();
            // A reflection copy of the public fields: reference fields such as the prefab point to
            // the same objects as the model.
            foreach (FieldInfo f in typeof(ClutterSystem.Clutter).GetFields(BindingFlags.Public | BindingFlags.Instance))
                f.SetValue(c, f.GetValue(model));
            c.m_name = model.m_name + " (Overrun " + bio + ")";
            c.m_biome = bio;
            // The altitude range is widened so the model's own altitude band does not limit the
            // new biome.
            c.m_minAlt = 0f;
            c.m_maxAlt = 10000f;
            list.Add(c);
            Added.Add(c);
            // The model's recorded original is reused because its live values may already be
            // scaled by an earlier run.
            Original o = Originals.TryGetValue(model, out Original orig)
                ? orig
                : new Original { Amount = model.m_amount, Min = model.m_scaleMin, Max = model.m_scaleMax, Prefab = model.m_prefab };
            // The entry is registered so the loop in Apply scales it. It is removed again on the
            // next Apply.
            Originals[c] = o;
            OverrunPlugin.Log($"Grama adicionada em {bio}.");
        }
    }

    private static bool IsGrass(GameObject prefab) =>
        prefab != null && (prefab.name.ToLowerInvariant().Contains("grass") || prefab.name.ToLowerInvariant().Contains("moss"));

    /// <summary>
    /// Altura do prefab em cache: maior Y das meshes (InstanceRenderer e MeshFilter), escalado.
    /// </summary>
    private static readonly Dictionary<GameObject, float> PrefabHeight = new Dictionary<GameObject, float>();

    /// <summary>
    /// The result is cached per prefab and never recomputed. A result of 0 is cached as well.
    /// </summary>
    private static float Height(GameObject prefab)
    {
        if (prefab == null)
            return 0f;
        if (PrefabHeight.TryGetValue(prefab, out float cached))
            return cached;
        float h = 0f;
        foreach (InstanceRenderer ir in prefab.GetComponentsInChildren<InstanceRenderer>(true))
        {
            if (ir.m_mesh != null)
                h = Mathf.Max(h, ir.m_mesh.bounds.max.y * Mathf.Abs(ir.m_scale.y));
        }
        foreach (MeshFilter mf in prefab.GetComponentsInChildren<MeshFilter>(true))
        {
            if (mf.sharedMesh != null)
                h = Mathf.Max(h, mf.sharedMesh.bounds.max.y * Mathf.Abs(mf.transform.lossyScale.y));
        }
        PrefabHeight[prefab] = h;
        return h;
    }

    /// <summary>Cópias da grama com material pintado (destruídas na próxima aplicação).</summary>
    private static readonly List<UnityEngine.Object> Tinted = new List<UnityEngine.Object>();

    /// <summary>Sombra original por renderer (para restaurar ao religar).</summary>
    private static readonly Dictionary<UnityEngine.Object, ShadowCastingMode> ShadowOrig =
        new Dictionary<UnityEngine.Object, ShadowCastingMode>();

    /// <summary>Cópia do prefab de grama com os materiais pintados na cor do bioma.</summary>
    private static GameObject TintedCopy(GameObject prefab, Color color, Heightmap.Biome biome)
    {
        // Copies live under an inactive root so they never show in the world. The root survives
        // scene loads.
        if (_hiddenRoot == null)
        {
            _hiddenRoot = new GameObject("Overrun_GramaPintada");
            _hiddenRoot.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_hiddenRoot);
        }
        // The source gets its own shadow modes back first, so the copy records them as its originals.
        SetShadows(prefab, true);
        GameObject copy = UnityEngine.Object.Instantiate(prefab, _hiddenRoot.transform);
        copy.name = prefab.name + "_" + biome;
        Tinted.Add(copy);
        // The copy reuses the source's height so Height gives the same answer for both.
        PrefabHeight[copy] = Height(prefab);

        // Textura da cor do bioma, usada no lugar do _TerrainColorTex.
        Texture2D colorTex = SolidNoise(color);
        // Textures and materials go into Tinted so the next Apply destroys them along with the
        // copies.
        Tinted.Add(colorTex);

        foreach (InstanceRenderer ir in copy.GetComponentsInChildren<InstanceRenderer>(true))
        {
            if (ir.m_material != null)
                ir.m_material = Paint(ir.m_material, color, colorTex);
        }
        foreach (Renderer r in copy.GetComponentsInChildren<Renderer>(true))
            r.sharedMaterials = r.sharedMaterials.Select(m => m != null ? Paint(m, color, colorTex) : m).ToArray();
        return copy;
    }

    private static bool _loggedShader;

    /// <summary>Cópia do material pintada: troca o _TerrainColorTex pela textura da cor,
    /// aplica o _Color e, sem _TerrainColorTex, a cor principal.</summary>
    private static Material Paint(Material src, Color color, Texture2D colorTex)
    {
        // Works on a copy so the game prefab's material stays unchanged.
        Material m = new Material(src);
        m.name = src.name + "_Overrun";
        Tinted.Add(m);
        // The shader's property names are logged only once per session.
        if (!_loggedShader)
        {
            _loggedShader = true;
            Shader sh = src.shader;
            var props = new List<string>();
            for (int i = 0; i < sh.GetPropertyCount(); i++)
                props.Add(sh.GetPropertyName(i));
            OverrunPlugin.Log($"Shader da grama '{sh.name}': " + string.Join(", ", props));
        }
        if (m.HasProperty("_TerrainColorTex"))
            m.SetTexture("_TerrainColorTex", colorTex);
        if (m.HasProperty("_Color"))
            m.SetColor("_Color", color);
        if (m.HasProperty("_MainTex") && !m.HasProperty("_TerrainColorTex"))
            m.color = color;
        return m;
    }

    /// <summary>Textura 8x8 da cor pedida com leve variação de brilho (0.9–1.1).</summary>
    private static Texture2D SolidNoise(Color c)
    {
        Texture2D tex = new Texture2D(8, 8, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Repeat;
        tex.filterMode = FilterMode.Bilinear;
        tex.name = "Overrun_CorBioma";
        // Seeding with the colour's hash gives the same pattern to the same colour on every
        // rebuild. Brightness varies from 0.9 to 1.1, so a channel of 0.5 lands between 0.45 and
        // 0.55.
        var rng = new System.Random(c.GetHashCode());
        var pixels = new Color[64];
        for (int i = 0; i < 64; i++)
        {
            float v = 0.9f + (float)rng.NextDouble() * 0.2f;
            pixels[i] = new Color(c.r * v, c.g * v, c.b * v, 1f);
        }
        tex.SetPixels(pixels);
        tex.Apply(false, false);
        return tex;
    }


    /// <summary>Re-lê ajustes e reconstrói as instâncias de grama agora.</summary>
    internal static void Rebuild()
    {
        if (_instance == null)
            return;
        Apply();
        // Order: rebuild the clutter list, let the ApplySettings postfix set the distance, then
        // clear the patches so they regenerate with the new values.
        AccessTools.Method(typeof(ClutterSystem), "ApplySettings")?.Invoke(_instance, null);
        AccessTools.Method(typeof(ClutterSystem), "ClearAll")?.Invoke(_instance, null);
    }

    /// <summary>
    /// Harmony field references give access to ClutterSystem's fields by name.
    /// </summary>
    private static readonly AccessTools.FieldRef<ClutterSystem, float> DistanceRef =
        AccessTools.FieldRefAccess<ClutterSystem, float>("m_distance");
    private static readonly AccessTools.FieldRef<ClutterSystem, ClutterSystem.Quality> QualityRef =
        AccessTools.FieldRefAccess<ClutterSystem, ClutterSystem.Quality>("m_quality");

    private struct Original
    {
        public int Amount;
        public float Min, Max;
        public GameObject Prefab;
    }

    private static readonly Dictionary<ClutterSystem.Clutter, Original> Originals = new Dictionary<ClutterSystem.Clutter, Original>();
    private static readonly List<ClutterSystem.Clutter> Added = new List<ClutterSystem.Clutter>();

    private static GameObject _hiddenRoot;
    private static readonly AccessTools.FieldRef<InstanceRenderer, ShadowCastingMode> IrShadow =
        AccessTools.FieldRefAccess<InstanceRenderer, ShadowCastingMode>("m_shadowCasting");

    /// <summary>Biomas terrestres do jogo.</summary>
    internal static readonly Heightmap.Biome[] LandBiomes =
    {
        Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp,
        Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands,
        Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth,
    };
}
