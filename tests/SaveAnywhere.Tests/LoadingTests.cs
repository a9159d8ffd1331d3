/*
 * End-to-end tests of restoring saves, run through HostRun. Each script starts from
 * SavingTests.NewRun, saves with F5, returns to the main menu, and then continues, loads from the
 * slot browser, dies or ends the run. The tests then compare the printed object listings, screen
 * labels and the files left in the data folder. World reduces an objects listing to the lines that
 * describe the world and sorts them, so listings taken before saving and after restoring compare
 * line for line. Some tests start a second host on the first run's Data to act on the saves it
 * left.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace SaveAnywhere.Tests
{
    public class LoadingTests
    {
        const string NewRun = SavingTests.NewRun;

        /// <summary>The lines of an objects listing that don't depend on the player's body or the menu.</summary>
        static string World(string objects)
        {
            // Keeps item, building, block, fluid and player-position lines, and drops things under
            // "Player/", which are carried. It also removes the camp supplies prefix and
            // "(Clone)", then sorts the lines so their order does not matter.
            return string.Join("\n", objects.Split('\n').Where(l => l.Contains(" [Item") || l.Contains(" [BuildingEntity") || l.StartsWith("blocks") || l.StartsWith("fluid") || l.StartsWith("Player @"))
                .Where(l => !l.StartsWith("Player/")).Select(l => l.Replace("DOSPAWNcamp(Clone)/supplies/", "").Replace("(Clone)", "")).OrderBy(l => l));
        }

        [Fact]
        public void J9_ContinueRestoresTheLayerAsSaved()
        {
            // The script changes a block, item fields, a container's contents, a crate's health,
            // trader values, a crystal and the player's position. It saves, continues from the
            // menu, saves again and continues a second time, listing objects each time.
            var run = HostRun.Start(NewRun +
                "call WorldGeneration.SetBlock 40 31 0\nset dynamite(Clone).transform.position 47,32\nset dynamite(Clone).Item.condition 33\n" +
                "set dynamite(Clone).Item.label mine\ncall backpack(Clone).Container.LoadItem battery(Clone)\ncall crate(Clone).BuildingEntity.Damage 20\n" +
                "set trader(Clone).TraderScript.reputation 7\nset trader(Clone).TraderScript.valueGiven 30\ncall CrystalBehaviour.Examine\n" +
                "call minibarrel(Clone).transform.SetParent Pack false\nset Body.transform.position 60,32\nwait 2\nobjects\nkey F5\nwait 3\n" +
                "call PlayerCamera.ToMainMenu\nwait 2\nclick Continue\nwait 2\nscreen\nwait 2\nobjects\n" +
                "key F5\nwait 3\ncall PlayerCamera.ToMainMenu\nwait 2\nclick Continue\nwait 3\nobjects");
            string before = run.Between("objects", 1), after = run.Between("objects", 2);
            Assert.Contains("Save Anywhere save found for layer 1, restoring it.", run.Output);
            Assert.Matches(@"Restored layer 1 \(\d+ objects\)\.", run.Output);
            Assert.Contains("label: Save loaded.", run.Between("screen"));
            // This joins the output of the first Continue with that of the third "wait 2", the one
            // just after it. Restoring must skip the talk, the lifePodHit sound and the camera
            // shake.
            string restoring = run.Between("click Continue") + run.Between("wait 2", 3);
            Assert.DoesNotContain("Talk:", restoring);
            Assert.DoesNotContain("Sound: lifePodHit", restoring);
            Assert.DoesNotContain("Camera shake", restoring);
            Assert.Equal(World(before), World(after));
            Assert.Contains("Player @ 60,32", after);
            Assert.Contains("dynamite(Clone) @ 47,32 [Item,Dynamite] id=dynamite condition=33 favourited=False label=mine", after);
            Assert.Contains("backpack(Clone)/battery(Clone)", after);
            Assert.Contains("crate(Clone) @ 43.5,32 [BuildingEntity] id=crate health=30", after);
            Assert.Contains("reputation=7 hostility=0 valueGiven=30", after);
            Assert.Contains("hasBeenExamined=True", after);
            // The minibarrel was moved into the Pack, so it must not be back at a spot on the
            // ground.
            Assert.DoesNotContain("minibarrel(Clone) @ 28.5,33", after);
            Assert.Equal(Regex.Match(before, "blocks .*").Value, Regex.Match(after, "blocks .*").Value);
            // A second save after Continue keeps the camp the generator made.
            Assert.Contains("\nDOSPAWNcamp(Clone)", run.Between("objects", 3));
            Assert.Equal(World(after), World(run.Between("objects", 3)));
        }

        [Fact]
        public void J9_SnapshotOfAnotherLayerFallsBackToGeneration()
        {
            var first = HostRun.Start(NewRun + "key F5\nwait 3\ncall PlayerCamera.ToMainMenu\nwait 1");
            Snapshot s = Snapshot.Read(first.File("saveanywhere.sav"));
            // Changing the saved depth to 5 makes the snapshot disagree with layer 1.
            s.Meta["depth"] = 5;
            s.Write(first.File("saveanywhere.sav"));
            // The second host starts on the first run's data and goes straight to Continue.
            var run = HostRun.Start("click Continue\nwait 3", first.Data);
            Assert.Contains("The Save Anywhere save doesn't match this layer, generating normally.", run.Output);
            // The lifePodHit sound shows that normal generation ran instead of a restore.
            Assert.Contains("Sound: lifePodHit", run.Output);
            Assert.DoesNotContain("Restored layer", run.Output);
        }

        [Fact]
        public void J10_SlotBrowser()
        {
            // The second F5 runs with the cheat flag set and slot 7 current, so it fills slot 7.
            // "DELETE 3" and "LOAD 2" press the third DELETE and the second LOAD button. The
            // assertions show these belong to slot 7 and slot 1, because the auto-save card comes
            // first.
            var run = HostRun.Start(NewRun + "wait 9\nkey F5\nwait 3\nset SaveSystem.cheated true\nset Slots.CurrentSlot 7\nkey F5\nwait 3\n" +
                "call PlayerCamera.ToMainMenu\nwait 2\nclick \"SAVE SLOTS\"\nscreen\nclick DELETE 3\nclick SURE?\nscreen\nkey Escape\nscreen\n" +
                "click \"SAVE SLOTS\"\nclick BACK\nscreen\nclick \"SAVE SLOTS\"\nclick LOAD 2\nwait 5");
            string cards = run.Screen(1);
            Assert.Matches(@"label: AUTO-SAVE\n(.*\n){1}label: LAYER 1\nlabel: The Surface\nlabel: Scavenger\nlabel: Normal run\nlabel: Run time 00:00:\d\d\nlabel: \w{3} \d+, \d\d:\d\d\nlabel: AUTO-SAVE\nbutton: LOAD\nbutton: DELETE", cards);
            Assert.Matches(@"label: SLOT 1\nlabel: Cheated: FALSE\nlabel: LAYER 1\n(.*\n){5}label: MANUAL\nbutton: LOAD", cards);
            Assert.Contains("label: SLOT 5\nlabel: EMPTY", cards);
            // Slot 7 is the current slot, so its card shows CONTINUE and the cheat flag TRUE.
            Assert.Matches(@"label: SLOT 7\nlabel: Cheated: TRUE\n(.*\n){6}label: MANUAL\nlabel: CONTINUE\nbutton: LOAD", cards);
            Assert.DoesNotContain("SLOT 7", run.Between("screen", 2));
            // Deleting slot 7 removes both its file and its entry in the index.
            Assert.False(File.Exists(run.File("SaveAnywhere\\slot7.sav")));
            Assert.DoesNotContain("\"slot\":7", File.ReadAllText(run.File("SaveAnywhere\\slots.json")));
            // After Escape, and after BACK, the slot browser must no longer be on screen.
            Assert.DoesNotContain("SAVE SLOTS\nlabel", run.Between("screen", 3));
            Assert.DoesNotContain("label: SAVE SLOTS", run.Between("screen", 4));
            Assert.Contains("Loading save slot 1.", run.Output);
            Assert.Matches(@"Restored layer 1 \(\d+ objects\)", run.After("click LOAD 2"));
        }

        [Fact]
        public void J20_LayerArtIsKeptOnceAndDrawn()
        {
            // Asking for one picture writes all ten layer pictures once. The second run on the
            // same data writes none.
            var first = HostRun.Start(NewRun + "call LayerArt.Get 3");
            Assert.Contains("Saved 10 layer pictures for the save slot cards.", first.Output);
            Assert.Contains("LayerArt.Get -> Texture2D 64x36", first.Output);
            var again = HostRun.Start(NewRun + "key F5\nwait 3\ncall PlayerCamera.ToMainMenu\nwait 2\nclick \"SAVE SLOTS\"\nscreen", first.Data);
            Assert.DoesNotContain("layer pictures", again.Output);
            // The filled card draws its layer's picture under its title.
            Assert.Matches(@"texture: 64x36\n(texture: .*\n)*label: SLOT 1\n", again.Between("screen"));
            // NewData sets up the engine in this process so the stored PNG can be decoded here.
            Statics.NewData();
            var png = new Texture2D(2, 2);
            Assert.True(png.LoadImage(File.ReadAllBytes(first.File("SaveAnywhere\\art\\layer3.png"))));
            Texture2D art = Resources.Load<Sprite>("BiomeIcon/4").texture;
            Assert.Equal((art.width, art.height), (png.width, png.height));
            // The stored layer 3 picture must match BiomeIcon/4 in size and, within 0.01 per
            // channel, at pixel 10,30.
            Color a = art.GetPixel(10, 30), b = png.GetPixel(10, 30);
            Assert.True(Mathf.Abs(a.r - b.r) < 0.01f && Mathf.Abs(a.g - b.g) < 0.01f && Mathf.Abs(a.b - b.b) < 0.01f);
        }

        [Fact]
        public void J11_DeathKeepsTheSaveAndEndingsDeleteIt()
        {
            // EndSequence 0 prints the death message and keeps the save. EndSequence 1 prints the
            // ending message and deletes it. A new game saved and then quit through the menu
            // counts as giving up and deletes its save too.
            var run = HostRun.Start(NewRun + "key F5\nwait 3\ncall PlayerCamera.EndSequence 0\nwait 8\nscene\nclick Continue\nwait 4\n" +
                "call PlayerCamera.EndSequence 1\nwait 8\nclick NewGame\nwait 3\nkey F5\nwait 3\nkey Escape\nclick Quit\nclick Quit\nclick Quit\nclick Quit\nwait 2");
            Assert.Contains("Died. Your last save was kept, Continue to try again.", run.Output);
            Assert.Contains("scene: PreGen", run.Between("scene"));
            Assert.Matches(@"Restored layer 1 \(\d+ objects\)", run.After("click Continue"));
            Assert.Contains("Run ended (ending), save deleted.", run.Between("call PlayerCamera.EndSequence 1"));
            Assert.Contains("Run ended (gave up), save deleted.", run.After("click Quit"));
            // After both deletions the slot index is an empty list and neither save file remains.
            Assert.Equal("[]", File.ReadAllText(run.File("SaveAnywhere\\slots.json")));
            Assert.False(File.Exists(run.File("save.sv")));
            Assert.False(File.Exists(run.File("saveanywhere.sav")));
        }

        [Fact]
        public void J12_CheckpointApi()
        {
            var run = HostRun.Start(NewRun + "call Api.HasCheckpoint\nkey F5\nwait 3\ncall Api.HasCheckpoint\ncall Api.LoadLastCheckpoint\nwait 4\nscene");
            // HasCheckpoint is false before any save and true after F5.
            Assert.Contains("Api.HasCheckpoint -> False", run.Between("call Api.HasCheckpoint", 1));
            Assert.Contains("Api.HasCheckpoint -> True", run.Between("call Api.HasCheckpoint", 2));
            Assert.Contains("Loading the last checkpoint (slot 1) from the death screen.", run.Output);
            Assert.Contains("Loading save slot 1.", run.After("call Api.LoadLastCheckpoint"));
            // LoadLastCheckpoint loads slot 1 and restores layer 1, ending in the Game scene.
            Assert.Matches(@"Restored layer 1 \(\d+ objects\)", run.After("call Api.LoadLastCheckpoint"));
            Assert.Contains("scene: Game", run.After("scene"));
        }
    }
}
