// Stand-in for the game started with BepInEx: loads the plug-ins named on the command line as BepInEx
// does, builds a small world, runs frames and reads the player's typed commands, one a line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.PostProcessing;
using UnityEngine.UI;

public static class Runner
{
    private const string Help = "commands: key F7|F8|F9, wait S, ui, click N, set N VALUE, grass, goto X Z, quit";
    private static GameObject _manager;
    private static int _frame;

    public static void Main(string[] args)
    {
        foreach (string dll in args)
            LoadPlugins(Assembly.LoadFrom(Path.GetFullPath(dll)));
        BuildWorld();
        Frame();
        Console.WriteLine(Help);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            if (Console.IsInputRedirected)
                Console.WriteLine("> " + line);
            if (!Command(line))
                break;
        }
    }

    /// <summary>Adds each plug-in class of the assembly to the BepInEx manager object, which calls its Awake.</summary>
    public static void LoadPlugins(Assembly assembly)
    {
        if (_manager == null)
            _manager = new GameObject("BepInEx_Manager");
        // Plug-ins are added in the assembly's type order with no dependency checks; the BepInEx
        // chainloader sorts them by their declared dependencies first.
        foreach (Type t in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && !t.IsAbstract))
        {
            BepInPlugin info = t.GetCustomAttribute<BepInPlugin>();
            if (info == null)
                continue;
            Console.WriteLine($"[Info   :   BepInEx] Loading [{info.Name} {info.Version}]");
            _manager.AddComponent(t);
        }
    }

    /// <summary>A new world: every object but the plug-ins goes, then the game's systems, the player at
    /// the origin and the camera are made.</summary>
    public static void BuildWorld()
    {
        // Only the manager object is kept: objects passed to DontDestroyOnLoad are destroyed as
        // well, whereas a Unity scene load keeps them.
        foreach (GameObject go in GameObject.All.Where(g => g.transform.parent == null && g != _manager).ToArray())
            UnityEngine.Object.Destroy(go);
        WorldGenerator.instance = new WorldGenerator();
        new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
        new GameObject("_EnvMan").AddComponent<EnvMan>();
        new GameObject("Hud").AddComponent<Hud>();
        new GameObject("Main Camera").AddComponent<PostProcessingBehaviour>();
        new GameObject("Player").AddComponent<Player>().transform.position = new Vector3(0f, WorldGenerator.instance.GetHeight(0f, 0f), 0f);
        new GameObject("_ClutterSystem").AddComponent<ClutterSystem>();
    }

    /// <summary>One frame; it lasts longer the more tufts are drawn, and more for their shadows.</summary>
    public static void Frame()
    {
        ClutterSystem cs = UnityEngine.Object.FindObjectOfType<ClutterSystem>();
        float work = cs == null ? 0f : cs.Drawn + cs.Shadowed * QualitySettings.shadowDistance / 100f;
        Time.Advance((1f / 150f + work * 4e-6f) * (1f + 0.1f * Mathf.Sin(_frame++)));
        MonoBehaviour.RunFrame();
    }

    public static void Wait(float seconds)
    {
        float end = Time.unscaledTime + seconds;
        while (Time.unscaledTime < end)
            Frame();
    }

    /// <summary>Runs one typed command; false once the player quits.</summary>
    public static bool Command(string line)
    {
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0)
            return true;
        switch (w[0])
        {
            case "quit":
                return false;
            case "key" when w.Length == 2 && Enum.TryParse(w[1], true, out KeyCode key) && key != KeyCode.None:
                Input.Down.Add(key);
                Frame();
                Input.Down.Clear();
                break;
            case "wait" when w.Length == 2 && float.TryParse(w[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float s):
                Wait(s);
                break;
            case "ui":
                Ui(true);
                break;
            case "click" when w.Length == 2:
                if (Control(w[1]) is Button b)
                    b.onClick.Invoke();
                else
                    Console.WriteLine("no button " + w[1] + " in the open windows (see ui)");
                Frame();
                break;
            case "set" when w.Length == 3:
                Set(Control(w[1]), w[2]);
                Frame();
                break;
            case "grass":
                Grass();
                break;
            case "goto" when w.Length == 3 && float.TryParse(w[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                                           && float.TryParse(w[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z):
                var to = new Vector3(x, WorldGenerator.instance.GetHeight(x, z), z);
                Player.m_localPlayer.TeleportTo(to, Player.m_localPlayer.transform.rotation, true);
                Console.WriteLine($"player at {to:F0}, {WorldGenerator.instance.GetBiome(to)}");
                break;
            default:
                Console.WriteLine(Help);
                break;
        }
        return true;
    }

    private static Component Control(string number)
    {
        List<Component> controls = Ui(false);
        return int.TryParse(number, out int n) && n >= 1 && n <= controls.Count ? controls[n - 1] : null;
    }

    private static void Set(Component control, string value)
    {
        if (control is Slider slider && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
            slider.value = f;
        else if (control is Toggle toggle && (value == "on" || value == "off"))
            toggle.isOn = value == "on";
        else
            Console.WriteLine("set takes a slider's number and a number, or a toggle's number and on/off (see ui)");
    }

    /// <summary>The open windows' controls in order; when printing, every text and each control with its value.</summary>
    private static List<Component> Ui(bool print)
    {
        var controls = new List<Component>();
        if (print)
            Console.WriteLine(GUIManager.InputBlocked ? "(game input blocked)" : "(no window holds the input)");
        void Walk(Transform t)
        {
            if (!t.gameObject.activeInHierarchy)
                return;
            foreach (Component c in t.gameObject.Components)
            {
                string shown = c switch
                {
                    Text text => text.text,
                    Slider s => $"[{controls.Count + 1}] slider {s.value.ToString(CultureInfo.InvariantCulture)} ({s.minValue.ToString(CultureInfo.InvariantCulture)} - {s.maxValue.ToString(CultureInfo.InvariantCulture)})",
                    Toggle tg => $"[{controls.Count + 1}] toggle {(tg.isOn ? "on" : "off")} \"{Label(c)}\"",
                    Button => $"[{controls.Count + 1}] button \"{Label(c)}\"",
                    _ => null,
                };
                if (c is Slider || c is Toggle || c is Button)
                    controls.Add(c);
                if (print && shown != null)
                    Console.WriteLine(shown);
                if (c is Button || c is Toggle)
                    return;
            }
            foreach (Transform child in t.Children.ToArray())
                Walk(child);
        }
        Walk(GUIManager.CustomGUIFront.transform);
        if (print && controls.Count == 0)
            Console.WriteLine("no window is open");
        return controls;
    }

    private static string Label(Component control) => control.gameObject.GetComponentInChildren<Text>()?.text;

    private static void Grass()
    {
        ClutterSystem cs = UnityEngine.Object.FindObjectOfType<ClutterSystem>();
        ColorGradingModel grading = UnityEngine.Object.FindObjectOfType<PostProcessingBehaviour>().profile.colorGrading;
        Console.WriteLine(FormattableString.Invariant(
            $"distance {cs.m_distance:0} m | tufts drawn {cs.Drawn} ({cs.Shadowed} with shadows) | shadow distance {QualitySettings.shadowDistance:0} | LOD bias {QualitySettings.lodBias:0.0} | saturation {grading.settings.basic.saturation:0.00}"));
        foreach (ClutterSystem.Clutter c in cs.m_clutter)
        {
            InstanceRenderer ir = c.m_prefab.GetComponentsInChildren<InstanceRenderer>(true).FirstOrDefault();
            Color color = ir.m_material.color;
            Console.WriteLine(FormattableString.Invariant(
                $"{c.m_name} | {c.m_biome} | amount {c.m_amount} | scale {c.m_scaleMin:0.00}-{c.m_scaleMax:0.00} | {c.m_prefab.name} | color {color.r:0.00} {color.g:0.00} {color.b:0.00} | shadows {(ir.CastsShadows ? "on" : "off")}"));
        }
    }
}
