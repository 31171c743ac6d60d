// Stand-in for the game's own types (global namespace): the world's biomes and heights, the local
// player, the HUD, and the clutter system that draws grass patches around the player from its clutter
// list. A plain world, not the game's: each land biome and the sea lie in cells inside the rim.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Imitates the game's world as a hashed grid of 800-unit biome cells with fixed ground heights,
/// plus a local player that can teleport and a clutter system. Whenever that system is cleared or
/// the player has moved 64 units, it rebuilds one patch for each enabled entry that matches the
/// biome and altitude there. It fills each instance renderer in the patch with amount × distance /
/// 10 tufts and adds them to Drawn and Shadowed; for example, 80 × 60 / 10 gives 480 tufts.
/// </summary>
public class Heightmap
{
    [Flags]
    public enum Biome
    {
        Meadows = 1, BlackForest = 2, Swamp = 4, Mountain = 8, Plains = 16, Mistlands = 32,
        AshLands = 64, DeepNorth = 128, Ocean = 256,
    }
}

public class MessageHud
{
    public enum MessageType { TopLeft }
}

public class WorldGenerator
{
    public static WorldGenerator instance;

    private static readonly Heightmap.Biome[] Cells =
    {
        Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
        Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth,
        Heightmap.Biome.Ocean,
    };
    private static readonly float[] Ground = { 40f, 45f, 33.5f, 120f, 42f, 60f, 45f, 70f, 10f };

    /// <summary>The world is cut into 800-unit cells, each of one biome; the spawn cell is Meadows and
    /// all beyond the 10 000 rim is sea.</summary>
    private static int Cell(float x, float z)
    {
        if (x * x + z * z > 10000f * 10000f)
            return 8;
        int cx = (int)Math.Floor(x / 800f + 0.5f), cz = (int)Math.Floor(z / 800f + 0.5f);
        return cx == 0 && cz == 0 ? 0 : ((cx * 73856093 ^ cz * 19349663) % 9 + 9) % 9;
    }

    public Heightmap.Biome GetBiome(Vector3 p) => Cells[Cell(p.x, p.z)];

    public float GetHeight(float x, float z)
    {
        int cell = Cell(x, z);
        return Ground[cell] + (cell == 2 ? 1f : 4f) * Mathf.Sin(x / 37f) * Mathf.Cos(z / 53f);
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;

    private void Awake() => instance = this;

    /// <summary>
    /// Ignores heightMargin and always succeeds with the generator's height, whereas the game's
    /// version casts a ray downward and returns false when it hits nothing.
    /// </summary>
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        height = WorldGenerator.instance.GetHeight(p.x, p.z);
        return true;
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    private void Awake() => instance = this;
    public Heightmap.Biome GetCurrentBiome() => WorldGenerator.instance.GetBiome(Player.m_localPlayer.transform.position);
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public bool m_userHidden;
    private void Awake() => instance = this;
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    private bool _god, _ghost;
    private float _teleporting;

    private void Awake() => m_localPlayer = this;
    private void Update() => _teleporting -= Time.unscaledDeltaTime;

    public bool InGodMode() => _god;
    public bool InGhostMode() => _ghost;
    public void SetGodMode(bool on) => _god = on;
    public void SetGhostMode(bool on) => _ghost = on;
    public bool IsTeleporting() => _teleporting > 0f;

    /// <summary>A distant teleport keeps the player teleporting for two seconds while the area loads.</summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        _teleporting = distantTeleport ? 2f : 0f;
        return true;
    }

    /// <summary>
    /// Writes the text to the console, whereas the game's Player shows it on the message HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine($"[mensagem] {msg}");
}

public class InstanceRenderer : MonoBehaviour
{
    public Mesh m_mesh;
    public Material m_material;
    public Vector3 m_scale = Vector3.one;
    private ShadowCastingMode m_shadowCasting = ShadowCastingMode.On;
    private int m_instanceCount;
    private Matrix4x4[] m_instances;

    internal bool CastsShadows => m_shadowCasting != ShadowCastingMode.Off;

    /// <summary>Spreads the tufts over a disc around the centre, each scaled between min and max.</summary>
    internal void SetInstances(int count, Vector3 center, float radius, float min, float max, System.Random rng)
    {
        m_instanceCount = count;
        m_instances = new Matrix4x4[count];
        for (int i = 0; i < count; i++)
        {
            double a = rng.NextDouble() * Math.PI * 2, r = radius * Math.Sqrt(rng.NextDouble());
            float s = min + (max - min) * (float)rng.NextDouble();
            m_instances[i] = new Matrix4x4(new Vector4(s, 0, 0, 0), new Vector4(0, s, 0, 0), new Vector4(0, 0, s, 0),
                new Vector4(center.x + (float)(Math.Cos(a) * r), center.y, center.z + (float)(Math.Sin(a) * r), 1));
        }
    }
}

