/*
 * Drives the game end to end through scripted host runs against a local cloud server, and calls
 * the cloud rules in-process. The end-to-end tests pass HostRun.Start a newline-separated script
 * of clicks, waits, key presses and screen dumps plus the server URL, then match labels in slices
 * of the run's output. Reusing a run's Data folder carries its config and cloud account into the
 * next run, and Server.StartWith changes the server's flags for the runs after it. The rule tests
 * reach private statics of Cloud and Runner by reflection and reset them in finally blocks, since
 * other tests in the statics collection share that state.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using UnityEngine.Networking;
using Xunit;

namespace SaveAnywhere.Tests
{
    /// <summary>The cloud jobs and the update check, from the host against the server stand-in.</summary>
    public class CloudTests
    {
        /// <summary>
        /// Yes accepts the opt-in prompt; Play also starts a new game and presses F5 to save, with
        /// waits between the steps.
        /// </summary>
        const string Yes = "click \"Yes, turn on cloud saves\"\n";
        const string Play = Yes + "click NewGame\nwait 3\nkey F5\nwait 3\n";
        /// <summary>
        /// Menu leaves a game for the main menu, where the slot screen and the cloud toggle are
        /// reached.
        /// </summary>
        const string Menu = "call PlayerCamera.ToMainMenu\nwait 1\n";

        static string Cfg(HostRun run)
        {
            // The config sits beside the data folder, in a sibling whose name adds -game, under
            // BepInEx's config folder.
            return File.ReadAllText(Path.Combine(run.Data + "-game", "BepInEx", "config", "saveanywhere.cfg"));
        }

        /// <summary>A new data folder whose plugin files already hold this cloud account file.</summary>
        static string WithAccount(string json)
        {
            string data = HostRun.NewData();
            Directory.CreateDirectory(Path.GetDirectoryName(data));
            // The account file goes under data\SaveAnywhere in the parent of the data path,
            // written with Windows separators, so the run starts already holding that account.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(data), "data\\SaveAnywhere\\cloud.json"), json);
            return data;
        }

        [Fact]
        public void J14_CloudOptInAndStatusLines()
        {
            using var s = new Server();
            // One run: dump the opt-in prompt, accept it, dump the connected state, then switch
            // cloud off and dump again.
            var on = HostRun.Start("screen\n" + Yes + "wait 1\nscreen\nclick \"Cloud saves: ON\"\nscreen", null, s.Url);
            Assert.Contains("label: CLOUD SAVES (VERY EXPERIMENTAL)", on.Between("screen", 1));
            Assert.Contains("label: Connected to the cloud.", on.Between("screen", 2));
            Assert.Contains("button: Cloud saves: OFF", on.Between("screen", 3));
            Assert.DoesNotContain("CLOUD SETTINGS", on.Between("screen", 3));
            // [^\[]* cannot cross a section header, so both keys must sit in the [Cloud] section,
            // Enabled before Asked.
            Assert.Matches(@"\[Cloud\][^\[]*Enabled = false[^\[]*Asked = true", Cfg(on));

            // Declining after opening the save folder: the folder is opened with explorer.exe on
            // the data path with backslashes, and the toggle shows cloud off.
            var no = HostRun.Start("click \"Open save folder (make a backup)\"\nwait 1\nclick \"No thanks\"\nscreen", null, s.Url);
            Assert.Contains("explorer.exe " + no.Data.Replace('/', '\\') + "\n", no.Output);
            // A second run on the same data must not show the prompt again.
            var again = HostRun.Start("screen", no.Data, s.Url);
            Assert.Contains("button: Cloud saves: OFF", no.After("screen"));
            Assert.DoesNotContain("CLOUD SAVES (VERY", again.Output);
            Assert.Contains("button: Cloud saves: OFF", again.After("screen"));

            // Each server mode gives its own status line after opting in, yet the config still
            // records Enabled = true, so the choice is kept even when the cloud can't be used.
            foreach (var (flags, line) in new[] {
                ("--mode readonly", "Cloud saves are read-only for now."),
                ("--mode off --message \"Closed for the weekend.\"", "Closed for the weekend."),
                ("--min-version 1.9.0", "Cloud saves need Save Anywhere 1.9.0 or newer.") })
            {
                s.StartWith(flags);
                var run = HostRun.Start(Yes + "wait 1\nscreen", null, s.Url);
                Assert.Contains("label: " + line, run.After("screen"));
                Assert.Matches(@"\[Cloud\][^\[]*Enabled = true[^\[]*Asked = true", Cfg(run));
            }
            // With no server URL given, the status line reports the cloud unreachable.
            var offline = HostRun.Start(Yes + "wait 1\nscreen");
            Assert.Contains("label: Can't reach the cloud right now. Your saves on this PC still work.", offline.After("screen"));
        }

        [Fact]
        public void J15_UploadsAndTheCardsCloudRow()
        {
            using var s = new Server();
            // Timeline: save with cloud on (screen 1, uploaded), check the slot screen (2,
            // synced), turn cloud off and save again so this PC's copy is newer, turn it back on,
            // which shows the prompt again, check (3, cloud older), then upload from the cloud
            // panel (4, synced).
            var a = HostRun.Start(Play + "screen\n" + Menu + "click \"SAVE SLOTS\"\nwait 1\nscreen\nclick BACK\n" +
                "click \"Cloud saves: ON\"\nclick Continue\nwait 3\nkey F5\nwait 3\n" + Menu +
                "click \"Cloud saves: OFF\"\n" + Yes + "click \"SAVE SLOTS\"\nwait 1\nscreen\n" +
                "click CLOUD\nclick \"UPLOAD THIS PC'S SAVE\"\nwait 1\nclick CLOSE\nscreen", null, s.Url);
            var acc = JObject.Parse(File.ReadAllText(a.File("SaveAnywhere\\cloud.json")));
            // The run must have stored an account id and token, which the second PC below reuses.
            Assert.False(string.IsNullOrEmpty((string)acc["id"]) || string.IsNullOrEmpty((string)acc["token"]));
            Assert.Contains("label: Uploaded to the cloud", a.Between("screen", 1));
            Assert.Contains("label: Synced to the cloud", a.Between("screen", 2));
            Assert.Contains("label: Cloud copy is older", a.Between("screen", 3));
            Assert.Contains("Uploaded slot 1 to the cloud", a.Between("click \"UPLOAD THIS PC'S SAVE\""));
            Assert.Contains("label: Synced to the cloud", a.Between("screen", 4));

            // Another PC on the same account: the slot is only in the cloud until DOWNLOAD.
            var b = HostRun.Start(Yes + "click \"SAVE SLOTS\"\nwait 1\nscreen\nclick DOWNLOAD\nwait 1\nscreen", WithAccount(acc.ToString()), s.Url);
            Assert.Contains("label: Only in the cloud", b.Between("screen", 1));
            Assert.Contains("label: Downloaded slot 1 from the cloud.", b.Between("screen", 2));
            Assert.Contains("label: Synced to the cloud", b.Between("screen", 2));
            Assert.True(File.Exists(b.File("SaveAnywhere\\slot1.sav")));

            // A made-up account the server doesn't know: the client must make a new account and
            // then upload.
            var c = HostRun.Start(Play, WithAccount("{\"id\":\"0badc0ffee00\",\"token\":\"stale\"}"), s.Url);
            // Without Singleline, .* stops at a newline, so the three messages must appear in this
            // order on consecutive output lines.
            Assert.Matches(@"didn't recognise this PC's account any more, making a new one\.\n.*Made a cloud account for this PC\.\n.*Uploaded slot 1 to the cloud", c.Output);
            Assert.NotEqual("0badc0ffee00", (string)JObject.Parse(File.ReadAllText(c.File("SaveAnywhere\\cloud.json")))["id"]);

            // With a 100-byte account limit, the upload of a fresh save is expected to exceed it
            // and get the storage-full message.
            s.StartWith("--max-account-bytes 100");
            var full = HostRun.Start(Yes + "click NewGame\nwait 3\nkey F5\nwait 4\nscreen", null, s.Url);
            Assert.Contains("label: Cloud: your cloud storage is full. Delete some cloud saves to upload more.", full.After("screen"));
        }

        [Fact]
        public void J16_CloudPanel()
        {
            using var s = new Server();
            // Two F5 saves make two cloud copies of slot 1; REPLACE 2 targets the second, older
            // copy and SURE? confirms, after which the script uploads, shares, copies the code and
            // deletes all copies.
            var run = HostRun.Start(Play + "key F5\nwait 3\n" + Menu + "click \"SAVE SLOTS\"\nclick CLOUD\nwait 1\nscreen\n" +
                "click REPLACE 2\nclick SURE?\nwait 1\nscreen\nclick \"UPLOAD THIS PC'S SAVE\"\nwait 1\n" +
                "click \"SHARE THIS SAVE\"\nwait 1\nscreen\nclick COPY\nclipboard\n" +
                "click \"DELETE FROM CLOUD\"\nclick \"SURE? DELETE ALL\"\nwait 1\nscreen", null, s.Url);
            // Two saves, two copies: the newest (this PC's) first.
            Match m = Regex.Match(run.Screen(1),
                @"label: NEWEST  \(same as this PC\)  Layer 1, .*run time 00:00:(\d\d).*\n\s*button: REPLACE\n\s*label: Layer 1, .*run time 00:00:(\d\d)");
            Assert.True(m.Success, run.Between("screen", 1));
            // The newer copy must have the longer run time, e.g. 00:00:09 against 00:00:05, which
            // fixes the newest-first order.
            Assert.True(int.Parse(m.Groups[1].Value) > int.Parse(m.Groups[2].Value));
            Assert.Contains("Downloaded slot 1 from the cloud", run.Between("click SURE?"));
            // After replacing, the newest copy is no longer this PC's; the older one downloaded
            // over it is.
            Assert.Matches(@"label: NEWEST  Layer 1.*\n\s*button: REPLACE\n\s*label: \(same as this PC\)  Layer 1", run.Screen(2));
            Assert.Contains("Uploaded slot 1 to the cloud", run.Between("click \"UPLOAD THIS PC'S SAVE\""));
            // Share codes are two groups of four from capitals and digits 2 to 9; an empty group
            // means the screen had no code.
            string code = Regex.Match(run.Between("screen", 3), @"label: Share code: ([A-Z2-9]{4}-[A-Z2-9]{4})  works until").Groups[1].Value;
            Assert.NotEqual("", code);
            Assert.Contains("clipboard: " + code, run.After("clipboard"));
            Assert.Contains("Deleted slot 1 from the cloud.", run.Between("click \"SURE? DELETE ALL\""));
            Assert.Contains("label: No cloud copies of this slot yet.", run.Between("screen", 4));
        }

        [Fact]
        public void J17_ShareCodeOnAFriendsPC()
        {
            using var s = new Server();
            // Share from one PC and read the code back from the clipboard dump.
            var mine = HostRun.Start(Play + Menu + "click \"SAVE SLOTS\"\nclick CLOUD\nclick \"SHARE THIS SAVE\"\nwait 1\nclick COPY\nclipboard", null, s.Url);
            string code = Regex.Match(mine.After("clipboard"), @"clipboard: ([A-Z2-9]{4}-[A-Z2-9]{4})").Groups[1].Value;
            Assert.NotEqual("", code);
            // The friend tries a seven-character code, an unknown well-formed code, then the real
            // one, and finally loads the slot to reach the game scene.
            var friend = HostRun.Start(Yes + "click \"SAVE SLOTS\"\nclick \"SHARE CODE\"\ntype K7QX-2M9 1\nclick LOAD\nscreen\n" +
                "type QQQQ-QQQQ 1\nclick LOAD\nwait 1\nscreen\ntype " + code + " 1\nclick LOAD\nwait 1\nscreen\n" +
                "click CLOSE\nclick LOAD\nwait 3\nscene", null, s.Url);
            Assert.Contains("label: A share code has 8 letters and numbers, like K7QX-2M9P.", friend.Between("screen", 1));
            // A code of the wrong length is turned down without any cloud account output around
            // the first LOAD.
            Assert.DoesNotContain("cloud account", friend.Between("click LOAD", 1));
            Assert.Contains("label: No shared save has that code. Check it and try again.", friend.Between("screen", 2));
            // The log names the code without its dash, e.g. ABCD-EFGH is logged as ABCDEFGH.
            Assert.Contains("Loaded shared save " + code.Replace("-", "") + " into slot 1.", friend.Output);
            Assert.Contains("label: The shared save is in slot 1. Pick it to play.", friend.Between("screen", 3));
            Assert.Contains("Restored layer 1", friend.Between("wait 3"));
            Assert.Contains("scene: Game", friend.After("scene"));
        }

        [Fact]
        public void J18_CloudSettings()
        {
            using var s = new Server();
            const string Open = "click \"CLOUD SETTINGS\"\nwait 1\n";
            var a = HostRun.Start(Play + Menu + Open + "screen\nclick \"GET A LINK CODE\"\nwait 1\nscreen", null, s.Url);
            // A fresh account reports no usage and only this device linked.
            Assert.Contains("label: Using 0.0 MB of 100 MB. 1 of 5 devices linked.", a.Between("screen", 1));
            // Link codes are six characters from the same alphabet; the capture is empty if the
            // screen lacks one.
            string link = Regex.Match(a.Between("screen", 2), @"button: GET A LINK CODE\n\s*label: ([A-Z2-9]{6})\n").Groups[1].Value;
            Assert.NotEqual("", link);

            // The second PC types a wrong code, then the real one, each confirmed with SURE? LINK,
            // then checks that a's save now shows on its slot screen.
            var b = HostRun.Start(Yes + Open + "type QQQQQQ 1\nclick \"LINK THIS PC\"\nclick \"SURE? LINK\"\nwait 1\nscreen\n" +
                "type " + link + " 1\nclick \"LINK THIS PC\"\nclick \"SURE? LINK\"\nwait 1\nscreen\nclick CLOSE\nclick \"SAVE SLOTS\"\nwait 1\nscreen", null, s.Url);
            Assert.Contains("label: That code didn't work. Check it and try again.", b.Between("screen", 1));
            Assert.Contains("label: Linked! This PC now uses the same cloud saves as your other device.", b.Between("screen", 2));
            Assert.Contains("2 of 5 devices linked.", b.Between("screen", 2));
            Assert.Contains("label: Only in the cloud", b.Between("screen", 3));

            // Back on a's data folder: sign out the other devices, then make a recovery key.
            var a2 = HostRun.Start(Open + "click \"SIGN OUT OTHER DEVICES\"\nclick \"SURE? SIGN OUT OTHERS\"\nwait 1\nscreen\n" +
                "click \"MAKE A RECOVERY KEY\"\nclick \"SURE? NEW KEY\"\nwait 1\nscreen", a.Data, s.Url);
            Assert.Contains("label: Every other device has been signed out.", a2.Between("screen", 1));
            Assert.Contains("1 of 5 devices linked.", a2.Between("screen", 1));
            // A recovery key is five dash-joined groups of four.
            string key = Regex.Match(a2.Between("screen", 2), @"label: ([A-Z2-9]{4}(-[A-Z2-9]{4}){4})\n").Groups[1].Value;
            Assert.NotEqual("", key);

            // Replacing A with B and appending X makes the first try wrong even when the key has
            // no A; the second try uses the real key with the sign-out-others box ticked.
            var c = HostRun.Start(Yes + Open + "type " + key.Replace('A', 'B') + "X 2\nclick RECOVER\nwait 1\nscreen\ntype " + key + " 2\n" +
                "click \"Also sign out every other device (use this if a PC was lost or stolen)\"\nclick RECOVER\nwait 1\nscreen", null, s.Url);
            Assert.Contains("label: That recovery key didn't work. Check it and try again.", c.Between("screen", 1));
            Assert.Contains("label: Recovered! Every other device has been signed out.", c.Between("screen", 2));
            string id = (string)JObject.Parse(File.ReadAllText(c.File("SaveAnywhere\\cloud.json")))["id"];
            // Recovery joins the existing account, so c's stored id must equal a's.
            Assert.Equal(JObject.Parse(File.ReadAllText(a.File("SaveAnywhere\\cloud.json")))["id"], id);

            // 70 days on, past the server's 60-day warning.
            s.StartWith("--clock-offset-days 70");
            // a was signed out by c's recovery, so its settings say it is no longer signed in.
            var a3 = HostRun.Start(Open + "screen", a.Data, s.Url);
            Assert.Contains("label: This PC isn't signed in to the cloud any more.", a3.After("screen"));
            // c has been idle for 70 days on the server clock, so it sees the inactive notice
            // first; deleting the cloud data turns cloud off and must remove its id from the
            // server's state.json.
            var c2 = HostRun.Start("wait 1\nscreen\nclick \"OK, GOT IT\"\n" + Open + "click \"DELETE MY CLOUD DATA\"\nclick \"SURE? DELETE EVERYTHING\"\nwait 1\nscreen\n" +
                "click CLOSE\nscreen", c.Data, s.Url);
            Assert.Contains("label: CLOUD ACCOUNT WAS INACTIVE", c2.Between("screen", 1));
            Assert.Contains("hadn't been used for 70 days", c2.Between("screen", 1));
            Assert.Contains("Cloud saves are now off.", c2.Between("screen", 2));
            Assert.Contains("button: Cloud saves: OFF", c2.Between("screen", 3));
            Assert.DoesNotContain(id, File.ReadAllText(Path.Combine(s.Dir, "state.json")));
        }

        [Fact]
        public void J19_UpdateBanner()
        {
            // The server advertises a newer release with notes; declining the opt-in leads to the
            // main menu where the banner shows.
            using var s = new Server("--latest 1.9.0 --notes \"Faster saves.\"");
            var run = HostRun.Start("click \"No thanks\"\nwait 1\nscreen\nclick \"GET IT\"\nclick LATER\nscreen", null, s.Url);
            Assert.Contains("label: Save Anywhere 1.9.0 is out\n", run.Between("screen", 1));
            Assert.Contains("label: Faster saves.", run.Between("screen", 1));
            Assert.Contains("OpenURL https://mods.modhost.example/save-anywhere/", run.Between("click \"GET IT\""));
            Assert.DoesNotContain("is out", run.Between("screen", 2));
            // A latest version of 1.8.1 must not raise the banner, so the menu shows with no is
            // out text anywhere.
            s.StartWith("--latest 1.8.1");
            var same = HostRun.Start("click \"No thanks\"\nwait 1\nscreen", null, s.Url);
            Assert.Contains("button: SAVE SLOTS", same.After("screen"));
            Assert.DoesNotContain("is out", same.Output);
        }
    }

    /// <summary>The rules the cloud jobs rest on, called in-process.</summary>
    [Collection("statics")]
    public class CloudRuleTests
    {
        /// <summary>
        /// Flags for reaching the private static members of Cloud and Runner by reflection.
        /// </summary>
        const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static;

        [Fact]
        public void CleanCodeKeepsTheCodeAlphabetInCaps()
        {
            // The expected results show CleanCode uppercasing, dropping dashes and spaces, and
            // dropping I, 1, L, 0 and O; null gives an empty string.
            Assert.Equal("K7QX2M9P", Cloud.CleanCode("k7qx-2m9p"));
            Assert.Equal("K7QX2M9P", Cloud.CleanCode(" K7QX 2M9P "));
            Assert.Equal("ABC", Cloud.CleanCode("aI1bL0cO"));
            Assert.Equal("", Cloud.CleanCode(null));
        }

        [Fact]
        public void VersionNumComparesPartByPart()
        {
            // Each part takes three decimal digits: 1.8.1 is 1*1000000 + 8*1000 + 1 = 1008001, so
            // 1.10.0 (1010000) beats 1.9.9 (1009009).
            Assert.Equal(1008001, Cloud.VersionNum("1.8.1"));
            Assert.Equal(2000000, Cloud.VersionNum(" 2.0.0 "));
            Assert.True(Cloud.VersionNum("1.10.0") > Cloud.VersionNum("1.9.9"));
            Assert.True(Cloud.VersionNum("1.8.10") > Cloud.VersionNum("1.8.9"));
            // Anything but exactly three numeric parts, including a v prefix, gives -1.
            foreach (string bad in new[] { null, "", "1.8", "1.8.1.0", "1.8.x", "v1.8.1" })
                Assert.Equal(-1, Cloud.VersionNum(bad));
        }

        [Fact]
        public void SameMatchesACloudCopyInAnyTimeZone()
        {
            const string at = "2024-03-01T12:00:00.1234567Z";
            string tz = Environment.GetEnvironmentVariable("TZ");
            try
            {
                // Each zone's expected hour is the local time of 12:00 UTC: 17 in Kolkata
                // (UTC+5:30 gives 17:30) and 4 in Los Angeles (UTC-8 at that time of year).
                foreach (var (zone, hour) in new[] { ("UTC", 12), ("Asia/Kolkata", 17), ("America/Los_Angeles", 4) })
                {
                    Environment.SetEnvironmentVariable("TZ", zone);
                    // ClearCachedData makes TimeZoneInfo.Local read the new TZ value instead of
                    // reusing the zone from the previous row.
                    TimeZoneInfo.ClearCachedData();
                    Statics.NewData();
                    var snap = SavingRuleTests.Snap("r");
                    snap.Write(Slots.PathOf(3));
                    // The snapshot is written as slot 3, then its bytes are imported into slot 2
                    // with a savedAt carrying seven fractional digits.
                    Assert.True(Slots.Import(2, File.ReadAllBytes(Slots.PathOf(3)), "{\"savedAt\":\"" + at + "\",\"layer\":4}"));
                    SlotInfo s = Assert.Single(Slots.LoadIndex());   // as read back from slots.json
                    Assert.Equal(hour, s.SavedAt.Hour);
                    // Though read back in local time, the slot's key must reproduce the exact UTC
                    // string, so Same matches cloud copies to the tick.
                    Assert.Equal(at, Cloud.SavedKey(s));
                    Assert.True(Cloud.Same(s, new Cloud.CloudSlot { SavedAt = at }));
                    // One tick later, a missing SavedAt, or a null slot must not match.
                    Assert.False(Cloud.Same(s, new Cloud.CloudSlot { SavedAt = "2024-03-01T12:00:00.1234568Z" }));
                    Assert.False(Cloud.Same(s, new Cloud.CloudSlot()));
                    Assert.False(Cloud.Same(null, new Cloud.CloudSlot { SavedAt = at }));
                }
            }
            finally
            {
                // Restore the caller's TZ even on failure, since the zone is process-wide.
                Environment.SetEnvironmentVariable("TZ", tz);
                TimeZoneInfo.ClearCachedData();
            }
        }

        static Cloud.CloudSlot Parse(string json)
        {
            // Calls the private ParseSlot on the JSON node Cloud.Json builds.
            return (Cloud.CloudSlot)typeof(Cloud).GetMethod("ParseSlot", Hidden).Invoke(null, new object[] { Cloud.Json(json) });
        }

        [Fact]
        public void ParseSlotFillsDefaults()
        {
            Cloud.CloudSlot e = Parse("{}");
            // An empty object yields slot -1 and versions 1, with every other number zero and the
            // dates at DateTime.MinValue.
            Assert.Equal((-1, DateTime.MinValue, 0, 0, 0f, 1), (e.Slot, e.Uploaded, e.Layer, e.Character, e.RunTime, e.Versions));
            Assert.True(e.Version == null && e.RunType == null && e.SavedAt == null && e.RunId == null);
            // Slot auto maps to 11, and a layer given as the string 4 is still read as 4.
            Cloud.CloudSlot c = Parse("{\"slot\":\"auto\",\"version\":\"7\",\"uploaded\":\"2024-03-01T12:00:00Z\",\"versions\":3," +
                "\"meta\":{\"layer\":\"4\",\"character\":2,\"runTime\":12.5,\"runType\":\"Normal\",\"savedAt\":\"2024-03-01T11:00:00Z\",\"runId\":\"r\"}}");
            Assert.Equal((11, "7", 4, 2, 0f, "Normal", "2024-03-01T11:00:00Z", "r", 3),
                (c.Slot, c.Version, c.Layer, c.Character, c.RunTime, c.RunType, c.SavedAt, c.RunId, c.Versions));
            // Compared in UTC, so the check holds whatever kind and zone the parse returns.
            Assert.Equal(new DateTime(2024, 3, 1, 12, 0, 0, DateTimeKind.Utc), c.Uploaded.ToUniversalTime());
            // An unknown slot name such as x gives -1.
            Assert.Equal(-1, Parse("{\"slot\":\"x\"}").Slot);
        }

        [Fact]
        public void ReportPicksTheMessageForEachAnswer()
        {
            Statics.NewData();
            // Runner.Ensure creates the runner whose private pillText holds the toast Report
            // shows; both are read by reflection.
            Runner.Ensure();
            FieldInfo inst = typeof(Runner).GetField("instance", Hidden), pill = typeof(Runner).GetField("pillText", Hidden);
            var runner = (Runner)inst.GetValue(null);
            Type pt = typeof(Cloud).GetNestedType("Pending", BindingFlags.NonPublic);
            MethodInfo report = typeof(Cloud).GetMethod("Report", Hidden);
            try
            {
                // Each row gives a response code and body, the State Report should leave, and the
                // toast; an empty expected State means Report leaves the reset value.
                foreach (var (code, body, state, toast) in new (long, string, string, string)[] {
                    (200, "{}", "ok", "Uploaded to the cloud"),
                    (0, "", "error", "Couldn't reach the cloud. Your save is safe on this PC."),
                    (503, "{\"mode\":\"readonly\",\"message\":\"<b>Back soon</b>\"}", "readonly", "bBack soon/b"),
                    (503, "{\"mode\":\"off\"}", "off", "Cloud saves are switched off right now. Your save is safe on this PC."),
                    (426, "{\"minVersion\":\"1.9.0\"}", "update", "Cloud: update Save Anywhere to keep using cloud saves."),
                    (429, "{\"error\":\"account_full\"}", "", "Cloud: your cloud storage is full. Delete some cloud saves to upload more."),
                    (403, "{\"error\":\"cloud_full\"}", "", "Cloud: the cloud server is full right now. Your save is safe on this PC."),
                    (429, "{}", "", "Cloud: too many uploads right now. It'll upload again with your next save."),
                    (403, "nope", "", "Cloud: this cloud account is blocked."),
                    (500, "{\"error\":\"boom\"}", "", "Cloud: the upload didn't work. Your save is safe on this PC.") })
                {
                    // Resetting State, Message and the toast before each row keeps one row's
                    // result from passing the next.
                    Cloud.State = ""; Cloud.Message = ""; pill.SetValue(null, null);
                    object p = Activator.CreateInstance(pt);
                    pt.GetField("Slot").SetValue(p, "1");
                    pt.GetField("Data").SetValue(p, new byte[10]);
                    // Report takes the pending upload, the code, the body, a network-failure flag
                    // set only for code 0, and the error text; server text loses its angle
                    // brackets, as the readonly row's bBack soon/b shows.
                    report.Invoke(null, new object[] { p, code, body, code == 0, "no route" });
                    Assert.Equal((state, toast), (Cloud.State, (string)pill.GetValue(null)));
                }
            }
            finally
            {
                // Disable and destroy the runner and clear the statics so later tests in the
                // collection start clean.
                runner.enabled = false;
                UnityEngine.Object.Destroy(runner.gameObject);
                inst.SetValue(null, null);
                pill.SetValue(null, null);
                Cloud.State = ""; Cloud.Message = ""; Cloud.MinVersion = "";
            }
        }

        /// <summary>A health request as answered: its result and body.</summary>
        static UnityWebRequest Answered(UnityWebRequest.Result result, string body)
        {
            // The request is never sent; reflection sets its private result and download bytes as
            // if the server had answered.
            var req = UnityWebRequest.Get("https://cloud.savehost.example/v1/health");
            typeof(UnityWebRequest).GetProperty("result").SetValue(req, result);
            typeof(DownloadHandler).GetField("bytes", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(req.downloadHandler, Encoding.UTF8.GetBytes(body));
            return req;
        }

        [Fact]
        public void FinishSetsTheStateForEachHealthAnswer()
        {
            Statics.NewData();
            MethodInfo finish = typeof(Cloud).GetMethod("Finish", Hidden);
            try
            {
                // Rows fix the order of the rules: off wins over minVersion 9.0.0, minVersion
                // 1.9.0 turns readonly into update while 1.8.1 and 1.0.0 do not, an unparsable
                // minVersion, unknown mode or empty object counts as ok, and non-JSON or any
                // failed result gives error.
                foreach (var (result, body, state, message, min) in new[] {
                    (UnityWebRequest.Result.Success, "{\"cloud\":\"on\",\"minVersion\":\"1.0.0\"}", "ok", "", ""),
                    (UnityWebRequest.Result.Success, "{}", "ok", "", ""),
                    (UnityWebRequest.Result.Success, "{\"cloud\":\"readonly\",\"message\":\"<i>Moving</i>\"}", "readonly", "iMoving/i", ""),
                    (UnityWebRequest.Result.Success, "{\"cloud\":\"off\",\"minVersion\":\"9.0.0\"}", "off", "", ""),
                    (UnityWebRequest.Result.Success, "{\"cloud\":\"readonly\",\"minVersion\":\"1.9.0\"}", "update", "", "1.9.0"),
                    (UnityWebRequest.Result.Success, "{\"minVersion\":\"1.8.1\"}", "ok", "", ""),
                    (UnityWebRequest.Result.Success, "{\"minVersion\":\"soon\"}", "ok", "", ""),
                    (UnityWebRequest.Result.Success, "{\"cloud\":\"maybe\"}", "ok", "", ""),
                    (UnityWebRequest.Result.Success, "<html>", "error", "", ""),
                    (UnityWebRequest.Result.ProtocolError, "{\"cloud\":\"on\"}", "error", "", ""),
                    (UnityWebRequest.Result.ConnectionError, "", "error", "", "") })
                {
                    // State starts at checking, so each row must set it.
                    Cloud.State = "checking"; Cloud.Message = ""; Cloud.MinVersion = "";
                    finish.Invoke(null, new object[] { Answered(result, body) });
                    Assert.Equal((state, message, min), (Cloud.State, Cloud.Message, Cloud.MinVersion));
                }
            }
            finally { Cloud.State = ""; Cloud.Message = ""; Cloud.MinVersion = ""; }
        }

        [Fact]
        public void ImportRefusesANonSaveAndKeepsTheSlot()
        {
            Statics.NewData();
            Slots.CurrentRun = "r";
            // Store gives slot 2 a real save at layer 1, whose hash must survive the refused
            // imports.
            Slots.Store(SavingRuleTests.Snap("r"), 2, false, 1, 5f, 0, "Normal", 0);
            string hash = Slots.LoadIndex()[0].Hash;
            // Bytes that aren't a save, and empty bytes with no metadata, are both refused.
            Assert.False(Slots.Import(2, Encoding.UTF8.GetBytes("not a save"), "{\"layer\":7}"));
            Assert.False(Slots.Import(3, new byte[0], null));
            SlotInfo s = Assert.Single(Slots.LoadIndex());
            // Slot 2 keeps its hash and layer 1, so the refused metadata's layer 7 was never
            // applied.
            Assert.Equal((2, hash, 1), (s.Slot, s.Hash, s.Layer));
            Assert.False(File.Exists(Slots.PathOf(3)));
            // No .cloud file is left beside either slot path.
            Assert.False(File.Exists(Slots.PathOf(2) + ".cloud"));
            Assert.False(File.Exists(Slots.PathOf(3) + ".cloud"));
        }
    }
}
