/*
 * Sets up the mod when it loads: it binds its config entries, checks that the game assembly is the
 * full build, and only then applies its Harmony patches. If the build is the demo, a small IMGUI
 * notice appears instead, and nothing is patched. MultiplayerGuard scans the other loaded plugins
 * and assemblies; once it decides a multiplayer mod is present, it removes every patch and stays
 * tripped for the rest of the session. Merc and Lights copy run-specific state into the JSON
 * metadata of a save and read it back from a Snapshot. Paths builds the file locations under
 * Unity's persistent data folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SaveAnywhere
{
    /// <summary>
    /// The GUID "saveanywhere" is repeated as the Harmony id in Boot and as the self-skip test in
    /// MultiplayerGuard.Check, so all three must stay equal.
    /// </summary>
    [BepInPlugin("saveanywhere", "Save Anywhere", Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Version = "1.8.1";
        public const string BugsUrl = "https://www.nexusmods.com/scavprototype/mods/885?tab=bugs";
        /// <summary>
        /// Assigned first thing in Awake; the static helpers below log through it, so they must not
        /// run before Awake.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        internal static ConfigEntry<KeyboardShortcut> SaveKey;
        internal static ConfigEntry<float> EnemyRadius;
        /// <summary>
        /// Stays null until Boot runs, which never happens on the demo build;
        /// MultiplayerGuard.Check tests it for null before unpatching.
        /// </summary>
        internal static Harmony HarmonyInstance;
        internal static ConfigEntry<bool> AutoSave;
        internal static ConfigEntry<float> AutoSaveMinutes;
        internal static ConfigEntry<bool> AutoSaveOnNewLayer;
        internal static ConfigEntry<int> SlotCount;
        internal static ConfigEntry<bool> CloudEnabled;
        internal static ConfigEntry<bool> CloudAsked;
        internal static ConfigEntry<bool> ShowCheatFlag;    // Debug: show the game's cheated flag in the slot rows

        /// <summary>
        /// Every config entry is bound before the demo check, so the config file lists all settings
        /// even when the mod turns itself off.
        /// </summary>
        void Awake()
        {
            Log = Logger;
            SaveKey = Config.Bind("Hotkeys", "SaveKey", new KeyboardShortcut(KeyCode.F5),
                "Saves the game where you stand.");
            EnemyRadius = Config.Bind("Safety", "EnemyRadius", 15f,
                "Saving is blocked while a living enemy is closer than this (meters).");
            AutoSave = Config.Bind("AutoSave", "Enabled", true,
                "Save automatically during a run. Can also be toggled from the pause menu.");
            AutoSaveMinutes = Config.Bind("AutoSave", "IntervalMinutes", 5f,
                "Minutes of play between auto-saves (minimum 1). Paused time doesn't count.");
            AutoSaveOnNewLayer = Config.Bind("AutoSave", "SaveOnNewLayer", true,
                "Also auto-save about 10 seconds after you arrive on a new layer.");
            SlotCount = Config.Bind("Slots", "SlotCount", 5,
                "How many manual save slots to show (1-10). Auto-save always has its own extra slot.");
            CloudEnabled = Config.Bind("Cloud", "Enabled", false,
                "Very experimental: upload your save slots to the Save Anywhere cloud so you can continue on another PC or Steam Deck. Turn it on or off with the Cloud saves button under SAVE SLOTS on the main menu.");
            CloudAsked = Config.Bind("Cloud", "Asked", false,
                "Whether you have already answered the cloud saves question. Set to false to see it again.");
            ShowCheatFlag = Config.Bind("Debug", "ShowCheatedFlag", true,
                "Debug: show on the SAVE SLOTS screen whether the game marked each save as cheated (Cheated: TRUE or FALSE).");

            // Runs before Boot so that on the demo no patch is ever applied and no game code is
            // touched.
            if (DemoGuard.IsDemo())
            {
                Log.LogWarning("Casualties: Unknown demo detected (game version " + Application.version + "). Save Anywhere only works with the full game, so it has turned itself off.");
                DemoGuard.ShowPopup();
                return;
            }

            Boot();
        }

        /// <summary>
        /// NoInlining keeps Boot's body out of Awake, so the types it uses are resolved only when
        /// Boot is actually called, after the demo check has passed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void Boot()
        {
            HarmonyInstance = new Harmony("saveanywhere");
            // PatchAll applies every Harmony patch class in this assembly under the "saveanywhere"
            // id, which is what UnpatchSelf later removes.
            HarmonyInstance.PatchAll();
            Runner.Ensure();
            Log.LogInfo("Save Anywhere " + Version + " loaded. " + SaveKey.Value + " or the pause menu to save. Game version " + Application.version + ".");
        }
    }

    /// <summary>
    /// The demo is an older build with different game code. Patching it breaks the game, so when its
    /// code is detected this mod shows a message and turns itself off.
    /// </summary>
    static class DemoGuard
    {
        /// <summary>
        /// Opened by the store button in DemoPopup.
        /// </summary>
        public const string StoreUrl = "https://store.steampowered.com/app/4576490/";
        /// <summary>
        /// Type names looked up in the game assembly; the demo is recognised by all of them being
        /// absent.
        /// </summary>
        static readonly string[] FullGameOnly = { "EndLabScript", "BlueHeart", "WWMRLight" };

        /// <summary>True when this is the demo build rather than the full game (assembly check only).</summary>
        public static bool IsDemo()
        {
            // Counts how many of the listed types are missing; the result is true only when every
            // one is missing, so with 2 of 3 missing, 2 != 3 and the build counts as full.
            int missing = 0;
            foreach (string t in FullGameOnly)
            {
                // With throwOnError false, an unknown type gives null instead of an exception; the
                // name is qualified with the game's Assembly-CSharp assembly.
                if (System.Type.GetType(t + ", Assembly-CSharp", false) == null)
                {
                    missing++;
                }
            }
            return missing == FullGameOnly.Length;
        }

        /// <summary>Shows the explanation on a hidden object that survives scene changes.</summary>
        public static void ShowPopup()
        {
            // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes, and
            // DontDestroyOnLoad keeps the popup alive through scene loads; the added component
            // then runs on its own.
            var go = new GameObject("SaveAnywhereDemoNotice");
            go.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(go);
            go.AddComponent<DemoPopup>();
        }
    }

    /// <summary>IMGUI notice shown when the demo build is detected.</summary>
    class DemoPopup : MonoBehaviour
    {
        /// <summary>
        /// Set to false only by the OK button, and nothing sets it back, so once dismissed the
        /// notice stays closed for the session.
        /// </summary>
        bool open = true;
        GameObject blocker;              // transparent click-eater while the popup is open

        /// <summary>
        /// Keeps a uGUI blocker in step with the IMGUI window: while open, a full-screen invisible
        /// Image on an overlay canvas catches UI clicks so the game's menus underneath don't react;
        /// after OK it is destroyed.
        /// </summary>
        void Update()
        {
            if (open && blocker == null)
            {
                blocker = new GameObject("SaveAnywhereDemoBlocker");
                DontDestroyOnLoad(blocker);
                var canvas = blocker.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // A very high sorting order puts this canvas above the game's own overlay
                // canvases, so the blocker takes the raycasts.
                canvas.sortingOrder = 32766;
                blocker.AddComponent<GraphicRaycaster>();
                var panel = new GameObject("Blocker");
                panel.transform.SetParent(blocker.transform, false);
                var img = panel.AddComponent<Image>();
                // Alpha zero makes the panel invisible, but it stays a raycast target, which is
                // what swallows the clicks.
                img.color = new Color(0f, 0f, 0f, 0.0f);
                RectTransform rr = img.rectTransform;
                // Anchors 0..1 with zero offsets stretch the panel over the whole canvas, whatever
                // the resolution.
                rr.anchorMin = Vector2.zero;
                rr.anchorMax = Vector2.one;
                rr.offsetMin = Vector2.zero;
                rr.offsetMax = Vector2.zero;
            }
            else if (!open && blocker != null)
            {
                Destroy(blocker);
                blocker = null;
            }
        }

        /// <summary>
        /// Built lazily inside OnGUI because GUI.skin can only be read during an IMGUI pass; each
        /// style is created once and then reused.
        /// </summary>
        GUIStyle title, body, btn;

        void OnGUI()
        {
            if (!open)
            {
                return;
            }
            if (title == null)
            {
                title = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = true };
                title.normal.textColor = new Color(1f, 0.75f, 0.20f);
                body = new GUIStyle(GUI.skin.label) { fontSize = 16, alignment = TextAnchor.UpperCenter, wordWrap = true, richText = true };
                body.normal.textColor = Color.white;
                btn = new GUIStyle(GUI.skin.button) { fontSize = 16, fontStyle = FontStyle.Bold };
            }
            // The scale is taken against a 1080-pixel-high reference with a floor of 0.75: a 2160
            // high screen gives 2.0, while 720 high would give 0.667 and is raised to 0.75.
            float uiScale = Mathf.Max(0.75f, Screen.height / 1080f);
            Matrix4x4 oldM = GUI.matrix;
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(uiScale, uiScale, 1f));
            // Screen size in scaled units, so the layout below works in reference coordinates: at
            // 2560x1440, uiScale is 1.333 and sw, sh become 1920, 1080.
            float sw = Screen.width / uiScale, sh = Screen.height / uiScale;
            // Draws a 75% black veil over the whole screen before the window, then resets
            // GUI.color so the window isn't tinted.
            GUI.color = new Color(0f, 0f, 0f, 0.75f);
            GUI.DrawTexture(new Rect(0, 0, sw, sh), Texture2D.whiteTexture);
            GUI.color = Color.white;
            const float w = 620f;
            // The window is centred horizontally with its top 180 units above mid-screen; height 0
            // lets GUILayout size it to its content. The same id is passed to FocusWindow, so the
            // two calls must use equal numbers.
            GUILayout.Window(5922307, new Rect((sw - w) * 0.5f, sh * 0.5f - 180f, w, 0f), Draw,
                "Save Anywhere " + Plugin.Version);
            GUI.FocusWindow(5922307);
            // Restores the previous matrix so other IMGUI code drawing later this frame is not
            // scaled.
            GUI.matrix = oldM;
        }

        /// <summary>
        /// Window callback: pressing OK only clears open, the next Update destroys the blocker, and
        /// the next OnGUI returns early.
        /// </summary>
        void Draw(int id)
        {
            GUILayout.Space(8f);
            GUILayout.Label("DEMO VERSION DETECTED", title);
            GUILayout.Space(8f);
            GUILayout.Label(
                "Save Anywhere only works with the <b>full game</b> of Casualties: Unknown. The demo is an" +
                " older build with different game code, so the mod has <b>turned itself off</b>.\n\n" +
                "Your game and saves aren't affected. Saving works the normal way.\n\n" +
                "<color=#ffd27f>Buy the full game on Steam to use Save Anywhere.</color>", body);
            GUILayout.Space(12f);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Open the Steam store page", btn, GUILayout.Height(36f)))
            {
                Application.OpenURL(DemoGuard.StoreUrl);
            }
            if (GUILayout.Button("OK", btn, GUILayout.Height(36f)))
            {
                open = false;
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(4f);
        }
    }

    /// <summary>
    /// Save Anywhere refuses to coexist with multiplayer mods.
    /// </summary>
    static class MultiplayerGuard
    {
        /// <summary>
        /// Filled only when Check trips, with the names of the mods, add-ons and network libraries
        /// that caused it.
        /// </summary>
        internal static readonly List<string> Found = new List<string>();
        /// <summary>At least one multiplayer mod was found. Everything must stop.</summary>
        internal static bool Detected;
        /// <summary>
        /// Matched as plain substrings of the normalised GUID, name and file name, so a broad entry
        /// such as "coop" or "lobby" hits any plugin whose text merely contains it.
        /// </summary>
        static readonly string[] PluginKeywords = { "quillmothmp", "quillmoth", "casualtiestogether",
            "casualtiesmp", "multiplayer", "coop", "netplay", "netcode", "lobby", "latejoin" };
        /// <summary>
        /// Matched as prefixes of the lowercased assembly name without Normalize, so the dots in
        /// entries like "unity.netcode" are kept.
        /// </summary>
        static readonly string[] NetLibraries = { "mirror", "unity.netcode", "fishnet", "photon", "litenetlib",
            "riptide", "kcp2k", "telepathy", "lidgren", "facepunch.steamworks",
            "unity.networking.transport", "unity.services.lobby", "unity.services.relay" };

        /// <summary>Cache per plugin GUID, since the reflection scan is not free.</summary>
        static readonly Dictionary<string, bool> offCache = new Dictionary<string, bool>();
        /// <summary>
        /// These log-once flags stop Check, which may run many times, from repeating the same info
        /// line.
        /// </summary>
        static bool offLogged;
        static bool libLogged;

        static string Normalize(string s)
        {
            // Lowercases and strips spaces, dashes, underscores and dots, e.g. "Net-Play Mod"
            // becomes "netplaymod", which contains "netplay"; null becomes an empty string.
            return s == null ? "" : s.ToLowerInvariant().Replace(" ", "").Replace("-", "").Replace("_", "").Replace(".", "");
        }

        static bool HasKeyword(string hay)
        {
            for (int i = 0; i < PluginKeywords.Length; i++)
            {
                if (hay.Contains(PluginKeywords[i]))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The assembly a plugin came from, even when its mod failed to load.</summary>
        static Assembly AssemblyOf(BepInEx.PluginInfo p)
        {
            // The plugin instance's type is tried first; if there is none, or reading it throws,
            // the loaded assemblies are searched for the plugin's file.
            try
            {
                if (!ReferenceEquals(p.Instance, null))
                {
                    return p.Instance.GetType().Assembly;
                }
            }
            catch (System.Exception) { }
            if (string.IsNullOrEmpty(p.Location))
            {
                return null;
            }
            // Matches a loaded, non-dynamic assembly by file location, ignoring case; dynamic
            // assemblies are skipped because they have no file location. The result is null when
            // nothing matches or the plugin has no location.
            foreach (Assembly a in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    if (!a.IsDynamic && string.Equals(a.Location, p.Location, System.StringComparison.OrdinalIgnoreCase))
                    {
                        return a;
                    }
                }
                catch (System.Exception) { }
            }
            return null;
        }

        /// <summary>True when the mod exposes a static FORCE_DISABLE_MP_MOD flag that is set.</summary>
        static bool SwitchedOff(BepInEx.PluginInfo p)
        {
            // The GUID is the cache key; a stored result skips the reflection scan entirely.
            string id = p.Metadata.GUID;
            bool cached;
            if (offCache.TryGetValue(id, out cached))
            {
                return cached;
            }
            // A mod without an instance yet is scanned but not cached, so a later Check, after the
            // instance exists, looks again and can reach a different answer.
            bool off = SwitchedOffNow(p);
            // Only cache once the mod has an instance.
            if (!ReferenceEquals(p.Instance, null))
            {
                offCache[id] = off;
            }
            return off;
        }

        /// <summary>
        /// Scans every type of the plugin's assembly for a static bool property, then field, named
        /// FORCE_DISABLE_MP_MOD, and returns true at the first one that reads true. Any failure to
        /// reach the assembly or its types counts as not switched off.
        /// </summary>
        static bool SwitchedOffNow(BepInEx.PluginInfo p)
        {
            Assembly asm = AssemblyOf(p);
            if (asm == null)
            {
                return false;
            }
            System.Type[] types;
            try
            {
                types = asm.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // When some types fail to load, the exception still carries the ones that did;
                // those that failed are null entries, skipped below.
                types = e.Types;
            }
            catch (System.Exception)
            {
                return false;
            }
            foreach (System.Type t in types)
            {
                if (t == null)
                {
                    continue;
                }
                try
                {
                    PropertyInfo prop = t.GetProperty("FORCE_DISABLE_MP_MOD", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    // Reading a static property runs its getter; a throw from it, or from the
                    // field read, only skips that type.
                    if (prop != null && prop.PropertyType == typeof(bool) && (bool)prop.GetValue(null, null))
                    {
                        return true;
                    }
                    FieldInfo field = t.GetField("FORCE_DISABLE_MP_MOD", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    if (field != null && field.FieldType == typeof(bool) && (bool)field.GetValue(null))
                    {
                        return true;
                    }
                }
                catch (System.Exception) { }
            }
            return false;
        }

        /// <summary>True when this library is the work of one of the switched-off mods.</summary>
        static bool OwnedByOff(Assembly lib, List<BepInEx.PluginInfo> off)
        {
            // A library belongs to a switched-off mod when it sits in the same folder as that
            // mod's DLL, or when the mod's assembly references it by simple name; any error for
            // one mod just moves on to the next.
            string dir = null;
            try
            {
                if (!lib.IsDynamic && !string.IsNullOrEmpty(lib.Location))
                {
                    dir = Path.GetDirectoryName(lib.Location);
                }
            }
            catch (System.Exception) { }
            string name = lib.GetName().Name;

            foreach (BepInEx.PluginInfo p in off)
            {
                try
                {
                    // Its own library: same folder.
                    if (dir != null && !string.IsNullOrEmpty(p.Location) &&
                        string.Equals(Path.GetDirectoryName(p.Location), dir, System.StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                    Assembly mine = AssemblyOf(p);
                    if (mine == null)
                    {
                        continue;
                    }
                    foreach (AssemblyName an in mine.GetReferencedAssemblies())
                    {
                        if (string.Equals(an.Name, name, System.StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                }
                catch (System.Exception) { }
            }
            return false;
        }

        /// <summary>
        /// Works in four passes over the loaded plugins: collect mods switched off by their own
        /// flag plus their direct add-ons, match keywords among the rest, add direct dependents of
        /// the matches, then list network libraries. Only a keyword match trips it; on tripping it
        /// records the names, clears Loader.Pending and removes every Harmony patch.
        /// </summary>
        internal static bool Check()
        {
            if (Detected)
            {
                return true;
            }

            var found = new List<string>();
            var sources = new HashSet<string>();
            var infos = BepInEx.Bootstrap.Chainloader.PluginInfos;

            // Mods switched off through their own flag. They are no longer a reason
            // to shut Save Anywhere down.
            var ignored = new HashSet<string>();
            var ignoredMods = new List<BepInEx.PluginInfo>();
            var ignoredNames = new List<string>();
            // This mod's own entry is skipped, so its GUID never counts toward any list.
            foreach (var kv in infos)
            {
                BepInEx.PluginInfo info = kv.Value;
                if (info == null || info.Metadata == null || info.Metadata.GUID == "saveanywhere")
                {
                    continue;
                }
                if (!SwitchedOff(info))
                {
                    continue;
                }
                ignored.Add(info.Metadata.GUID);
                ignoredMods.Add(info);
                ignoredNames.Add(info.Metadata.Name);
            }
            // An add-on that depends on a disabled mod also counts as disabled.
            if (ignored.Count > 0)
            {
                // One pass over the plugins: a plugin is marked here when one of its declared
                // dependencies is a mod already marked as switched off.
                foreach (var kv in infos)
                {
                    BepInEx.PluginInfo info = kv.Value;
                    if (info == null || info.Metadata == null || ignored.Contains(info.Metadata.GUID) || info.Dependencies == null)
                    {
                        continue;
                    }
                    foreach (BepInEx.BepInDependency d in info.Dependencies)
                    {
                        if (d != null && ignored.Contains(d.DependencyGUID))
                        {
                            ignored.Add(info.Metadata.GUID);
                            ignoredMods.Add(info);
                            ignoredNames.Add(info.Metadata.Name + " (add-on)");
                            break;
                        }
                    }
                }
                // Logged once per session, the first time any switched-off mod is seen, even if
                // the list grows later.
                if (!offLogged)
                {
                    offLogged = true;
                    Plugin.Log.LogInfo("Multiplayer mod found but switched off: " + string.Join(", ", ignoredNames.ToArray()) + ". Save Anywhere stays on.");
                }
            }

            foreach (var kv in infos)
            {
                BepInEx.PluginInfo info = kv.Value;
                if (info == null || info.Metadata == null || info.Metadata.GUID == "saveanywhere" || ignored.Contains(info.Metadata.GUID))
                {
                    continue;
                }
                string location = "";
                // A missing or malformed location leaves the file-name part empty rather than
                // aborting the scan.
                try { location = Path.GetFileNameWithoutExtension(info.Location); } catch (System.Exception) { }
                // The three parts are joined by "|", e.g. GUID "com.x.lobbytools" normalises to
                // "comxlobbytools", which matches "lobby" and records the plugin by its display
                // name.
                string hay = Normalize(info.Metadata.GUID) + "|" + Normalize(info.Metadata.Name) + "|" + Normalize(location);
                if (HasKeyword(hay))
                {
                    sources.Add(info.Metadata.GUID);
                    found.Add(info.Metadata.Name);
                }
            }

            // Add-ons of a multiplayer mod count as multiplayer.
            foreach (var kv in infos)
            {
                // Only direct dependents of a keyword match are added, and only to found, not to
                // sources, so a dependent of a dependent is not picked up.
                BepInEx.PluginInfo info = kv.Value;
                if (info == null || info.Metadata == null || sources.Contains(info.Metadata.GUID) || ignored.Contains(info.Metadata.GUID) || info.Dependencies == null)
                {
                    continue;
                }
                foreach (BepInEx.BepInDependency d in info.Dependencies)
                {
                    if (d != null && sources.Contains(d.DependencyGUID))
                    {
                        found.Add(info.Metadata.Name + " (multiplayer add-on)");
                        break;
                    }
                }
            }

            // Known network libraries are listed alongside a found multiplayer mod, unless one of the
            // switched-off mods brought them in. On their own they don't disable anything.
            var soloLibraries = new List<string>();
            Assembly[] all = System.AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < all.Length; i++)
            {
                string an;
                // An assembly whose name can't be read is skipped.
                try { an = all[i].GetName().Name; } catch (System.Exception) { continue; }
                if (an == null)
                {
                    continue;
                }
                string low = an.ToLowerInvariant();
                for (int k = 0; k < NetLibraries.Length; k++)
                {
                    if (low.StartsWith(NetLibraries[k]))
                    {
                        // A library that one of the switched-off mods brought in is dropped from
                        // the list; the inner loop stops at the first matching prefix either way.
                        if (ignoredMods.Count > 0 && OwnedByOff(all[i], ignoredMods))
                        {
                            break;
                        }
                        soloLibraries.Add(an + " (network library)");
                        break;
                    }
                }
            }

            // Network libraries alone never trip the guard: with no mod found the result is false,
            // and the library list is logged once.
            if (found.Count == 0)
            {
                if (soloLibraries.Count > 0 && !libLogged)
                {
                    libLogged = true;
                    Plugin.Log.LogInfo("Network library loaded by another mod (" + string.Join(", ", soloLibraries.ToArray()) + "), but no multiplayer mod found. Save Anywhere stays on.");
                }
                return false;
            }
            found.AddRange(soloLibraries);

            // Set before unpatching, so later calls return true at once even if the unpatch below
            // fails.
            Detected = true;
            Found.AddRange(found);
            Loader.Pending = null;
            try
            {
                if (Plugin.HarmonyInstance != null)
                {
                    // UnpatchSelf removes only the patches applied under this mod's own Harmony
                    // id; a failure is logged, and the guard still reports detection.
                    Plugin.HarmonyInstance.UnpatchSelf();
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Unpatch failed: " + e.Message);
            }
            Plugin.Log.LogWarning("Multiplayer detected (" + string.Join(", ", found.ToArray()) + "). Save Anywhere is now fully disabled.");
            return true;
        }
    }

    static class Merc
    {
        /// <summary>
        /// AccessTools.Field gives null when the private field isn't there, so every use of these
        /// two is guarded by a null check.
        /// </summary>
        static readonly FieldInfo BallField = AccessTools.Field(typeof(WorldGeneration), "spawnedMercBall");
        static readonly FieldInfo ChipField = AccessTools.Field(typeof(WorldGeneration), "chip");

        /// <summary>The nano-tech scanner chip a merc run looks for, keyed by biome depth.</summary>
        static string ChipId(int depth)
        {
            // Only depths 1, 2, 3, 4, 6 and 8 have a chip; any other depth gives null, and Apply
            // then skips the chip search.
            switch (depth)
            {
                case 1: return "regenerationchip";
                case 2: return "capacitorchip";
                case 3: return "swapchip";
                case 4: return "rejuvenationchip";
                case 6: return "aichip";
                case 8: return "kineticchip";
                default: return null;
            }
        }

        internal static void Capture(WorldGeneration w, Newtonsoft.Json.Linq.JObject m)
        {
            // Writes "canmerc" always, "mercball" only when the private field was found, and
            // "chipx"/"chipy" only while the camera holds a chip marker.
            m["canmerc"] = w.canStartMercRun;
            if (BallField != null)
            {
                m["mercball"] = (bool)BallField.GetValue(w);
            }
            Vector2? c = PlayerCamera.main.chipHeight;
            if (c != null)
            {
                m["chipx"] = c.Value.x;
                m["chipy"] = c.Value.y;
            }
        }

        internal static void Apply(WorldGeneration w, Snapshot s)
        {
            // A flag that was recorded is restored as saved; with no flag, an active merc run gets
            // it cleared.
            bool hasFlag = s.Meta["canmerc"] != null;
            if (hasFlag)
            {
                w.canStartMercRun = (bool)s.Meta["canmerc"];
            }
            else if (w.isMercRun)
            {
                // No flag recorded: clear it rather than leaving it unchanged.
                w.canStartMercRun = false;
            }
            bool mb;
            if (BallField != null)
            {
                if (s.Meta["mercball"] != null)
                {
                    mb = (bool)s.Meta["mercball"];
                }
                else
                {
                    // No recorded flag (an older save): fall back to what the world shows.
                    mb = w.isMercRun ||
                        Item.allItems.Any(x => x != null && x.id == "nanotechscanner") ||
                        UnityEngine.Object.FindObjectsOfType<Transform>().Any(t => t.parent == null && t.name.StartsWith("techball"));
                }
                // The ball flag is only ever raised here, never lowered, so a true value already
                // on the world survives a save that recorded false.
                if (mb)
                {
                    BallField.SetValue(w, true);
                }
            }
            Vector2? restored = null;
            if (s.Meta["chipx"] != null)
            {
                // Only chipx is tested; the saved pair is written together by Capture.
                restored = new Vector2((float)s.Meta["chipx"], (float)s.Meta["chipy"]);
            }
            // The chip is looked up when a marker was recorded (nearest match), or when no flag was
            // recorded and a merc run is already on (first match).
            string chipId = ChipId(w.biomeDepth);
            Item found = null;
            // The search needs a chip id for this depth, and either a saved marker or an active
            // merc run with no saved flag.
            if (chipId != null && (restored != null || (!hasFlag && w.isMercRun)))
            {
                float best = float.MaxValue;
                foreach (Item it in Item.allItems)
                {
                    // Only chips lying loose in the world, with no parent, are candidates.
                    if (it == null || it.id != chipId || it.transform.parent != null)
                    {
                        continue;
                    }
                    // With a marker, the nearest chip wins. Without one, every distance is 0, and
                    // since later candidates fail 0 < 0, the first chip found wins.
                    float d = restored != null
                        ? Vector2.Distance((Vector2)it.transform.position, restored.Value)
                        : 0f;
                    if (d < best)
                    {
                        best = d;
                        found = it;
                    }
                }
            }
            if (found != null)
            {
                if (ChipField != null)
                {
                    ChipField.SetValue(w, found.transform);
                }
                // When no marker was saved, the chip that was found supplies the marker position.
                if (restored == null)
                {
                    restored = (Vector2)found.transform.position;
                }
            }
            if (restored != null)
            {
                PlayerCamera.main.SetChipIndicatorPos(restored);
                Plugin.Log.LogInfo("Restored the nano-tech scanner chip marker.");
            }
        }
    }

    /// <summary>
    /// Carried click-on lights (flashlight, emergency light): their on/off state is captured with the
    /// body and set again on load.
    /// </summary>
    static class Lights
    {
        static readonly string[] Ids = { "flashlight", "emergencylight" };

        static CustomItemBehaviour Of(Item it)
        {
            // Returns the behaviour only for the two light ids, and null for any other item or a
            // null item.
            return it == null || System.Array.IndexOf(Ids, it.id) < 0 ? null : it.GetComponent<CustomItemBehaviour>();
        }

        internal static int State(Item it)
        {
            CustomItemBehaviour c = Of(it);
            // Zero covers both an off light and an item that isn't one of the lights; CaptureBody
            // treats it as nothing to save.
            return c == null ? 0 : c.state;
        }

        internal static void Set(Item it, int state)
        {
            CustomItemBehaviour c = Of(it);
            if (c != null)
            {
                c.state = state;
            }
        }

        static string Key(Item it)
        {
            Transform p = it.transform.parent;
            // Pairs the id with the parent's name minus "(Clone)": a flashlight under
            // "Hand(Clone)" gives "flashlight|Hand", and one with no parent gives "flashlight|".
            return it.id + "|" + (p == null ? "" : p.name.Replace("(Clone)", "").Trim());
        }

        internal static void CaptureBody(Body b, Newtonsoft.Json.Linq.JObject m)
        {
            var arr = new Newtonsoft.Json.Linq.JArray();
            // Includes inactive children, and records only nonzero states; the "lights" key is
            // written only when at least one light is on.
            foreach (Item it in b.GetComponentsInChildren<Item>(true))
            {
                int st = State(it);
                if (st == 0)
                {
                    continue;
                }
                var o = new Newtonsoft.Json.Linq.JObject();
                o["id"] = it.id;
                o["key"] = Key(it);
                o["st"] = st;
                arr.Add(o);
            }
            if (arr.Count > 0)
            {
                m["lights"] = arr;
            }
        }

        /// <summary>
        /// Restores in two passes: first each entry takes a light with the same id and parent key,
        /// then the leftovers take any light with the same id. Each item is used once. Saved A and
        /// B flashlights meeting lights under A and C give A to A and B's state to C.
        /// </summary>
        internal static void ApplyBody(Body b, Snapshot s)
        {
            var arr = s.Meta["lights"] as Newtonsoft.Json.Linq.JArray;
            if (arr == null)
            {
                return;
            }
            // Only lights whose states are listed are changed; lights not in the saved list keep
            // whatever state they load with.
            var pool = new List<Item>();
            foreach (Item it in b.GetComponentsInChildren<Item>(true))
            {
                if (Of(it) != null)
                {
                    pool.Add(it);
                }
            }
            int n = 0;
            var pending = new List<Newtonsoft.Json.Linq.JObject>();
            foreach (Newtonsoft.Json.Linq.JToken t in arr)
            {
                var o = (Newtonsoft.Json.Linq.JObject)t;
                string key = (string)o["key"];
                Item it = pool.Find(x => Key(x) == key);
                if (it == null)
                {
                    pending.Add(o);
                    continue;
                }
                Set(it, (int)o["st"]);
                pool.Remove(it);
                n++;
            }
            foreach (Newtonsoft.Json.Linq.JObject o in pending)
            {
                string id = (string)o["id"];
                Item it = pool.Find(x => x.id == id);
                // An entry with no remaining item of its id is dropped without a log line; the
                // count only covers lights actually set.
                if (it == null)
                {
                    continue;
                }
                Set(it, (int)o["st"]);
                pool.Remove(it);
                n++;
            }
            if (n > 0)
            {
                Plugin.Log.LogInfo("Turned " + n + " carried light(s) back on.");
            }
        }
    }

    /// <summary>
    /// Paths are built by joining onto Unity's persistent data folder with a backslash.
    /// </summary>
    static class Paths
    {
        public static string Dir { get { return Application.persistentDataPath; } }
        public static string Save { get { return Dir + "\\save.sv"; } }
        public static string Snap { get { return Dir + "\\saveanywhere.sav"; } }

        /// <summary>
        /// For display, the path is cut to start at its "AppData" segment after forward slashes
        /// become backslashes, e.g. "C:/Users/name/AppData/LocalLow/X" becomes
        /// "AppData\LocalLow\X". Without that segment, the whole converted path is shown.
        /// </summary>
        public static string Shown
        {
            get
            {
                string d = Dir.Replace('/', '\\');
                int i = d.IndexOf("\\AppData\\", System.StringComparison.OrdinalIgnoreCase);
                return i >= 0 ? d.Substring(i + 1) : d;
            }
        }
    }
}
