using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SaveAnywhere.Tests
{
    public class SavingTests
    {
        public const string NewRun = "click \"No thanks\"\nclick NewGame\nwait 3\n";

        [Fact]
        public void J3_QuickSaveGoesIntoTheRunsSlot()
        {
            var run = HostRun.Start(NewRun + "key F5\nscreen\nwait 2\nscreen\nkey F5\nwait 2\n" +
                "set Plugin.SlotCount.Value 1\ncall PlayerCamera.ToMainMenu\nwait 1\nclick NewGame\nwait 3\nkey F5\nscreen");
            Assert.Contains("label: Saving...", run.Between("screen", 1));
            Assert.Contains("label: Saved to slot 1", run.Between("screen", 2));
            Assert.Contains("Saved layer 1 to slot 1", run.Between("key F5", 2));
            Assert.True(File.Exists(run.File("SaveAnywhere\\slot1.sav")));
            Assert.True(File.Exists(run.File("saveanywhere.sav")));
            var slots = JArray.Parse(File.ReadAllText(run.File("SaveAnywhere\\slots.json")));
            var s = Assert.Single(slots);
            Assert.Equal(1, (int)s["slot"]);
            Assert.Equal(1, (int)s["layer"]);
            Assert.Equal("Normal", (string)s["type"]);
            Assert.Equal(0, (int)s["art"]);
            Assert.Equal(32, ((string)s["run"]).Length);
            Assert.True((float)s["time"] > 0f);
            // The game writes the layer to continue at; the save holds the current one.
            Assert.Equal(0, (int)JObject.Parse(SaveSystem.Unzip(File.ReadAllBytes(run.File("save.sv"))))["biome"]);
            Assert.Contains("label: Pick a slot first: pause and click Save.", run.Between("screen", 3));
        }

        [Fact]
        public void J4_DangerRefusesTheSave()
        {
            var run = HostRun.Start(NewRun +
                "spawn Structures/laserdrone 52 32\nkey F5\nscreen\ncall LaserDroneScript.Hit 1000\nwait 1\n" +
                "set Body.transform.position 49,45\nkey F5\nscreen\nwait 3\n" +
                "set TraderScript.hostility 80\nkey F5\nscreen\nset TraderScript.hostility 0\n" +
                "set Limb.totalBleedAmount 30\nkey F5\nscreen\nset Limb.totalBleedAmount 0\n" +
                "set EndLabScript.doTimer true\nkey F5\nscreen\nset EndLabScript.doTimer false\nwait 4\n" +
                "spawn Structures/laserdrone 52 32\nset TraderScript.hostility 80\nset Plugin.EnemyRadius.Value 0\nkey F5\nwait 2");
            Assert.Contains("label: Can't save: an enemy is nearby.", run.Between("screen", 1));
            Assert.Contains("label: Can't save: you're falling.", run.Between("screen", 2));
            Assert.Contains("label: Can't save: a hostile survivor is nearby.", run.Between("screen", 3));
            Assert.Contains("label: Can't save: you're bleeding badly, treat your wounds first.", run.Between("screen", 4));
            Assert.Contains("label: Can't save: the escape countdown is running.", run.Between("screen", 5));
            Assert.Equal(1, Regex.Matches(run.Output, "Saved layer 1 to slot 1").Count);
            Assert.Contains("Saved layer 1 to slot 1", run.After("set Plugin.EnemyRadius.Value 0"));
        }

        [Fact]
        public void J5_PauseRingGetsThreeButtons()
        {
            var run = HostRun.Start(NewRun + "key Escape\nobjects");
            Assert.Contains("Added 3 Save Anywhere buttons to the pause menu.", run.Output);
            string objs = run.After("objects");
            Assert.Matches(@"PauseMenu/SaveAnywhereAutoSave .*tipName=Auto-save: ON \(5 min\) tipDesc=Click to turn auto-saving off\. icon=40x40", objs);
            Assert.Matches(@"PauseMenu/SaveAnywhereSave .*tipName=Save tipDesc=Save your game right here, to a slot you pick\. icon=40x40", objs);
            Assert.Matches(@"PauseMenu/SaveAnywhereSaveQuit .*tipName=Save & Quit tipDesc=Save to your current slot .* icon=40x40", objs);
        }

        [Fact]
        public void J5_UnexpectedRingFallsBackToTheRow()
        {
            var run = HostRun.Start(NewRun + "call PauseHandler.buttonPos.Add 0,0\nkey Escape\nscreen\nclick Save\nscreen");
            Assert.Contains("The pause menu layout wasn't what Save Anywhere expected, using the fallback buttons.", run.Output);
            string row = run.Between("screen", 1);
            Assert.Contains("button: Save\n", row);
            Assert.Contains("button: Save & Quit", row);
            Assert.Contains("button: Auto-save: ON (5 min)", row);
            Assert.Contains("label: SAVE GAME", run.Between("screen", 2));
        }

        [Fact]
        public void J6_SaveIntoAPickedSlot()
        {
            var run = HostRun.Start(NewRun + "key F5\nwait 2\ncall PlayerCamera.ToMainMenu\nwait 1\nclick NewGame\nwait 3\n" +
                "key Escape\nclick SaveAnywhereSave\nscreen\nclick \"SAVE HERE\"\nwait 2\nscreen\n" +
                "click SaveAnywhereSave\nclick OVERWRITE\nscreen\nclick SURE?\nwait 2\n" +
                "click SaveAnywhereSave\nscreen\nclick SAVE\nwait 2\n" +
                "click SaveAnywhereSave\nclick BACK\nscreen\nclick SaveAnywhereSave\nkey Escape\nscreen\nclick SaveAnywhereSave\ncall PauseHandler.Unpause\nscreen");
            Assert.Contains("label: SAVE GAME", run.Between("screen", 1));
            Assert.Contains("Saved layer 1 to slot 2", run.After("click \"SAVE HERE\""));
            Assert.DoesNotContain("SAVE GAME", run.Between("screen", 2));
            Assert.Contains("button: SURE?", run.Between("screen", 3));
            Assert.Contains("Saved layer 1 to slot 1", run.After("click SURE?"));
            Assert.Contains("label: CURRENT", run.Between("screen", 4));
            Assert.Contains("Saved layer 1 to slot 1", run.After("click SAVE\n"));
            for (int i = 5; i <= 7; i++) Assert.DoesNotContain("SAVE GAME", run.Between("screen", i));
        }

        [Fact]
        public void J7_SaveAndQuit()
        {
            // Slot 1, the only one, holds another run's save, so this run has no slot yet.
            var run = HostRun.Start(NewRun + "key F5\nwait 2\nset Plugin.SlotCount.Value 1\ncall PlayerCamera.ToMainMenu\nwait 1\nclick NewGame\nwait 3\n" +
                "key Escape\nclick SaveAnywhereSaveQuit\nscreen\nclick OVERWRITE\nclick SURE?\nwait 2\nscene\n" +
                "click Continue\nwait 3\nkey Escape\nclick SaveAnywhereSaveQuit\nwait 2\nscene");
            Assert.Contains("label: SAVE GAME", run.Between("screen", 1));
            Assert.Contains("Saved layer 1 to slot 1", run.After("click SURE?"));
            Assert.Contains("scene: PreGen", run.Between("scene", 1));
            Assert.Contains("Saved layer 1 to slot 1", run.After("click SaveAnywhereSaveQuit"));
            Assert.Contains("scene: PreGen", run.Between("scene", 2));
        }

        [Fact]
        public void J8_AutoSave()
        {
            var run = HostRun.Start(NewRun + "set Plugin.AutoSaveMinutes.Value 1\nwait 12\nkey Escape\nwait 70\ncall PauseHandler.Unpause\nwait 50\n" +
                "screen\nwait 15\nkey Escape\nclick SaveAnywhereAutoSave\nobjects\nscreen");
            Assert.Contains("Auto-saved layer 1 to the auto-save slot", run.Between("wait 12"));
            Assert.DoesNotContain("Auto-saved", run.Between("wait 70") + run.Between("wait 50"));
            Assert.Contains("Auto-saved layer 1 to the auto-save slot", run.Between("wait 15"));
            Assert.Contains("tipName=Auto-save: OFF tipDesc=Click to turn auto-saving on.", run.After("objects"));
            Assert.Contains("label: Auto-save turned off.", run.After("screen"));
            Assert.Contains("[AutoSave]\n\n## Save automatically during a run. Can also be toggled from the pause menu.\n# Setting type: Boolean\n# Default value: true\nEnabled = false",
                File.ReadAllText(Path.Combine(run.Data + "-game", "BepInEx", "config", "saveanywhere.cfg")));
            Assert.Contains("\"slot\":11", File.ReadAllText(run.File("SaveAnywhere\\slots.json")));
        }
    }
}
