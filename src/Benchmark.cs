using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Overrun
{
    /// <summary>
    /// Measurement tool for recording videos and stats of the grass mod.
    ///
    /// ToggleHere runs the five modes at the current spot. It takes five
    /// screenshots and records the FPS of each mode.
    ///
    /// ToggleTour teleports to one spot in every biome of the world. It
    /// searches outward in a spiral for open ground, then looks for generated
    /// grass within walking distance and stands on it. It runs the five modes
    /// there and writes a full report.
    ///
    /// FPS comes from Time.unscaledDeltaTime over a real-time window, mean and
    /// minimum. The settings are put back as they were at the end.
    /// God and ghost mode while touring.
    /// </summary>
    internal static class Benchmark
    {
        private const float Settle = 5f;     // wait after changing grass
        private const float Measure = 4f;    // FPS window, in real seconds
        private static Coroutine _running;
        private static Snapshot _saved;
        private static bool _tour;
        private static bool _god;
        private static bool _ghost;
        private static Vector3 _startPos;
        private static Quaternion _startRot;

        internal static void ToggleHere(MonoBehaviour host) => Toggle(host, tour: false);
        internal static void ToggleTour(MonoBehaviour host) => Toggle(host, tour: true);

        private static void Toggle(MonoBehaviour host, bool tour)
        {
            // A second toggle while running cancels the run. Finish still restores the settings
            // and, on a tour, the position.
            if (_running != null)
            {
                host.StopCoroutine(_running);
                Finish("Teste cancelado.");
                return;
            }
            Player p = Player.m_localPlayer;
            if (p == null) return;
            // Taken before anything changes. Mode 5 and Finish both return to this copy.
            _saved = Snapshot.Take();
            _tour = tour;
            // The start is both the origin of the biome search and the point Finish returns to.
            _startPos = p.transform.position;
            _startRot = p.transform.rotation;
            _running = host.StartCoroutine(tour ? RunTour() : RunHere());
        }

        private static IEnumerator RunHere()
        {
            string dir = NewDir("");
            var report = Header("Lugar atual");
            yield return RunModes(dir, "", report);
            File.WriteAllText(Path.Combine(dir, "resultado.txt"), report.ToString());
            Finish("Teste concluído! Prints e FPS em BepInEx/Overrun_Testes");
        }

        // ------------------------------------------------------------------
        // Tour de biomas: teleporta sozinho para um ponto de cada bioma.
        // ------------------------------------------------------------------
        private static readonly (Heightmap.Biome biome, string name)[] Tour =
        {
            (Heightmap.Biome.Meadows, "Prado"),
            (Heightmap.Biome.BlackForest, "Floresta_Negra"),
            (Heightmap.Biome.Swamp, "Pantano"),
            (Heightmap.Biome.Mountain, "Montanha"),
            (Heightmap.Biome.Plains, "Planicies"),
            (Heightmap.Biome.Mistlands, "Terras_Nebulosas"),
            (Heightmap.Biome.AshLands, "Ashlands"),
            (Heightmap.Biome.DeepNorth, "Deep_North"),
        };

        // Private fields of the game's InstanceRenderer: the active tuft count
        // and the tuft matrices.
        private static readonly AccessTools.FieldRef<InstanceRenderer, int> IrCount =
            AccessTools.FieldRefAccess<InstanceRenderer, int>("m_instanceCount");
        private static readonly AccessTools.FieldRef<InstanceRenderer, Matrix4x4[]> IrInstances =
            AccessTools.FieldRefAccess<InstanceRenderer, Matrix4x4[]>("m_instances");

        private static IEnumerator RunTour()
        {
            Player p = Player.m_localPlayer;
            // Only the tour changes god and ghost mode, so only a tour restores them.
            _god = p.InGodMode();
            _ghost = p.InGhostMode();
            p.SetGodMode(true);
            p.SetGhostMode(true);

            string root = NewDir("Biomas_");
            var report = Header("Tour por todos os biomas");
            for (int i = 0; i < Tour.Length; i++)
            {
                var (biome, name) = Tour[i];
                string label = $"{i + 1}_{name}";
                Say($"Tour Overrun {i + 1}/{Tour.Length}: procurando {name.Replace('_', ' ')}...");
                Vector3? found = null;
                // The iterator cannot return a value, so the result comes back through the
                // callback. It stays null when no spot qualifies.
                yield return FindBiome(biome, _startPos, v => found = v);
                if (found == null)
                {
                    report.AppendLine($"[{label}] não encontrado neste mundo");
                    continue;
                }

                Vector3 at = found.Value;
                // The player arrives 2 units above the generated height so the landing is not
                // inside terrain.
                p.TeleportTo(at + Vector3.up * 2f, p.transform.rotation, true);
                yield return WaitTeleport(p);
                yield return new WaitForSecondsRealtime(4f);   // grass generates

                // Turn the mod on so the grass around is generated, then walk
                // onto the nearest patch.
                OverrunPlugin.Enabled.Value = true;
                // The mod must be on and set to a preset before searching, or no grass renderers
                // exist to find.
                GrassPanel.Select(GrassPreset.Medio);
                yield return new WaitForSecondsRealtime(Settle);
                // The 90-unit radius is measured on the ground plane only, ignoring height.
                Vector3? grass = FindGrassNear(p.transform.position, 90f, out int count, out string bestName);
                if (grass != null)
                {
                    Vector3 g = grass.Value;
                    // Without a solid height the patch keeps the mean tuft height.
                    if (ZoneSystem.instance != null &&
                        ZoneSystem.instance.GetSolidHeight(g, out float gh, 1000)) g.y = gh;
                    p.TeleportTo(g + Vector3.up * 0.5f, p.transform.rotation, false);
                    yield return WaitTeleport(p);
                    yield return new WaitForSecondsRealtime(2f);
                }

                report.AppendLine();
                report.AppendLine($"[{label}] posição {p.transform.position:F0} | grama: "
                                  + (grass != null ? $"{bestName} ({count} tufos)" : "nenhuma achada por perto"));
                // One numbered subfolder per biome, so the screenshots of the biomes don't
                // overwrite each other.
                string dir = Path.Combine(root, label);
                Directory.CreateDirectory(dir);
                yield return RunModes(dir, "", report);
            }
            File.WriteAllText(Path.Combine(root, "resultado.txt"), report.ToString());
            Finish("Tour concluído! Prints e FPS de cada bioma em BepInEx/Overrun_Testes");
        }

        // ------------------------------------------------------------------
        // Walks the five modes and records FPS + a screenshot of each one.
        // ------------------------------------------------------------------
        private static IEnumerator RunModes(string dir, string prefix, StringBuilder report)
        {
            // The first two characters of each name are the order prefix, which Say strips. Mode 5
            // reapplies the player's own settings for comparison.
            var modes = new List<(string name, Action apply)>
            {
                ("1_Jogo_original", () => OverrunPlugin.Enabled.Value = false),
                ("2_Baixo", () => { OverrunPlugin.Enabled.Value = true; GrassPanel.Select(GrassPreset.Baixo); }),
                ("3_Medio", () => { OverrunPlugin.Enabled.Value = true; GrassPanel.Select(GrassPreset.Medio); }),
                ("4_Maximo", () => { OverrunPlugin.Enabled.Value = true; GrassPanel.Select(GrassPreset.Maximo); }),
                ("5_Seu_ajuste", () => _saved.Restore()),
            };
            report.AppendLine("modo | FPS médio | FPS mínimo | print");
            for (int i = 0; i < modes.Count; i++)
            {
                var (name, apply) = modes[i];
                Say($"{name.Substring(2).Replace('_', ' ')}... fique parado");
                apply();
                yield return new WaitForSecondsRealtime(Settle);

                int frames = 0;
                float t0 = Time.unscaledTime;
                // Holds the longest frame time seen in the window, not a frame rate.
                float worst = 0f;
                while (Time.unscaledTime - t0 < Measure)
                {
                    frames++;
                    worst = Mathf.Max(worst, Time.unscaledDeltaTime);
                    yield return null;
                }
                // Mean FPS is frames over real elapsed time. For example, 240 frames in 4.0 s
                // gives 60.0. The elapsed time runs slightly past Measure because the loop ends on
                // the first frame beyond it.
                float avg = frames / (Time.unscaledTime - t0);
                // Minimum FPS is the reciprocal of the longest single frame, so a 0.05 s hitch
                // reports 20.0. The check keeps a zero frame time from dividing by zero.
                float min = worst > 0f ? 1f / worst : 0f;

                string file = Path.Combine(dir, prefix + name + ".png");
                // Remembers whether the player had hidden the HUD, so the capture leaves that
                // choice as it found it.
                bool hud = Hud.instance != null && Hud.instance.m_userHidden;
                if (Hud.instance != null) Hud.instance.m_userHidden = true;
                // Two frames pass so the HUD is already gone from the rendered image before the
                // capture.
                yield return null;
                yield return null;
                ScreenCapture.CaptureScreenshot(file);
                yield return new WaitForSecondsRealtime(0.8f);   // the file is written at the frame's end
                if (Hud.instance != null) Hud.instance.m_userHidden = hud;
                report.AppendLine($"{name} | {avg:0.0} | {min:0.0} | {Path.GetFileName(file)}");
                OverrunPlugin.Log($"Teste {Path.GetFileName(dir)} {name}: {avg:0.0} FPS médio, {min:0.0} mínimo");
            }
        }

        // ------------------------------------------------------------------
        // Finds the grass near a point. Grass is drawn by the game's
        // InstanceRenderer; the mean of the tuft positions of each grass or
        // moss renderer is taken as the patch, and within the radius the
        // renderer with the most tufts wins.
        // ------------------------------------------------------------------
        private static Vector3? FindGrassNear(Vector3 center, float radius,
            out int bestCount, out string bestName)
        {
            bestCount = 0;
            bestName = "";
            Vector3? best = null;
            foreach (InstanceRenderer ir in UnityEngine.Object.FindObjectsOfType<InstanceRenderer>())
            {
                string n = ir.gameObject.name.ToLowerInvariant();
                if (!(n.Contains("grass") || n.Contains("moss"))) continue;
                // Private fields are read through the FieldRefs declared above.
                int count = IrCount(ir);
                Matrix4x4[] instances = IrInstances(ir);
                if (count <= 0 || instances == null) continue;
                Vector3 mean = Vector3.zero;
                // Only the first count matrices are active tufts, and the array length bounds the
                // read.
                int take = Mathf.Min(count, instances.Length);
                for (int i = 0; i < take; i++) mean += (Vector3)instances[i].GetColumn(3);
                mean /= take;
                // When the mean lies far from the renderer, the matrices are
                // taken as local and moved into world space.
                Vector3 world = (mean - ir.transform.position).sqrMagnitude > 300f * 300f
                                && ir.transform.position != Vector3.zero
                    ? ir.transform.TransformPoint(mean)
                    : mean;
                var patch = new Vector2(world.x, world.z);
                if ((patch - new Vector2(center.x, center.z)).magnitude > radius) continue;
                // Strictly greater, so on a tie the first renderer found is kept.
                if (count <= bestCount) continue;
                bestCount = count;
                // Stripped only for the report text.
                bestName = ir.gameObject.name.Replace("(Clone)", "").Trim();
                best = world;
            }
            return best;
        }

        /// <summary>
        /// Searches outward from the starting point for somewhere on dry land
        /// of the desired biome, away from its edges and inside the world's
        /// rim. Reports null when nothing is found.
        /// </summary>
        private static IEnumerator FindBiome(Heightmap.Biome biome, Vector3 from, Action<Vector3?> done)
        {
            WorldGenerator wg = WorldGenerator.instance;
            // Falls back to a water level of 30 when there is no ZoneSystem.
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            // Every exit calls done, and null tells the caller that nothing was found.
            if (wg == null) { done(null); yield break; }

            // The starting spot is tried first, so a tour begun inside a biome stays where it is
            // for that biome.
            if (Ok(from.x, from.z)) { done(new Vector3(from.x, wg.GetHeight(from.x, from.z), from.z)); yield break; }
            // start tight and spreads wide
            for (float r = 150f; r <= 20000f; r += 150f)
            {
                // About one probe every 150 units along the ring, never fewer than 12. At r = 150
                // that gives 12, and at r = 1500 it gives 63.
                int n = Mathf.Max(12, Mathf.CeilToInt(2f * Mathf.PI * r / 150f));
                for (int i = 0; i < n; i++)
                {
                    float a = i * Mathf.PI * 2f / n;
                    float x = from.x + Mathf.Cos(a) * r;
                    float z = from.z + Mathf.Sin(a) * r;
                    if (Ok(x, z)) { done(new Vector3(x, wg.GetHeight(x, z), z)); yield break; }
                }
                // One ring per frame keeps the wide search from freezing the game.
                yield return null;
            }
            done(null);

            bool Ok(float x, float z)
            {
                if (x * x + z * z > 10000f * 10000f) return false;     // not on the rim of the world
                Vector3 at = new Vector3(x, 0f, z);
                if (wg.GetBiome(at) != biome) return false;
                // The spot itself must stand 1.5 above the water, and its four neighbours 1.
                if (wg.GetHeight(x, z) < water + 1.5f) return false;
                // margin of forty units: the spot and its surroundings stay in the biome
                foreach ((float dx, float dz) in new[] { (40f, 0f), (-40f, 0f), (0f, 40f), (0f, -40f) })
                {
                    Vector3 p = new Vector3(x + dx, 0f, z + dz);
                    if (wg.GetBiome(p) != biome || wg.GetHeight(p.x, p.z) < water + 1f) return false;
                }
                return true;
            }
        }

        private static IEnumerator WaitTeleport(Player p)
        {
            float t0 = Time.unscaledTime;
            // Waits half a second first so the teleport has begun before IsTeleporting is polled.
            // The wait is capped at 60 s.
            yield return new WaitForSecondsRealtime(0.5f);
            while (p != null && p.IsTeleporting() && Time.unscaledTime - t0 < 60f) yield return null;
        }

        private static string NewDir(string prefix)
        {
            // Each run gets its own folder, stamped to the second.
            string dir = Path.Combine(Paths.BepInExRootPath, "Overrun_Testes",
                prefix + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static StringBuilder Header(string title)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Overrun {OverrunPlugin.Version} - {title} - {DateTime.Now:dd/MM/yyyy HH:mm}");
            string biome = EnvMan.instance != null ? EnvMan.instance.GetCurrentBiome().ToString() : "?";
            sb.AppendLine($"Início: {biome} | Tela: {Screen.width}x{Screen.height} | Posição: {Player.m_localPlayer.transform.position:F0}");
            return sb;
        }

        private static void Finish(string msg)
        {
            _saved.Restore();
            // Cleared so the next toggle starts a run instead of cancelling one.
            _running = null;
            // The HUD is always shown again, even when a cancel happens mid-capture.
            if (Hud.instance != null) Hud.instance.m_userHidden = false;
            Player p = Player.m_localPlayer;
            if (_tour && p != null)
            {
                p.TeleportTo(_startPos, _startRot, true);
                p.SetGodMode(_god);
                p.SetGhostMode(_ghost);
                // Cleared so cancelling a later run at the current spot does not teleport.
                _tour = false;
            }
            Say(msg);
        }

        private static void Say(string msg)
        {
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, msg);
        }

        /// <summary>
        /// A copy of the mod's config values at the start of a run.
        /// </summary>
        private struct Snapshot
        {
            public bool Enabled;
            public bool Shadows;
            public GrassPreset Preset;
            public float Density;
            public float Distance;
            public float ShadowDist;
            public float Lod;

            public static Snapshot Take() => new Snapshot
            {
                Enabled = OverrunPlugin.Enabled.Value,
                Shadows = OverrunPlugin.GrassShadows.Value,
                Preset = OverrunPlugin.Preset.Value,
                Density = OverrunPlugin.GlobalDensity.Value,
                Distance = OverrunPlugin.Distance.Value,
                ShadowDist = OverrunPlugin.ShadowDistance.Value,
                Lod = OverrunPlugin.LodBias.Value,
            };

            public void Restore()
            {
                OverrunPlugin.Enabled.Value = Enabled;
                OverrunPlugin.GrassShadows.Value = Shadows;
                OverrunPlugin.Preset.Value = Preset;
                OverrunPlugin.GlobalDensity.Value = Density;
                OverrunPlugin.Distance.Value = Distance;
                OverrunPlugin.ShadowDistance.Value = ShadowDist;
                OverrunPlugin.LodBias.Value = Lod;
            }
        }
    }
}