public class ClutterSystem : MonoBehaviour
{
    public enum Quality { Off, Med, High }

    [Serializable]
    public class Clutter
    {
        public string m_name = "";
        public bool m_enabled = true;
        public Heightmap.Biome m_biome;
        public bool m_instanced = true;
        public GameObject m_prefab;
        public int m_amount = 80;
        public float m_scaleMin = 1f, m_scaleMax = 1f;
        public float m_minAlt, m_maxAlt = 1000f;
    }

    public List<Clutter> m_clutter = GameClutter();
    public float m_distance;
    private Quality m_quality = Quality.High;
    private readonly List<GameObject> m_patches = new List<GameObject>();
    private Vector3 m_center;
    private bool m_dirty = true;
    /// <summary>Tufts drawn now, and how many of them cast shadows.</summary>
    internal int Drawn, Shadowed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => ApplySettings();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplySettings() => m_distance = m_quality == Quality.High ? 60f : 40f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ClearAll()
    {
        foreach (GameObject patch in m_patches)
            Destroy(patch);
        m_patches.Clear();
        Drawn = Shadowed = 0;
        m_dirty = true;
    }

    /// <summary>Patches are made anew after ClearAll or once the player has moved far.</summary>
    private void Update()
    {
        Player p = Player.m_localPlayer;
        if (p == null || (!m_dirty && (p.transform.position - m_center).magnitude < 64f))
            return;
        ClearAll();
        m_dirty = false;
        m_center = p.transform.position;
        if (m_quality == Quality.Off)
            return;
        Heightmap.Biome biome = WorldGenerator.instance.GetBiome(m_center);
        float alt = WorldGenerator.instance.GetHeight(m_center.x, m_center.z) - ZoneSystem.instance.m_waterLevel;
        var rng = new System.Random((int)m_center.x * 7919 + (int)m_center.z);
        foreach (Clutter c in m_clutter)
        {
            if (!c.m_enabled || c.m_prefab == null || (c.m_biome & biome) == 0 || alt < c.m_minAlt || alt > c.m_maxAlt)
                continue;
            GameObject patch = Instantiate(c.m_prefab);
            patch.transform.position = m_center;
            m_patches.Add(patch);
            int count = Mathf.RoundToInt(c.m_amount * m_distance / 10f);
            foreach (InstanceRenderer ir in patch.GetComponentsInChildren<InstanceRenderer>(true))
            {
                ir.SetInstances(count, m_center, Mathf.Min(m_distance, 30f), c.m_scaleMin, c.m_scaleMax, rng);
                Drawn += count;
                if (ir.CastsShadows)
                    Shadowed += count;
            }
        }
    }

    /// <summary>The game's clutter: grass in four biomes and stones on the mountains.</summary>
    private static List<Clutter> GameClutter()
    {
        var prefabs = new GameObject("clutter prefabs");
        prefabs.SetActive(false);
        var shader = new Shader("Custom/Vegetation", "_MainTex", "_Color", "_TerrainColorTex");
        Clutter Make(string name, string prefab, Heightmap.Biome biome, int amount, float min, float max, float height, float maxAlt)
        {
            var go = new GameObject(prefab);
            go.transform.SetParent(prefabs.transform);
            var ir = go.AddComponent<InstanceRenderer>();
            ir.m_mesh = new Mesh { bounds = new Bounds(new Vector3(0f, height / 2f, 0f), new Vector3(1f, height, 1f)) };
            ir.m_material = new Material(shader) { name = prefab };
            return new Clutter
            {
                m_name = name, m_biome = biome, m_prefab = go, m_amount = amount, m_scaleMin = min, m_scaleMax = max, m_maxAlt = maxAlt,
            };
        }
        return new List<Clutter>
        {
            Make("Grass meadows", "instanced_meadows_grass", Heightmap.Biome.Meadows, 80, 0.9f, 1.2f, 0.5f, 40f),
            Make("Grass forest", "instanced_forest_grass", Heightmap.Biome.BlackForest, 60, 0.8f, 1.1f, 0.6f, 60f),
            Make("Grass swamp", "instanced_swamp_grass", Heightmap.Biome.Swamp, 50, 0.9f, 1.3f, 0.7f, 20f),
            Make("Grass plains", "instanced_plains_grass", Heightmap.Biome.Plains, 70, 0.7f, 1.4f, 0.8f, 40f),
            Make("Stones mountain", "instanced_mountain_stones", Heightmap.Biome.Mountain, 20, 0.5f, 1f, 0.3f, 1000f),
        };
    }
}
