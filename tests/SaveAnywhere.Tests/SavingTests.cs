/*
 * End-to-end tests start the game in a host, feed it a script of steps (clicks, keys, waits,
 * setting fields, calling methods, and dumps of the screen, the scene objects or the scene name),
 * then check slices of the captured output and the files left in the run's data folder. They cover
 * quick save into the run's slot, refusals in danger, the pause-menu buttons and their fallback
 * row, the slot picker, save and quit, and auto-save. SavingRuleTests calls Slots, Snapshot and
 * RunType directly on shared static state. SavingHostRuleTests checks Saver.Precheck and
 * Safety.Check from inside a running host.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SaveAnywhere.Tests
{
    public class SavingTests
    {
        /// <summary>
        /// Dismisses the first-start prompt with "No thanks", starts a new game and waits for it to
        /// load, so every script that needs a live run begins with it.
        /// </summary>
        public const string NewRun = "click \"No thanks\"\nclick NewGame\nwait 3\n";

        [Fact]
        public void J3_QuickSaveGoesIntoTheRunsSlot()
        {
            // Two F5 saves in one run, then a fresh run with only one slot allowed; that slot
            // already belongs to the first run, so the last F5 has nowhere to go.
            var run = HostRun.Start(NewRun + "key F5\nscreen\nwait 2\nscreen\nkey F5\nwait 2\n" +
                "set Plugin.SlotCount.Value 1\ncall PlayerCamera.ToMainMenu\nwait 1\nclick NewGame\nwait 3\nkey F5\nscreen");
            // The first screen dump comes right after the key press, while the save is still in
            // progress.
            Assert.Contains("label: Saving...", run.Between("screen", 1));
            Assert.Contains("label: Saved to slot 1", run.Between("screen", 2));
            // The second F5 goes to slot 1 again: a run keeps writing into the slot it already
            // owns.
            Assert.Contains("Saved layer 1 to slot 1", run.Between("key F5", 2));
            Assert.True(File.Exists(run.File("SaveAnywhere\\slot1.sav")));
            Assert.True(File.Exists(run.File("saveanywhere.sav")));
            var slots = JArray.Parse(File.ReadAllText(run.File("SaveAnywhere\\slots.json")));
            // Two saves of the same run leave a single list entry, so a repeat save replaces its
            // entry rather than adding one.
            var s = Assert.Single(slots);
            Assert.Equal(1, (int)s["slot"]);
            Assert.Equal(1, (int)s["layer"]);
            Assert.Equal("Normal", (string)s["type"]);
            Assert.Equal(0, (int)s["art"]);
            // The run id is a 32-character string.
            Assert.Equal(32, ((string)s["run"]).Length);
            Assert.True((float)s["time"] > 0f);
            // The game writes the layer to continue at; the save holds the current one.
            Assert.Equal(0, (int)JObject.Parse(SaveSystem.Unzip(File.ReadAllBytes(run.File("save.sv"))))["biome"]);
            // Third dump: in the new run with SlotCount 1, the only slot holds the first run, so
            // F5 refuses and asks the player to choose through the pause menu.
            Assert.Contains("label: Pick a slot first: pause and click Save.", run.Between("screen", 3));

            // An entry of the slot list that can't be read doesn't take the other slots with it.
            slots.Insert(0, new JObject { ["slot"] = 4 });
            // Writes the list back with an unreadable entry (slot 4, no other fields) ahead of the
            // valid slot 1.
            File.WriteAllText(run.File("SaveAnywhere\\slots.json"), slots.ToString());
            // A second host on the same data folder saves this new run into slot 2, which makes
            // the plugin read and rewrite the damaged list.
            HostRun.Start(NewRun + "set Slots.CurrentSlot 2\nkey F5\nwait 2", run.Data);
            // The list now holds slots 1 and 2 only: the bad entry is gone and slot 1 survived it.
            Assert.Equal(new[] { 1, 2 }, JArray.Parse(File.ReadAllText(run.File("SaveAnywhere\\slots.json"))).Select(x => (int)x["slot"]));
        }

        [Fact]
        public void J4_DangerRefusesTheSave()
        {
            // Each block creates one danger, dumps the refusal, then clears it: a laser drone next
            // to the player, a body placed in mid-air, a hostile trader, heavy bleeding, the
            // escape timer. The last block brings back a drone and a hostile trader but sets
            // EnemyRadius to 0, and that save goes through, so the radius governs hostile
            // survivors as well as enemies.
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
            // Exactly one save in the whole run, so none of the five refusals wrote anything.
            Assert.Equal(1, Regex.Matches(run.Output, "Saved layer 1 to slot 1").Count);
            // The one save happens after the radius is set to 0.
            Assert.Contains("Saved layer 1 to slot 1", run.After("set Plugin.EnemyRadius.Value 0"));
        }

        [Fact]
        public void J5_PauseRingGetsThreeButtons()
        {
            // Opening the pause menu with the game's normal ring layout.
            var run = HostRun.Start(NewRun + "key Escape\nobjects");
            Assert.Contains("Added 3 Save Anywhere buttons to the pause menu.", run.Output);
            string objs = run.After("objects");
            // The auto-save tooltip shows the default interval of 5 minutes; all three buttons
            // carry a 40x40 icon.
            Assert.Matches(@"PauseMenu/SaveAnywhereAutoSave .*tipName=Auto-save: ON \(5 min\) tipDesc=Click to turn auto-saving off\. icon=40x40", objs);
            Assert.Matches(@"PauseMenu/SaveAnywhereSave .*tipName=Save tipDesc=Save your game right here, to a slot you pick\. icon=40x40", objs);
            Assert.Matches(@"PauseMenu/SaveAnywhereSaveQuit .*tipName=Save & Quit tipDesc=Save to your current slot .* icon=40x40", objs);
        }

        [Fact]
        public void J5_UnexpectedRingFallsBackToTheRow()
        {
            // Adding an extra entry to PauseHandler.buttonPos makes the ring layout differ from
            // what the plugin checks for, so it adds a row of plain buttons instead.
            var run = HostRun.Start(NewRun + "call PauseHandler.buttonPos.Add 0,0\nkey Escape\nscreen\nclick Save\nscreen");
            Assert.Contains("The pause menu layout wasn't what Save Anywhere expected, using the fallback buttons.", run.Output);
            string row = run.Between("screen", 1);
            // The trailing newline keeps this from matching the "Save & Quit" button.
            Assert.Contains("button: Save\n", row);
            Assert.Contains("button: Save & Quit", row);
            Assert.Contains("button: Auto-save: ON (5 min)", row);
            // The fallback Save button opens the same SAVE GAME slot picker as the ring button.
            Assert.Contains("label: SAVE GAME", run.Between("screen", 2));
        }

        [Fact]
        public void J6_SaveIntoAPickedSlot()
        {
            // The first run takes slot 1, then a new run opens the picker. SAVE HERE on an empty
            // slot writes slot 2. OVERWRITE on slot 1 needs a SURE? click. After that the run's
            // slot is 1 and is marked CURRENT. The picker is then closed three ways: BACK, Escape
            // and Unpause.
            var run = HostRun.Start(NewRun + "key F5\nwait 2\ncall PlayerCamera.ToMainMenu\nwait 1\nclick NewGame\nwait 3\n" +
                "key Escape\nclick SaveAnywhereSave\nscreen\nclick \"SAVE HERE\"\nwait 2\nscreen\n" +
                "click SaveAnywhereSave\nclick OVERWRITE\nscreen\nclick SURE?\nwait 2\n" +
                "click SaveAnywhereSave\nscreen\nclick SAVE\nwait 2\n" +
                "click SaveAnywhereSave\nclick BACK\nscreen\nclick SaveAnywhereSave\nkey Escape\nscreen\nclick SaveAnywhereSave\ncall PauseHandler.Unpause\nscreen");
            Assert.Contains("label: SAVE GAME", run.Between("screen", 1));
            Assert.Contains("Saved layer 1 to slot 2", run.After("click \"SAVE HERE\""));
            // After saving, the picker has closed.
            Assert.DoesNotContain("SAVE GAME", run.Between("screen", 2));
            // OVERWRITE alone doesn't write; it turns into a SURE? confirmation.
            Assert.Contains("button: SURE?", run.Between("screen", 3));
            Assert.Contains("Saved layer 1 to slot 1", run.After("click SURE?"));
            Assert.Contains("label: CURRENT", run.Between("screen", 4));
            // The newline pins the match to the plain SAVE click, the one that writes again into
            // the CURRENT slot 1.
            Assert.Contains("Saved layer 1 to slot 1", run.After("click SAVE\n"));
            // Dumps 5 to 7 follow BACK, Escape and Unpause; each must have closed the picker.
            for (int i = 5; i <= 7; i++) Assert.DoesNotContain("SAVE GAME", run.Between("screen", i));
        }

        [Fact]
        public void J7_SaveAndQuit()
        {
            // Slot 1, the only one, holds another run's save, so this run has no slot yet.
            var run = HostRun.Start(NewRun + "key F5\nwait 2\nset Plugin.SlotCount.Value 1\ncall PlayerCamera.ToMainMenu\nwait 1\nclick NewGame\nwait 3\n" +
                "key Escape\nclick SaveAnywhereSaveQuit\nscreen\nclick OVERWRITE\nclick SURE?\nwait 2\nscene\n" +
                "click Continue\nwait 3\nkey Escape\nclick SaveAnywhereSaveQuit\nwait 2\nscene");
            // With no slot of its own, Save & Quit first opens the picker.
            Assert.Contains("label: SAVE GAME", run.Between("screen", 1));
            Assert.Contains("Saved layer 1 to slot 1", run.After("click SURE?"));
            // After that save the game is back in the PreGen scene.
            Assert.Contains("scene: PreGen", run.Between("scene", 1));
            // After Continue the restored run owns slot 1, so the second Save & Quit saves
            // straight away with no picker.
            Assert.Contains("Saved layer 1 to slot 1", run.After("click SaveAnywhereSaveQuit"));
            Assert.Contains("scene: PreGen", run.Between("scene", 2));
        }

        [Fact]
        public void J8_AutoSave()
        {
            // Interval set to one minute. The pause of 70 s plus 50 s of play brings no save, and
            // the next 15 s does, so only unpaused time counts toward the interval. It ends by
            // descending to layer 2 and clicking the auto-save button once.
            var run = HostRun.Start(NewRun + "set Plugin.AutoSaveMinutes.Value 1\nwait 12\nkey Escape\nwait 70\ncall PauseHandler.Unpause\nwait 50\n" +
                "screen\nwait 15\ncall PlayerCamera.ToMainMenu\nwait 1\nclick Continue\nwait 12\ncall WorldGeneration.Descend\nwait 13\n" +
                "key Escape\nclick SaveAnywhereAutoSave\nobjects\nscreen");
            Assert.Contains("Auto-saved layer 1 to the auto-save slot", run.Between("wait 12"));
            Assert.DoesNotContain("Auto-saved", run.Between("wait 70") + run.Between("wait 50"));
            Assert.Contains("Auto-saved layer 1 to the auto-save slot", run.Between("wait 15"));
            // Not right after a restore.
            Assert.Contains("Restored layer 1", run.Between("wait 12", 2));
            Assert.DoesNotContain("Auto-saved", run.Between("wait 12", 2));
            // The descent to layer 2 is followed by an auto-save of the new layer.
            Assert.Contains("Auto-saved layer 2 to the auto-save slot", run.Between("wait 13"));
            Assert.Contains("tipName=Auto-save: OFF tipDesc=Click to turn auto-saving on.", run.After("objects"));
            Assert.Contains("label: Auto-save turned off.", run.After("screen"));
            // Turning auto-save off from the pause menu is written to the plugin's config file,
            // not just held for the session.
            Assert.Contains("[AutoSave]\n\n## Save automatically during a run. Can also be toggled from the pause menu.\n# Setting type: Boolean\n# Default value: true\nEnabled = false",
                File.ReadAllText(Path.Combine(run.Data + "-game", "BepInEx", "config", "saveanywhere.cfg")));
            // Auto-saves go to slot 11, apart from the numbered manual slots.
            Assert.Contains("\"slot\":11", File.ReadAllText(run.File("SaveAnywhere\\slots.json")));
        }
    }
}

namespace SaveAnywhere.Tests
{
    /// <summary>The rules saving rests on: which slot, the snapshot file, the run type, which refusal.</summary>
    [Collection("statics")]
    public class SavingRuleTests
    {
        /// <summary>
        /// Builds a small 2x3 snapshot whose hash is computed from its zipped save text. The block
        /// and fluid grids include the extremes 65535 and 255, so a round trip shows that no value
        /// gets clipped.
        /// </summary>
        internal static Snapshot Snap(string run, int depth = 0)
        {
            var s = new Snapshot { SaveBytes = SaveSystem.Zip("{\"cheatedSave\":false}"), W = 2, H = 3 };
            s.Hash = Snapshot.HashOf(s.SaveBytes);
            s.Meta = new Newtonsoft.Json.Linq.JObject { ["depth"] = depth, ["run"] = run };
            s.Blocks = new ushort[2, 3] { { 1, 2, 3 }, { 4, 5, 65535 } };
            s.Fluid = new byte[2, 3] { { 0, 9, 0 }, { 255, 0, 1 } };
            return s;
        }

        [Fact]
        public void PickManualSlotKeepsTheRunsSlotElseTheFirstFree()
        {
            // Only slots 1 and 2 exist here.
            Statics.NewData(slotCount: 2);
            Slots.CurrentRun = "a";
            Slots.CurrentSlot = 0;
            // The run owns no slot and both are free, so the first free slot, 1, is chosen.
            Assert.Equal(1, Slots.PickManualSlot());
            Slots.Store(Snap("a"), 1, false, 1, 0f, 0, "Normal", 0);
            Assert.Equal(2, Slots.PickManualSlot());
            // Slot 11 is the auto-save slot, not a manual one, so the first free slot, 2, is still
            // picked.
            Slots.CurrentSlot = 11;
            Assert.Equal(2, Slots.PickManualSlot());
            Slots.Store(Snap("a"), 2, false, 1, 0f, 0, "Normal", 0);
            // Both slots are full and the run owns neither, so 0 means there is no slot to use.
            Assert.Equal(0, Slots.PickManualSlot());
            Slots.CurrentSlot = 1;
            // Once the run owns slot 1, that slot is returned even though every slot is full.
            Assert.Equal(1, Slots.PickManualSlot());
        }

        [Fact]
        public void ManualForFindsTheRunsNewestManualSlot()
        {
            Statics.NewData();
            Slots.CurrentRun = "a";
            Slots.Store(Snap("a"), 1, false, 1, 0f, 0, "", 0);
            Slots.Store(Snap("a"), 2, false, 1, 0f, 0, "", 0);
            Slots.CurrentRun = "b";
            Slots.Store(Snap("b"), 3, false, 1, 0f, 0, "", 0);
            // A current slot that is already manual (4) comes back unchanged, even if nothing was
            // stored there.
            Assert.Equal(4, Slots.ManualFor(4, "a"));
            // From the auto-save slot, run "a", which stored slots 1 then 2, is sent to 2; run "b"
            // gets its only slot, 3.
            Assert.Equal(2, Slots.ManualFor(11, "a"));
            Assert.Equal(3, Slots.ManualFor(11, "b"));
            // An unknown run and an empty run id both give 0.
            Assert.Equal(0, Slots.ManualFor(11, "c"));
            Assert.Equal(0, Slots.ManualFor(11, ""));
        }

        [Fact]
        public void SnapshotRoundTripAndHash()
        {
            string data = Statics.NewData();
            string path = Path.Combine(data, "snap.sav");
            Snapshot s = Snap("r", 4);
            s.Write(path);
            Snapshot back = Snapshot.Read(path);
            Assert.Equal(s.Hash, back.Hash);
            Assert.Equal(s.SaveBytes, back.SaveBytes);
            // Depth is read back from the "depth" key of the metadata.
            Assert.Equal(4, back.Depth);
            Assert.Equal("r", (string)back.Meta["run"]);
            Assert.Equal(s.Blocks, back.Blocks);
            Assert.Equal(s.Fluid, back.Fluid);
            // ReadSaveBytes returns just the save part of the file, equal to what was written.
            Assert.Equal(s.SaveBytes, Snapshot.ReadSaveBytes(path));
            // HashOf gives the lowercase hex SHA-1 of the bytes, checked here against the standard
            // digest of "abc".
            Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", Snapshot.HashOf(System.Text.Encoding.ASCII.GetBytes("abc")));
        }

        [Fact]
        public void RunTypeMatchesPresetsWhateverTheValueType()
        {
            Statics.NewData();
            // Starts from a copy of the normal preset's values so that single entries can be
            // changed.
            var run = new System.Collections.Generic.Dictionary<string, object>(RunSettings.GetPreset("normal").presetValues);
            // An int 10 against the preset's text "10" still matches, so values are compared
            // whatever their type.
            run["startItems"] = 10;           // the preset has the text "10"
            run["lootMultiplier"] = "1";
            WorldGeneration.runSettings = run;
            Assert.Equal("Normal", RunType.Current());
            run["startItems"] = "5";
            run["enemyDamage"] = "1.5";
            run["amputee"] = true;
            // Changing these three entries to another preset's values makes the run read as
            // Hardcore.
            Assert.Equal("Hardcore", RunType.Current());
            run["enemyDamage"] = 3.0;
            // A value that no preset has makes the run Custom.
            Assert.Equal("Custom", RunType.Current());
            WorldGeneration.runSettings = null;
            // With no run settings at all, the run type is an empty string.
            Assert.Equal("", RunType.Current());
        }
    }

    public class SavingHostRuleTests
    {
        [Fact]
        public void PrecheckPicksTheSlotAndWarnsWhenAllAreFull()
        {
            // Precheck with true gives the auto-save slot, 11; a given slot of 3 is kept; 0 picks
            // the first free slot. Then slot 1 is filled and the run's slot cleared, so later
            // prechecks with 0 find nothing free.
            var run = HostRun.Start(SavingTests.NewRun + "call Saver.Precheck true 0\ncall Saver.Precheck false 3\ncall Saver.Precheck false 0\n" +
                "set Plugin.SlotCount.Value 1\nkey F5\nwait 2\nset Slots.CurrentSlot 0\ncall Saver.Precheck false 0\nscreen\nwait 5\ncall Saver.Precheck false 0\nscreen");
            Assert.Contains("Saver.Precheck -> 11", run.Between("call Saver.Precheck true 0"));
            Assert.Contains("Saver.Precheck -> 3", run.Between("call Saver.Precheck false 3"));
            Assert.Contains("Saver.Precheck -> 1", run.Between("call Saver.Precheck false 0", 1));
            // Both later prechecks, 5 s apart, return 0 and each shows the all-full warning again.
            for (int n = 2; n <= 3; n++)
            {
                Assert.Contains("Saver.Precheck -> 0", run.Between("call Saver.Precheck false 0", n));
                Assert.Contains("label: All save slots are full. Pause and click Save to pick a slot.", run.Between("screen", n - 1));
            }
        }

        [Fact]
        public void SafetyNamesTheFirstOfTwoDangers()
        {
            // Each Check adds one more danger on top of those already set. The escape countdown
            // wins over bleeding, being unconscious wins over both, and the final layers
            // (biomeDepth 8) win over all three.
            var run = HostRun.Start(SavingTests.NewRun +
                "set Limb.totalBleedAmount 30\nset EndLabScript.doTimer true\ncall Safety.Check\n" +
                "set Body.consciousness 10\ncall Safety.Check\nset WorldGeneration.biomeDepth 8\ncall Safety.Check");
            Assert.Contains("Safety.Check -> the escape countdown is running", run.Between("call Safety.Check", 1));
            Assert.Contains("Safety.Check -> you're unconscious", run.Between("call Safety.Check", 2));
            Assert.Contains("Safety.Check -> you can't save on the final layers", run.Between("call Safety.Check", 3));
        }
    }
}
