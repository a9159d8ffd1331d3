/*
 * Tests what happens as the plugin starts. It binds its config with default values and shows a
 * one-time cloud-save prompt. It refuses to run in the demo build. It switches itself off when an
 * active multiplayer mod is loaded. MultiplayerRuleTests fills BepInEx's Chainloader.PluginInfos
 * directly, runs MultiplayerGuard.Check and clears every piece of shared state afterwards.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using Xunit;

namespace SaveAnywhere.Tests
{
    public class StartTests
    {
        [Fact]
        public void J1_StartsBindsConfigAndShowsTheMenu()
        {
            var run = HostRun.Start("screen\nclick \"No thanks\"\nscreen");
            Assert.Matches(@"Save Anywhere 1\.8\.1 loaded\. F5 or the pause menu to save\. Game version 1\.0\.2\.", run.Output);
            string cfg = File.ReadAllText(Path.Combine(run.Data + "-game", "BepInEx", "config", "saveanywhere.cfg"));
            // Default config values, plus the prompt's answer recorded as Asked = true.
            foreach (string key in new[] { "SaveKey = F5", "EnemyRadius = 15", "Enabled = true", "IntervalMinutes = 5", "SaveOnNewLayer = true",
                "SlotCount = 5", "Enabled = false", "Asked = true", "ShowCheatedFlag = true" })
                Assert.Contains(key, cfg);
            string first = run.Between("screen", 1);
            // On first start the cloud-save prompt covers the menu; after "No thanks" the menu
            // shows the slots button and cloud saves off.
            Assert.Contains("CLOUD SAVES (VERY EXPERIMENTAL)", first);
            Assert.Contains("button: Yes, turn on cloud saves", first);
            string after = run.Between("screen", 2);
            Assert.Contains("button: SAVE SLOTS", after);
            Assert.Contains("button: Cloud saves: OFF", after);
            Assert.DoesNotContain("CLOUD SAVES (VERY", after);
        }

        [Fact]
        public void J2_DemoBuildIsRefused()
        {
            // The --demo argument makes the host report a demo build.
            var run = HostRun.StartArgs("screen\nclick \"Open the Steam store page\"\nobjects\nclick OK\nscreen\nobjects", "--demo");
            Assert.Contains("demo detected (game version 0.9.4-demo)", run.Output);
            // In the demo build the normal startup message never appears.
            Assert.DoesNotContain("loaded. F5", run.Output);
            Assert.Contains("DEMO VERSION DETECTED", run.Between("screen", 1));
            Assert.Contains("OpenURL https://store.steampowered.com/app/4576490/", run.Between("click \"Open the Steam store page\""));
            Assert.DoesNotContain("DEMO VERSION DETECTED", run.Between("screen", 2));
            // The runner object is never created in the demo; the blocker object lives only while
            // its dialog is shown and is gone after OK.
            Assert.DoesNotContain("SaveAnywhereRunner", run.Output);
            Assert.Contains("SaveAnywhereDemoBlocker", run.Between("objects", 1));
            Assert.DoesNotContain("SaveAnywhereDemoBlocker", run.Between("objects", 2));
        }

        [Fact]
        public void J13_MultiplayerModTurnsThePluginOff()
        {
            // A plugin registered mid-game is picked up by the guard within the wait, and the
            // plugin then shuts down.
            var run = HostRun.Start("click \"No thanks\"\nclick NewGame\nwait 3\nplugin my.lobby.mod \"Lobby Tools\"\nwait 4\nscreen\n" +
                "click OK\nscreen\nkey F5\nwait 2\nkey Escape");
            Assert.Contains("Multiplayer detected (Lobby Tools)", run.Output);
            string shown = run.Between("screen", 1);
            Assert.Contains("MULTIPLAYER MOD DETECTED", shown);
            Assert.Contains("Found: Lobby Tools", shown);
            Assert.DoesNotContain("MULTIPLAYER MOD DETECTED", run.Between("screen", 2));
            // After shutdown F5 does not save, and no slot list is ever written.
            Assert.DoesNotContain("Saving...", run.After("key F5"));
            Assert.False(File.Exists(run.File("SaveAnywhere\\slots.json")));
            // The pause menu's patch is gone with the rest.
            Assert.DoesNotContain("Save Anywhere buttons", run.After("key Escape"));
        }

        [Fact]
        public void J13_SwitchedOffModAndLoneLibraryLeaveItOn()
        {
            // A network library loaded alone, plus a built lobby mod passed with --mod that is
            // switched off; neither stops saving.
            var run = HostRun.StartArgs("library Mirror.Transports\nwait 4\nclick \"No thanks\"\nclick NewGame\nwait 3\nkey F5\nwait 2",
                "--mod \"" + HostRun.BuiltLobbyMod + "\"");
            Assert.Contains("Multiplayer mod found but switched off: Lobby Mod. Save Anywhere stays on.", run.Output);
            Assert.Contains("Network library loaded by another mod (Mirror.Transports (network library)), but no multiplayer mod found.", run.Output);
            Assert.DoesNotContain("Multiplayer detected", run.Output);
            Assert.Contains("Saved layer 1 to slot 1", run.Output);
        }
    }

    static class Switched
    {
        /// <summary>
        /// Gives this test assembly a FORCE_DISABLE_MP_MOD field set to true, so a plugin entry
        /// pointing at this assembly reads as a switched-off multiplayer mod.
        /// </summary>
        public static bool FORCE_DISABLE_MP_MOD = true;
    }

    /// <summary>The multiplayer guard's rules, on BepInEx's plugin list directly.</summary>
    [Collection("statics")]
    public class MultiplayerRuleTests
    {
        /// <summary>
        /// Registers the given plugins by GUID on clean statics and runs the guard. The result is
        /// copied before the finally block clears Found, Detected and the plugin list, so no test
        /// sees another test's plugins.
        /// </summary>
        static List<string> Check(params PluginInfo[] infos)
        {
            Statics.Fresh();
            foreach (PluginInfo p in infos) Chainloader.PluginInfos[p.Metadata.GUID] = p;
            try
            {
                MultiplayerGuard.Check();
                return new List<string>(MultiplayerGuard.Found);
            }
            finally
            {
                Chainloader.PluginInfos.Clear();
                MultiplayerGuard.Detected = false;
                MultiplayerGuard.Found.Clear();
            }
        }

        /// <summary>
        /// Builds a plugin entry whose dependencies are the given GUIDs, with an optional dll path.
        /// </summary>
        static PluginInfo Mod(string guid, string name, string file = "", params string[] needs)
        {
            var deps = new List<BepInDependency>();
            foreach (string n in needs) deps.Add(new BepInDependency(n));
            return new PluginInfo(new BepInPlugin(guid, name, "1.0.0"), deps, file);
        }

        [Fact]
        public void KeywordsMatchGuidNameAndFileWithSeparatorsIgnored()
        {
            // "late-join" in the GUID, "Co-op" in the name and "Net_Play" in the file name each
            // match, with dashes and underscores ignored.
            Assert.Equal(new[] { "Tools" }, Check(Mod("com.x.late-join", "Tools")));
            Assert.Equal(new[] { "Co-op Tools" }, Check(Mod("a.b", "Co-op Tools")));
            Assert.Equal(new[] { "Helper" }, Check(Mod("a.c", "Helper", "/game/BepInEx/plugins/Net_Play.dll")));
            // An unrelated map mod is not reported, and neither is the entry with the GUID
            // "saveanywhere", although its name contains "Coop".
            Assert.Empty(Check(Mod("a.d", "Map Helper", "/game/BepInEx/plugins/maps.dll"), Mod("saveanywhere", "Save Anywhere Coop")));
        }

        [Fact]
        public void AddOnsOfAMultiplayerModCountAndAddOnsOfASwitchedOffOneDoNot()
        {
            // A plugin that depends on a multiplayer mod is reported too, tagged as an add-on.
            Assert.Equal(new[] { "Lobby", "Chat (multiplayer add-on)" },
                Check(Mod("x.lobby", "Lobby"), Mod("x.chat", "Chat", "", "x.lobby")));
            // The mod's own dll (here this test assembly) has FORCE_DISABLE_MP_MOD set.
            Assert.Empty(Check(Mod("y.coop", "Coop", typeof(Switched).Assembly.Location), Mod("y.addon", "Coop Extras", "", "y.coop")));
        }
    }
}
