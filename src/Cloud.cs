/*
 * Mirrors this PC's save files to a remote server over HTTP and builds account, sharing, listing
 * and version actions on top of it. After a save, QueueUpload reads the slot file at once and
 * hands it to a single UploadLoop coroutine. That loop creates an account through Signup when none
 * is stored, and Report, NetError, Disabled and NeedUpdate turn each answer into the shared State
 * string, log lines and toasts. The other coroutines go through Call, which adds the id.token
 * bearer header and reacts to 426 answers. The account sits in static fields loaded lazily from a
 * small JSON file, while Remote, Versions, ListState, VersionsState, Busy and InactiveNote are
 * static state the slot panels read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace SaveAnywhere
{
    /// <summary>
    /// Cloud saves: one save per number slot goes up to the cloud server, so a PC
    /// and the Steam Deck (or any other device) can share saves. Uploads happen in the
    /// background and the local file is always what the game actually uses.
    /// </summary>
    internal static class Cloud
    {
        /// <summary>
        /// Every request path is appended to this base, for example "/v1/slots/3" or "/v1/health".
        /// </summary>
        internal const string BaseUrl = "https://cloud.savehost.example";

        // --- Cloud state ----------------------------------------------------------
        internal static string State = "";       // "", "checking", "ok", "error", "off", "readonly", "update"
        /// <summary>
        /// Wherever this is set from a server answer, "&lt;" and "&gt;" are stripped, so the text
        /// can't add tags inside the color markup that StatusLine wraps around it.
        /// </summary>
        internal static string Message = "";     // server-provided note for off/readonly
        /// <summary>
        /// Starting at -1000 makes the first 60-second gap test pass at once; it uses unscaledTime,
        /// so a paused or slowed game doesn't delay the retry.
        /// </summary>
        internal static float LastCheck = -1000f;
        /// <summary>
        /// True only while CheckStatus waits for the health answer; NeedsCheck and Reset both back
        /// off while it is set.
        /// </summary>
        internal static bool Checking;
        /// <summary>
        /// Set when UploadLoop starts and cleared when its queue runs dry, so QueueUpload starts at
        /// most one loop at a time.
        /// </summary>
        private static bool uploading;
        /// <summary>
        /// Example: after an error with LastCheck at 100, a call at 130 returns false and a call at
        /// 161 returns true. An empty State always asks for a check unless one is already running.
        /// </summary>
        internal static bool NeedsCheck()
        {
            if (Checking) return false;
            return State == "" || (State == "error" && Time.unscaledTime - LastCheck > 60f);
        }
        /// <summary>
        /// Clearing State makes NeedsCheck ask for a fresh health check; while a check is running
        /// it does nothing, and Finish sets the state instead.
        /// </summary>
        internal static void Reset()
        {
            if (Checking) return;
            State = "";
            Message = "";
        }
        /// <summary>
        /// Returns rich-text colored lines; the idle "" state and any unknown state give an empty
        /// string, so nothing is shown.
        /// </summary>
        internal static string StatusLine()
        {
            switch (State)
            {
                case "checking": return "Connecting to the cloud...";
                case "ok": return "<color=#99ff99>Connected to the cloud.</color>";
                case "readonly":
                    return "<color=#ffd966>" + (Message.Length > 0 ? Message : "Cloud saves are read-only for now.") + "</color>";
                case "off":
                    return "<color=#ff9999>" + (Message.Length > 0 ? Message : "Cloud saves have been switched off by the mod author.") + "</color>";
                case "error": return "<color=#ff9999>Can't reach the cloud right now. Your saves on this PC still work.</color>";
                case "update": return "<color=#ff9999>" + UpdateText() + "</color>";
            }
            return "";
        }

        /// <summary>
        /// The account file sits in a SaveAnywhere folder under Paths.Dir; SaveAccount creates that
        /// folder before writing.
        /// </summary>
        private static string AccountPath { get { return Paths.Dir + "\\SaveAnywhere\\cloud.json"; } }

        /// <summary>
        /// Either both are set or both are null; every authorised request sends them as "Bearer " +
        /// id + "." + token.
        /// </summary>
        private static string id, token;

        /// <summary>
        /// A missing file leaves the fields as they were. A file without both values, or one that
        /// can't be parsed, clears both fields, so callers only need to test id for null.
        /// </summary>
        private static void LoadAccount()
        {
            try
            {
                if (!File.Exists(AccountPath)) return;
                JObject o = JObject.Parse(File.ReadAllText(AccountPath));
                id = (string)o["id"];
                token = (string)o["token"];
                if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(token)) { id = null; token = null; }
            }
            catch (Exception e)
            {
                id = null; token = null;
                Plugin.Log.LogWarning("Couldn't read the cloud account file: " + e.Message);
            }
        }

        /// <summary>
        /// The fields are set before the write, so this session uses the new account even if
        /// writing fails; a write exception reaches the caller, and Signup catches it.
        /// </summary>
        private static void SaveAccount(string newId, string newToken)
        {
            id = newId; token = newToken;
            JObject o = new JObject();
            o["id"] = newId;
            o["token"] = newToken;
            Directory.CreateDirectory(Paths.Dir + "\\SaveAnywhere");
            File.WriteAllText(AccountPath, o.ToString(Formatting.None));
        }

        /// <summary>
        /// Both fields are cleared whatever happens; a failed file delete is ignored.
        /// </summary>
        private static void ClearAccount()
        {
            id = null;
            token = null;
            try { if (File.Exists(AccountPath)) File.Delete(AccountPath); }
            catch (Exception) { }
        }

        /// <summary>
        /// Slot numbers become cloud names in URLs: AutoSlot becomes "auto" and any other slot its
        /// decimal text; SlotNum turns a name back into a number.
        /// </summary>
        internal static string SlotName(int slot) { return slot == Slots.AutoSlot ? "auto" : slot.ToString(); }

        /// <summary>
        /// One waiting upload. Data is a copy of the file taken when the upload was queued, so
        /// later saves don't change what this entry sends.
        /// </summary>
        private class Pending
        {
            public string Slot;
            public byte[] Data;
            public string Meta;
        }

        /// <summary>
        /// A first-in, first-out list that UploadLoop drains; RemoveAll in QueueUpload keeps at
        /// most one entry per slot name.
        /// </summary>
        private static readonly List<Pending> queue = new List<Pending>();

        /// <summary>
        /// Queues an upload of the given slot's current file. The file is read now and
        /// sent in the background, one at a time.
        /// </summary>
        internal static void QueueUpload(int slot)
        {
            // Nothing is queued when the option is off or the server has said off, readonly or
            // update. The "error" state still queues, so the next save tries again once the
            // network is back.
            if (!Plugin.CloudEnabled.Value || State == "off" || State == "readonly" || State == "update") return;
            try
            {
                string path = Slots.PathOf(slot);
                // A slot with no file is skipped without a message.
                if (!File.Exists(path)) return;
                byte[] data = File.ReadAllBytes(path);
                string name = SlotName(slot);
                // Example: saving slot 3 twice before the loop reaches it leaves only the second
                // copy. An entry the loop has already taken out is not affected.
                queue.RemoveAll(p => p.Slot == name);   // only the newest save per slot is worth sending
                queue.Add(new Pending { Slot = name, Data = data, Meta = MetaFor(slot) });
                // Entries added while a loop is running are picked up by that loop's while test,
                // so a second loop is never needed.
                if (!uploading) Runner.Run(UploadLoop());
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Couldn't queue the cloud upload for " + Slots.Name(slot) + ": " + e.Message);
            }
        }

        /// <summary>The small summary sent along with a save, so other devices can show a list.</summary>
        internal static string MetaFor(int slot)
        {
            SlotInfo info = Slots.LoadIndex().FirstOrDefault(x => x.Slot == slot);
            JObject j = new JObject();
            if (info != null)
            {
                j["layer"] = info.Layer;
                j["character"] = info.Character;
                j["runType"] = info.RunType ?? "";
                // RunTime is rounded to a whole number before it is sent; ParseSlot reads it back
                // with Int.
                j["runTime"] = Mathf.RoundToInt(info.RunTime);
                j["savedAt"] = info.SavedAt.ToUniversalTime().ToString("o");
                j["runId"] = info.Run ?? "";
            }
            j["modVersion"] = Plugin.Version;
            j["gameVersion"] = Application.version;
            return j.ToString(Formatting.None);
        }

        // --- Link and recovery codes ------------------------------------------------

        /// <summary>The letters and numbers a player typed from a code, in caps with no dashes or spaces.</summary>
        internal static string CleanCode(string raw)
        {
            StringBuilder sb = new StringBuilder();
            string s = (raw ?? "").ToUpperInvariant();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if ("ABCDEFGHJKMNPQRSTUVWXYZ23456789".IndexOf(c) >= 0) sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Sends queued saves one after another. Each entry is taken off the queue before its
        /// request, so a failed upload is not retried until QueueUpload runs again for that slot.
        /// </summary>
        private static IEnumerator UploadLoop()
        {
            uploading = true;
            while (queue.Count > 0)
            {
                Pending p = queue[0];
                queue.RemoveAt(0);
                // The account is loaded from disk only while id is null, so one read serves the
                // whole session.
                if (id == null) LoadAccount();
                if (id == null)
                {
                    // No account yet: make one first, then send the save.
                    yield return Signup();
                    // If Signup leaves no account, every waiting save is dropped at once rather
                    // than each one trying to sign up again.
                    if (id == null) { queue.Clear(); break; }   // couldn't make one: don't keep failing
                }
                // At most two tries per save: the second happens only after a 401 and a successful
                // new signup.
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    // A new request is built on each try because the previous one is disposed at
                    // the end of its pass.
                    UnityWebRequest req = new UnityWebRequest(BaseUrl + "/v1/slots/" + p.Slot, "PUT");
                    req.uploadHandler = new UploadHandlerRaw(p.Data);
                    req.uploadHandler.contentType = "application/octet-stream";
                    req.downloadHandler = new DownloadHandlerBuffer();
                    req.SetRequestHeader("Authorization", "Bearer " + id + "." + token);
                    req.SetRequestHeader("X-SA-Meta", p.Meta);
                    req.SetRequestHeader("X-SA-Version", Plugin.Version);
                    req.timeout = 60;
                    yield return req.SendWebRequest();
                    long code = req.responseCode;
                    bool netFail = req.result == UnityWebRequest.Result.ConnectionError;
                    string body = req.downloadHandler != null ? req.downloadHandler.text : "";
                    string err = req.error;
                    // Code, body and error text are copied out before Dispose, since Report needs
                    // them after the request is gone.
                    req.Dispose();

                    // A 401 on the second try is not caught here; it falls through to Report like
                    // any other failure.
                    if (code == 401 && attempt == 0)
                    {
                        // The cloud doesn't know this PC any more: make a fresh account and retry once.
                        Plugin.Log.LogInfo("The cloud didn't recognise this PC's account any more, making a new one.");
                        ClearAccount();
                        yield return Signup();
                        // With a new account, continue repeats the PUT with the new id and token;
                        // if the signup failed, the save is dropped without calling Report.
                        if (id != null) continue;
                        break;
                    }
                    Report(p, code, body, netFail, err);
                    break;
                }
            }
            uploading = false;
            // After the queue empties, an open slot screen reloads the cloud list so it shows the
            // new uploads.
            if (SlotScreen.Open) Runner.Run(RefreshList());
        }

        /// <summary>"1.9.2" to a number (1009002) that can be compared the same way the cloud compares versions.</summary>
        internal static int VersionNum(string v)
        {
            try
            {
                string[] n = (v ?? "").Trim().Split('.');
                if (n.Length != 3) return -1;
                return int.Parse(n[0]) * 1000000 + int.Parse(n[1]) * 1000 + int.Parse(n[2]);
            }
            catch (Exception) { return -1; }
        }

        /// <summary>
        /// Set by NeedUpdate or Finish; empty means the server didn't name a usable version, and
        /// UpdateText then says "a newer version".
        /// </summary>
        internal static string MinVersion = "";

        internal static string UpdateText()
        {
            return "Cloud saves need Save Anywhere " + (MinVersion.Length > 0 ? MinVersion : "a newer version") +
                   " or newer. Update the mod from Nexus. Your saves on this PC still work.";
        }

        /// <summary>
        /// The body may be empty or not JSON; minVersion is kept only when it parses as a
        /// three-part version. The queue is cleared every time, but the log line and toast appear
        /// only when State first changes to "update".
        /// </summary>
        private static void NeedUpdate(string body)
        {
            try
            {
                string m = (string)JObject.Parse(body)["minVersion"];
                if (VersionNum(m) > 0) MinVersion = m;
            }
            catch (Exception) { }
            bool first = State != "update";
            State = "update";
            queue.Clear();
            if (first)
            {
                Plugin.Log.LogWarning("The Save Anywhere cloud needs a newer version of the mod (" + (MinVersion.Length > 0 ? MinVersion : "?") + ", this is " + Plugin.Version + ").");
                Runner.CloudToast("Cloud: update Save Anywhere to keep using cloud saves.", true);
            }
        }

        /// <summary>
        /// Turns an upload answer into State, a log line and a toast; only a 200 counts as success,
        /// so any other code goes to the failure branches.
        /// </summary>
        private static void Report(Pending p, long code, string body, bool netFail, string err)
        {
            string what = p.Slot == "auto" ? "the auto-save" : "slot " + p.Slot;
            if (code == 200)
            {
                State = "ok";
                // The size uses integer division, so a 1500-byte save is logged as 1 KB.
                Plugin.Log.LogInfo("Uploaded " + what + " to the cloud (" + (p.Data.Length / 1024) + " KB).");
                Runner.CloudToast("Uploaded to the cloud", false);
                return;
            }
            // Code 0 means no HTTP answer arrived at all, so it counts as a network failure like a
            // connection error.
            if (netFail || code == 0)
            {
                NetError(err);
                return;
            }
            if (code == 503) { Disabled(body); return; }
            if (code == 426) { NeedUpdate(body); return; }
            // The error field is tested before the status code, so an "account_full" or
            // "cloud_full" answer gets its own message whatever code came with it.
            string reason = ErrorOf(body);
            Plugin.Log.LogWarning("Cloud upload of " + what + " failed (HTTP " + code + ", " + reason + ").");
            string msg;
            if (reason == "account_full") msg = "Cloud: your cloud storage is full. Delete some cloud saves to upload more.";
            else if (reason == "cloud_full") msg = "Cloud: the cloud server is full right now. Your save is safe on this PC.";
            else if (code == 429) msg = "Cloud: too many uploads right now. It'll upload again with your next save.";
            else if (code == 403) msg = "Cloud: this cloud account is blocked.";
            else msg = "Cloud: the upload didn't work. Your save is safe on this PC.";
            Runner.CloudToast(msg, true);
        }

        /// <summary>
        /// Returns "" for a body that isn't JSON or has no error field, which sends Report to its
        /// code-based messages.
        /// </summary>
        private static string ErrorOf(string body)
        {
            try { return (string)JObject.Parse(body)["error"] ?? ""; }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Stamping LastCheck here makes NeedsCheck wait 60 seconds before the next health check.
        /// </summary>
        private static void NetError(string err)
        {
            State = "error";
            LastCheck = Time.unscaledTime;
            Plugin.Log.LogWarning("Couldn't reach the Save Anywhere cloud: " + err);
            Runner.CloudToast("Couldn't reach the cloud. Your save is safe on this PC.", true);
        }

        /// <summary>
        /// Any mode other than "readonly" means off. If the body can't be parsed, State becomes
        /// "off" and Message keeps its earlier text.
        /// </summary>
        private static void Disabled(string body)
        {
            string mode = "off";
            try
            {
                JObject o = JObject.Parse(body);
                mode = (string)o["mode"] ?? "off";
                Message = ((string)o["message"] ?? "").Replace("<", "").Replace(">", "");
                State = mode == "readonly" ? "readonly" : "off";
            }
            catch (Exception) { State = "off"; }
            queue.Clear();   // don't keep queueing while it's off; a future check picks it back up
            Plugin.Log.LogInfo("The Save Anywhere cloud is " + State + (Message.Length > 0 ? ": " + Message : "."));
            Runner.CloudToast(Message.Length > 0 ? Message : "Cloud saves are switched off right now. Your save is safe on this PC.", true);
        }

        // --- Downloading a cloud save (any version) and deleting -------------------

        /// <summary>Turns a cloud slot name back to a number (auto is 11), or -1.</summary>
        internal static int SlotNum(string name)
        {
            if (name == "auto") return Slots.AutoSlot;
            int n;
            return int.TryParse(name, out n) ? n : -1;
        }

        /// <summary>
        /// Accepts a JSON number or numeric string; a missing token, or text such as "12.5" that
        /// isn't a whole number, gives 0.
        /// </summary>
        private static int Int(JToken t)
        {
            if (t == null) return 0;
            int n;
            return int.TryParse(t.ToString(), out n) ? n : 0;
        }

        /// <summary>
        /// Used for entries in both the slot list and the version list. An upload time that won't
        /// parse becomes DateTime.MinValue, and a missing meta object is replaced by an empty one,
        /// so each meta field takes its default.
        /// </summary>
        private static CloudSlot ParseSlot(JToken o)
        {
            CloudSlot c = new CloudSlot();
            c.Slot = SlotNum((string)o["slot"]);
            c.Version = (string)o["version"];
            DateTime t;
            c.Uploaded = DateTime.TryParse((string)o["uploaded"], CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out t) ? t.ToLocalTime() : DateTime.MinValue;
            JToken m = o["meta"] ?? new JObject();
            c.Layer = Int(m["layer"]);
            c.Character = Int(m["character"]);
            c.RunType = (string)m["runType"];
            c.RunTime = Int(m["runTime"]);
            c.SavedAt = (string)m["savedAt"];
            c.RunId = (string)m["runId"];
            // Versions stays at 1 unless the server sends a count.
            if (o["versions"] != null) c.Versions = Int(o["versions"]);
            return c;
        }

        /// <summary>When a cloud save was made (its own time, not when the most recent copy was sent).</summary>
        internal static DateTime SavedTime(CloudSlot c)
        {
            DateTime t;
            if (c.SavedAt != null && DateTime.TryParse(c.SavedAt, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out t))
                return t.ToLocalTime();
            return c.Uploaded;
        }

        /// <summary>True when a local save and a cloud copy are the same save (same save time).</summary>
        internal static bool Same(SlotInfo s, CloudSlot c)
        {
            return s != null && c != null && c.SavedAt == SavedKey(s);
        }

        internal static string SavedKey(SlotInfo s)
        {
            return s.SavedAt.ToUniversalTime().ToString("o");
        }

        /// <summary>
        /// Filled in by Call. Text is set only for JSON answers; otherwise it stays "".
        /// </summary>
        internal class Resp
        {
            public long Code;
            public bool Net;
            public byte[] Bytes;
            public string Meta;
            public string Error;
            public string Text = "";   // the body as text, for JSON answers
        }

        /// <summary>One request to the cloud with the account token, returning the answer.</summary>
        private static IEnumerator Call(string method, string path, byte[] body, Resp into)
        {
            UnityWebRequest req = new UnityWebRequest(BaseUrl + path, method);
            if (body != null)
            {
                req.uploadHandler = new UploadHandlerRaw(body);
                req.uploadHandler.contentType = "application/json";
            }
            req.downloadHandler = new DownloadHandlerBuffer();
            if (id != null) req.SetRequestHeader("Authorization", "Bearer " + id + "." + token);
            req.SetRequestHeader("X-SA-Version", Plugin.Version);
            req.timeout = 60;
            yield return req.SendWebRequest();
            into.Code = req.responseCode;
            if (into.Code == 426) NeedUpdate(req.downloadHandler != null ? req.downloadHandler.text : "");
            // responseCode 0 is included, so any request that got no HTTP answer counts as a
            // network failure.
            into.Net = req.result == UnityWebRequest.Result.ConnectionError || req.responseCode == 0;
            into.Error = req.error;
            into.Bytes = req.downloadHandler != null ? req.downloadHandler.data : null;
            string ct = req.GetResponseHeader("Content-Type") ?? "";
            // Text is decoded only when the Content-Type mentions json, so binary save downloads
            // leave it empty and keep only Bytes.
            into.Text = ct.Contains("json") && into.Bytes != null ? Encoding.UTF8.GetString(into.Bytes) : "";
            into.Meta = req.GetResponseHeader("X-SA-Meta");
            req.Dispose();
        }

        /// <summary>
        /// Sets State and Message like Disabled but without a toast, log line or queue clear. An
        /// empty or non-JSON Text makes Json throw, which leaves State "off".
        /// </summary>
        private static void NoteDisabled(Resp r)
        {
            try
            {
                JObject o = Json(r.Text);
                string mode = (string)o["mode"] ?? "off";
                Message = ((string)o["message"] ?? "").Replace("<", "").Replace(">", "");
                State = mode == "readonly" ? "readonly" : "off";
            }
            catch (Exception) { State = "off"; }
        }

        internal static bool Busy;   // one share/download at a time, so the panels can hold off
        /// <summary>
        /// Set by FetchVersions, which fills Versions with one CloudSlot per stored copy.
        /// </summary>
        internal static string VersionsState = "";          // "" idle, "loading", "ok", "error"
        internal static readonly List<CloudSlot> Versions = new List<CloudSlot>();
        /// <summary>
        /// Set by CheckAccount when the server warns about an idle account; "" means there is
        /// nothing to show.
        /// </summary>
        internal static string InactiveNote = "";

        /// <summary>
        /// A null version fetches the newest copy; otherwise it fetches that stored copy. Busy is
        /// cleared before done runs, so the callback may start another cloud action.
        /// </summary>
        internal static IEnumerator Download(int slot, string version, Action<bool> done)
        {
            Busy = true;
            if (id == null) LoadAccount();
            Resp r = new Resp();
            yield return Call("GET", "/v1/slots/" + SlotName(slot) + (version != null ? "/versions/" + version : ""), null, r);
            bool ok = false;
            if (r.Code == 200 && r.Bytes != null)
            {
                ok = Slots.Import(slot, r.Bytes, r.Meta);
                if (ok) Plugin.Log.LogInfo("Downloaded " + Slots.Name(slot) + " from the cloud (" + (r.Bytes.Length / 1024) + " KB).");
                Runner.Toast(ok ? "Downloaded " + Slots.Name(slot) + " from the cloud." : "That cloud save couldn't be read.", !ok);
            }
            else
            {
                // A 503 also updates State and Message, so the toast can show the server's own
                // text.
                if (r.Code == 503) NoteDisabled(r);
                Plugin.Log.LogWarning("Cloud download failed (HTTP " + r.Code + ", " + r.Error + ").");
                Runner.Toast(r.Net ? "Couldn't reach the cloud." :
                    (r.Code == 503 && Message.Length > 0 ? Message : "The download didn't work."), true);
            }
            Busy = false;
            if (done != null) done(ok);
        }

        /// <summary>
        /// With no account, no request is made, but Busy is still reset and done still runs.
        /// </summary>
        internal static IEnumerator DeleteRemote(int slot, Action done)
        {
            Busy = true;
            if (id == null) LoadAccount();
            if (id != null)
            {
                Resp r = new Resp();
                yield return Call("DELETE", "/v1/slots/" + SlotName(slot), null, r);
                if (r.Code == 200) Plugin.Log.LogInfo("Deleted " + Slots.Name(slot) + " from the cloud.");
                else Plugin.Log.LogWarning("Couldn't delete " + Slots.Name(slot) + " from the cloud (HTTP " + r.Code + ").");
            }
            Busy = false;
            if (done != null) done();
        }

        /// <summary>
        /// Deletes the cloud copies of a run's saves in the background, found through the
        /// run id in each save's info. onlySlot limits it to one number slot (-1 for all
        /// of them).
        /// </summary>
        internal static void DeleteForRun(string run, int onlySlot)
        {
            if (!Plugin.CloudEnabled.Value || string.IsNullOrEmpty(run)) return;
            Runner.Run(DeleteForRunRoutine(run, onlySlot));
        }

        /// <summary>
        /// Lists the cloud slots, picks the ones whose runId matches, then deletes them one by one.
        /// Failed deletes are left alone, and Remote loses only the slots that were actually
        /// deleted.
        /// </summary>
        private static IEnumerator DeleteForRunRoutine(string run, int onlySlot)
        {
            if (id == null) LoadAccount();
            if (id == null) yield break;   // no account yet: nothing of this run can be online
            Resp r = new Resp();
            yield return Call("GET", "/v1/slots", null, r);
            if (r.Code != 200) yield break;
            List<int> doomed = new List<int>();
            try
            {
                foreach (JToken o in (JArray)Json(r.Text)["slots"])
                {
                    CloudSlot c = ParseSlot(o);
                    // Names that don't map to a slot number come back as -1 and are skipped here.
                    if (c.Slot <= 0 || c.RunId != run) continue;
                    if (onlySlot > 0 && c.Slot != onlySlot) continue;
                    doomed.Add(c.Slot);
                }
            }
            catch (Exception) { yield break; }
            foreach (int s in doomed)
            {
                Resp d = new Resp();
                yield return Call("DELETE", "/v1/slots/" + SlotName(s), null, d);
                if (d.Code == 200)
                {
                    Remote.Remove(s);
                    Plugin.Log.LogInfo("Deleted " + Slots.Name(s) + " from the cloud too.");
                }
            }
        }

        // --- Linking devices, recovery, starting over -------------------------------

        internal static bool HasAccount()
        {
            if (id == null) LoadAccount();
            return id != null;
        }

        /// <summary>
        /// Creates an account only when none is stored; callers test id afterwards, because Signup
        /// reports failure only by leaving id null.
        /// </summary>
        private static IEnumerator EnsureAccount()
        {
            if (id == null) LoadAccount();
            if (id == null) yield return Signup();
        }

        /// <summary>
        /// Checks run in order: a network failure wins over any code, and a 503 also updates State
        /// through NoteDisabled. notFound is used for both 404 and 400.
        /// </summary>
        internal static string Friendly(Resp r, string notFound)
        {
            if (r.Net) return "Couldn't reach the cloud. Check your internet and try again.";
            if (r.Code == 503) { NoteDisabled(r); return Message.Length > 0 ? Message : "Cloud saves are switched off right now."; }
            if (r.Code == 426) return UpdateText();
            if (r.Code == 429) return "Too many tries. Wait a little and try again.";
            if (r.Code == 404 || r.Code == 400) return notFound;
            if (r.Code == 410) return "That code has expired. Get a new one.";
            if (r.Code == 403) return "This cloud account is blocked.";
            if (r.Code == 401) return "This PC isn't signed in to the cloud any more. Save once to make a new cloud account.";
            return "Something went wrong (HTTP " + r.Code + ").";
        }

        /// <summary>
        /// Serialises compact JSON as UTF-8 bytes for Call.
        /// </summary>
        private static byte[] Body(JObject o) { return Encoding.UTF8.GetBytes(o.ToString(Formatting.None)); }

        /// <summary>A code another device can type to join this cloud account.</summary>
        internal static IEnumerator GetLinkCode(Action<string, string> done)
        {
            yield return EnsureAccount();
            if (id == null) { done(null, "Couldn't make your cloud account. Try again later."); yield break; }
            Resp r = new Resp();
            yield return Call("POST", "/v1/link-code", Body(new JObject()), r);
            if (r.Code != 200) { done(null, Friendly(r, "Couldn't make a link code.")); yield break; }
            try { done((string)Json(r.Text)["code"], null); }
            catch (Exception) { done(null, "Couldn't read the link code."); }
        }

        /// <summary>Joins this PC to another device's cloud account by typing its link code.</summary>
        internal static IEnumerator UseLinkCode(string code, Action<bool, string> done)
        {
            JObject o = new JObject();
            o["code"] = code ?? "";
            Resp r = new Resp();
            yield return Call("POST", "/v1/link", Body(o), r);
            if (r.Code != 200) { done(false, Friendly(r, "That code didn't work. Check it and try again.")); yield break; }
            Adopt(r.Text);
            done(true, "Linked! This PC now uses the same cloud saves as your other device.");
        }

        /// <summary>A key that restores this cloud account's saves on a new PC.</summary>
        internal static IEnumerator MakeRecoveryKey(Action<string, string> done)
        {
            yield return EnsureAccount();
            if (id == null) { done(null, "Couldn't make your cloud account. Try again later."); yield break; }
            Resp r = new Resp();
            yield return Call("POST", "/v1/recovery-key", Body(new JObject()), r);
            if (r.Code != 200) { done(null, Friendly(r, "Couldn't make a recovery key.")); yield break; }
            try { done((string)Json(r.Text)["recoveryKey"], null); }
            catch (Exception) { done(null, "Couldn't read the recovery key."); }
        }

        /// <summary>Switches this PC to a cloud account, with the recovery key, and optionally signs out every other device.</summary>
        internal static IEnumerator UseRecoveryKey(string key, bool signOutOthers, Action<bool, string> done)
        {
            JObject o = new JObject();
            o["recoveryKey"] = key ?? "";
            o["signOutOthers"] = signOutOthers;
            Resp r = new Resp();
            yield return Call("POST", "/v1/recover", Body(o), r);
            if (r.Code != 200) { done(false, Friendly(r, "That recovery key didn't work. Check it and try again.")); yield break; }
            Adopt(r.Text);
            done(true, signOutOthers
                ? "Recovered! Every other device has been signed out."
                : "Recovered! This PC has your cloud saves again.");
        }

        /// <summary>The cloud answered a link or recovery: use that account from now on.</summary>
        private static void Adopt(string text)
        {
            JObject o = Json(text);
            SaveAccount((string)o["id"], (string)o["token"]);
            Remote.Clear();
            ListState = "";
            State = "";
            Plugin.Log.LogInfo("This PC is now linked to a cloud account.");
        }

        /// <summary>
        /// Needs an existing account; it never creates one.
        /// </summary>
        internal static IEnumerator LogoutOthers(Action<bool, string> done)
        {
            if (!HasAccount()) { done(false, "No cloud account yet."); yield break; }
            Resp r = new Resp();
            yield return Call("POST", "/v1/logout-others", Body(new JObject()), r);
            if (r.Code != 200) { done(false, Friendly(r, "Couldn't sign out your other devices.")); yield break; }
            done(true, "Every other device has been signed out. Only this PC can use your cloud saves now.");
        }

        /// <summary>Deletes this PC's cloud account and every save in it from the cloud.</summary>
        internal static IEnumerator DeleteAccount(Action<bool, string> done)
        {
            if (!HasAccount()) { done(true, "There's no cloud data for this PC."); yield break; }
            Resp r = new Resp();
            yield return Call("DELETE", "/v1/account", null, r);
            if (r.Code != 200 && r.Code != 401) { done(false, Friendly(r, "Couldn't delete your cloud data.")); yield break; }
            ClearAccount();
            Remote.Clear();
            ListState = "";
            queue.Clear();
            Plugin.Log.LogInfo("Deleted this PC's cloud account and all its cloud saves.");
            done(true, "All your cloud saves and your cloud account have been deleted. Cloud saves are now off.");
        }

        // --- Sharing a save and joining by code -------------------------------

        /// <summary>
        /// Uploads a save as a share: the cloud answers with a code of 8 letters and
        /// numbers that another player can type to load the save into their own game.
        /// done gets the code and its expiry date on success, or a friendly message on
        /// failure.
        /// </summary>
        internal static IEnumerator Share(int slot, Action<string, string, string> done)
        {
            Busy = true;
            byte[] data = null;
            string meta = null;
            try
            {
                string path = Slots.PathOf(slot);
                if (File.Exists(path))
                {
                    data = File.ReadAllBytes(path);
                    meta = MetaFor(slot);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Couldn't read " + Slots.Name(slot) + " to share it: " + e.Message);
            }
            if (data == null)
            {
                Busy = false;
                done(null, null, "There's no save in this slot to share.");
                yield break;
            }
            yield return EnsureAccount();
            if (id == null)
            {
                Busy = false;
                done(null, null, "Couldn't make a cloud account for this PC. Try again later.");
                yield break;
            }
            UnityWebRequest req = new UnityWebRequest(BaseUrl + "/v1/share", "POST");
            req.uploadHandler = new UploadHandlerRaw(data);
            req.uploadHandler.contentType = "application/octet-stream";
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Authorization", "Bearer " + id + "." + token);
            req.SetRequestHeader("X-SA-Meta", meta);
            req.SetRequestHeader("X-SA-Version", Plugin.Version);
            req.timeout = 60;
            yield return req.SendWebRequest();
            long code = req.responseCode;
            // Unlike the upload loop, code 0 is folded into netFail here.
            bool netFail = req.result == UnityWebRequest.Result.ConnectionError || code == 0;
            string body = req.downloadHandler != null ? req.downloadHandler.text : "";
            req.Dispose();
            Busy = false;
            if (code == 200)
            {
                try
                {
                    JObject o = Json(body);
                    string c = (string)o["code"];
                    DateTime exp;
                    // A valid expiry is shown as month and day in local time; otherwise the text
                    // "a week" is passed on.
                    string until = DateTime.TryParse((string)o["expires"], out exp)
                        ? exp.ToLocalTime().ToString("MMM d") : "a week";
                    Plugin.Log.LogInfo("Shared " + Slots.Name(slot) + " as " + c + ".");
                    done(c, until, null);
                }
                catch (Exception)
                {
                    done(null, null, "The cloud answered, but the code couldn't be read.");
                }
                yield break;
            }
            string why = "Sharing didn't work (HTTP " + code + ").";
            if (netFail) why = "Couldn't reach the cloud. Check your internet and try again.";
            else if (code == 426) { NeedUpdate(body); why = UpdateText(); }
            else if (code == 503) why = "Cloud saves are switched off or read-only right now, so sharing is too.";
            else if (code == 415) why = "The cloud couldn't read this save, so it wasn't shared.";
            else if (code == 413) why = "This save is too big to share.";
            else if (code == 429) why = body.Contains("too_many_shares\"") ? "You already have 5 shared saves running. Old codes stop working after 7 days." : "Too many shares today. Try again tomorrow.";
            Plugin.Log.LogWarning("Share failed (HTTP " + code + "): " + body);
            done(null, null, why);
        }

        /// <summary>
        /// Downloads a share code into a number slot. Joining saves it there (same as a
        /// download in the cloud list) so it behaves like any other save; the player
        /// still picks whether to play it. done gets (success, message).
        /// </summary>
        internal static IEnumerator FetchShare(string raw, int slot, Action<bool, string> done)
        {
            string c = CleanCode(raw);
            if (c.Length != 8)
            {
                done(false, "A share code has 8 letters and numbers, like K7QX-2M9P.");
                yield break;
            }
            Busy = true;
            yield return EnsureAccount();
            if (id == null)
            {
                Busy = false;
                done(false, "Couldn't make a cloud account for this PC. Try again later.");
                yield break;
            }
            Resp r = new Resp();
            yield return Call("GET", "/v1/share/" + c, null, r);
            Busy = false;
            // An empty body is not imported; it falls through to Friendly like a failed answer.
            if (r.Code == 200 && r.Bytes != null && r.Bytes.Length > 0)
            {
                bool ok = Slots.Import(slot, r.Bytes, r.Meta);
                if (ok) Plugin.Log.LogInfo("Loaded shared save " + c + " into " + Slots.Name(slot) + ".");
                done(ok, ok ? "The shared save is in " + Slots.Name(slot) + ". Pick it to play." :
                    "That shared save couldn't be read.");
                yield break;
            }
            done(false, Friendly(r, "No shared save has that code. Check it and try again."));
        }

        // --- Listing the cloud ------------------------------------------------

        internal static readonly Dictionary<int, CloudSlot> Remote = new Dictionary<int, CloudSlot>();
        /// <summary>
        /// "" when idle or the cloud option is off, "loading" while a request runs, "ok" after a
        /// good list (also with no account), "error" after a failure.
        /// </summary>
        internal static string ListState = "";

        /// <summary>
        /// One cloud entry from the slot list or the version list; the meta fields come from what
        /// MetaFor sent at upload time.
        /// </summary>
        internal class CloudSlot
        {
            public int Slot;
            public string Version;
            public DateTime Uploaded;
            public int Layer, Character;
            public float RunTime;
            public string RunType;
            public string SavedAt;
            public string RunId;
            /// <summary>
            /// Defaults to 1 when the server gives no count.
            /// </summary>
            public int Versions = 1;
        }

        /// <summary>
        /// Remote is cleared only after a 200 or when there is no list to show, so a failed refresh
        /// keeps the previous entries alongside the "error" state.
        /// </summary>
        internal static IEnumerator RefreshList()
        {
            if (!Plugin.CloudEnabled.Value) { Remote.Clear(); ListState = ""; yield break; }
            if (id == null) LoadAccount();
            if (id == null) { Remote.Clear(); ListState = "ok"; yield break; }   // no account yet, so nothing to list
            ListState = "loading";
            Resp r = new Resp();
            yield return Call("GET", "/v1/slots", null, r);
            if (r.Code == 200)
            {
                Remote.Clear();
                try
                {
                    foreach (JToken o in (JArray)Json(r.Text)["slots"])
                    {
                        CloudSlot c = ParseSlot(o);
                        if (c.Slot > 0) Remote[c.Slot] = c;
                    }
                    ListState = "ok";
                }
                catch (Exception e) { ListState = "error"; Plugin.Log.LogWarning("Couldn't read the cloud slot list: " + e.Message); }
            }
            else
            {
                if (r.Code == 503) NoteDisabled(r);
                ListState = "error";
                // A network failure also marks the whole cloud as unreachable, so NeedsCheck
                // retries the health check after 60 seconds.
                if (r.Net) { State = "error"; LastCheck = Time.unscaledTime; }
                Plugin.Log.LogWarning("Couldn't list cloud saves (HTTP " + r.Code + ").");
            }
        }

        /// <summary>
        /// Versions is emptied first, so a failed load leaves an empty list with VersionsState
        /// "error".
        /// </summary>
        internal static IEnumerator FetchVersions(int slot)
        {
            Versions.Clear();
            if (id == null) LoadAccount();
            if (id == null) { VersionsState = "ok"; yield break; }
            VersionsState = "loading";
            Resp r = new Resp();
            yield return Call("GET", "/v1/slots/" + SlotName(slot) + "/versions", null, r);
            if (r.Code != 200) { if (r.Code == 503) NoteDisabled(r); VersionsState = "error"; yield break; }
            try
            {
                foreach (JToken o in (JArray)Json(r.Text)["versions"]) Versions.Add(ParseSlot(o));
                VersionsState = "ok";
            }
            catch (Exception) { VersionsState = "error"; }
        }

        /// <summary>Asks the cloud how much space and how many devices this account uses.</summary>
        internal static IEnumerator GetUsage(Action<string> done)
        {
            if (!HasAccount()) { done("No cloud account yet. It's made the first time you save with cloud saves on."); yield break; }
            Resp r = new Resp();
            yield return Call("GET", "/v1/usage", null, r);
            if (r.Code != 200) { done(Friendly(r, "Couldn't read your cloud usage.")); yield break; }
            try
            {
                JObject o = Json(r.Text);
                double mb = ((double)o["bytes"]) / (1024.0 * 1024.0);
                double max = ((double)o["maxBytes"]) / (1024.0 * 1024.0);
                done(string.Format("Using {0:0.0} MB of {1:0} MB. {2} of {3} devices linked.", mb, max, (int)o["devices"], (int)o["maxDevices"]));
            }
            catch (Exception) { done("Couldn't read your cloud usage."); }
        }

        /// <summary>
        /// The health request carries only the version header, no account, with a 10-second
        /// timeout. LastCheck is stamped after every attempt, so NeedsCheck's 60-second wait counts
        /// from its end.
        /// </summary>
        internal static IEnumerator CheckStatus()
        {
            Checking = true;
            State = "checking";
            using (UnityWebRequest req = UnityWebRequest.Get(BaseUrl + "/v1/health"))
            {
                req.SetRequestHeader("X-SA-Version", Plugin.Version);
                req.timeout = 10;
                yield return req.SendWebRequest();
                Finish(req);
            }
            LastCheck = Time.unscaledTime;
            Checking = false;
            // Once per session, ask whether this account had been left idle.
            if (!accountChecked && (State == "ok" || State == "readonly") && HasAccount())
            {
                accountChecked = true;
                yield return CheckAccount();
            }
        }

        /// <summary>
        /// Stays silent unless the server answers 200 with warn true; a missing or odd field ends
        /// in the empty catch.
        /// </summary>
        private static IEnumerator CheckAccount()
        {
            Resp r = new Resp();
            yield return Call("GET", "/v1/me", null, r);
            if (r.Code != 200) yield break;
            try
            {
                JObject o = Json(r.Text);
                if (!(bool)o["warn"]) yield break;
                int idle = (int)o["idleDays"], max = (int)o["deleteAfterDays"];
                InactiveNote = "Your cloud account hadn't been used for " + idle + " days.\n\n" +
                    "Cloud accounts that go " + max + " days without being used are deleted automatically, together with ALL " +
                    "their cloud saves and old copies. Deleted accounts can't be brought back, not even with a recovery key.\n\n" +
                    "Your account is active again now. To keep it, play with cloud saves on at least once every " + max +
                    " days. Your saves on this PC are never deleted.";
                Plugin.Log.LogInfo("The cloud account had been unused for " + idle + " days. Showed the inactivity warning.");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// A missing "cloud" field counts as "on", and any value other than "readonly" or "off"
        /// gives "ok". Example: minVersion "1.10.0" (1010000) against this mod at "1.9.2" (1009002)
        /// sets State to "update"; the version check is skipped while the cloud is off.
        /// </summary>
        private static void Finish(UnityWebRequest req)
        {
            if (req.result != UnityWebRequest.Result.Success)
            {
                State = "error";
                Plugin.Log.LogWarning("Couldn't reach the Save Anywhere cloud: " + req.error);
                return;
            }
            try
            {
                JObject o = JObject.Parse(req.downloadHandler.text);
                string c = (string)o["cloud"] ?? "on";
                Message = ((string)o["message"] ?? "").Replace("<", "").Replace(">", "");
                State = c == "readonly" ? "readonly" : (c == "off" ? "off" : "ok");
                string needed = (string)o["minVersion"];
                if (State != "off" && VersionNum(needed) > 0 &&
                    VersionNum(Plugin.Version) < VersionNum(needed))
                {
                    MinVersion = needed;
                    State = "update";
                    Plugin.Log.LogWarning("The Save Anywhere cloud needs version " + needed + " or newer (this is " + Plugin.Version + ").");
                    return;
                }
                Plugin.Log.LogInfo("Save Anywhere cloud: " + c + (Message.Length > 0 ? " (" + Message + ")" : "") + ".");
            }
            catch (Exception e)
            {
                State = "error";
                Plugin.Log.LogWarning("The Save Anywhere cloud sent an answer the mod didn't understand: " + e.Message);
            }
        }

        /// <summary>
        /// Sends an empty JSON object with no auth header and a 20-second timeout. Success is
        /// signalled only through the id and token fields, which callers test afterwards.
        /// </summary>
        private static IEnumerator Signup()
        {
            UnityWebRequest req = new UnityWebRequest(BaseUrl + "/v1/signup", "POST");
            req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes("{}"));
            req.uploadHandler.contentType = "application/json";
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("X-SA-Version", Plugin.Version);
            req.timeout = 20;
            yield return req.SendWebRequest();
            long code = req.responseCode;
            bool netFail = req.result == UnityWebRequest.Result.ConnectionError;
            string body = req.downloadHandler != null ? req.downloadHandler.text : "";
            string err = req.error;
            req.Dispose();
            if (code == 200)
            {
                try
                {
                    JObject o = JObject.Parse(body);
                    SaveAccount((string)o["id"], (string)o["token"]);
                    Plugin.Log.LogInfo("Made a cloud account for this PC.");
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Couldn't store the new cloud account: " + e.Message);
                }
            }
            else if (netFail || code == 0) NetError(err);
            else if (code == 503) Disabled(body);
            else if (code == 426) NeedUpdate(body);
            else
            {
                Plugin.Log.LogWarning("Couldn't make a cloud account (HTTP " + code + "): " + body);
                Runner.CloudToast(code == 429
                    ? "Cloud: couldn't make your cloud account right now. It'll try again later."
                    : "Cloud: couldn't make your cloud account. See BepInEx\\LogOutput.log.", true);
            }
        }

        /// <summary>
        /// Cached after the first build: it prefers the embedded PNG resource, and if that is
        /// missing or won't decode it draws a 16 by 8 cloud in code.
        /// </summary>
        internal static Texture2D Icon
        {
            get
            {
                if (icon != null) return icon;
                try
                {
                    using (Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("SaveAnywhere.cloudflare.png"))
                    {
                        if (s != null)
                        {
                            // The buffer is sized from the stream length, so the whole resource is
                            // read in one call.
                            byte[] b = new byte[s.Length];
                            s.Read(b, 0, b.Length);
                            // The 2 by 2 size is only a starting size; LoadImage resizes the
                            // texture to the decoded image.
                            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                            if (ImageConversion.LoadImage(tex, b))
                            {
                                tex.filterMode = FilterMode.Bilinear;
                                icon = tex;
                                return icon;
                            }
                        }
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning("Couldn't load the cloud icon: " + e.Message); }
                // Fallback: a small orange cloud drawn in code.
                string[] rows = {
                    ".....####.......",
                    "....######.###..",
                    "...###########..",
                    ".##############.",
                    "################",
                    "################",
                    "################",
                    ".##############."
                };
                // One pixel per character: '#' gives orange and '.' a fully clear pixel, with
                // point filtering so the pixels stay sharp.
                Texture2D t = new Texture2D(16, rows.Length, TextureFormat.RGBA32, false);
                t.filterMode = FilterMode.Point;
                Color blank = new Color(0f, 0f, 0f, 0f);
                for (int y = 0; y < rows.Length; y++)
                    for (int x = 0; x < 16; x++)
                        t.SetPixel(x, rows.Length - 1 - y, rows[y][x] == '#'
                            ? (y >= rows.Length - 2 ? new Color(0.86f, 0.42f, 0.10f) : new Color(0.96f, 0.55f, 0.16f)) : blank);
                t.Apply();
                icon = t;
                return icon;
            }
        }
        private static Texture2D icon;

        /// <summary>Parses JSON text without turning dates into DateTime, so versions stay exact.</summary>
        internal static JObject Json(string text)
        {
            using (JsonTextReader reader = new JsonTextReader(new StringReader(text)))
            {
                reader.DateParseHandling = DateParseHandling.None;
                return JObject.Load(reader);
            }
        }

        /// <summary>
        /// Set by CheckStatus once the idle check has run, so CheckAccount runs at most once per
        /// session.
        /// </summary>
        private static bool accountChecked;
    }
}
