/*
 * Asks an update service whether a newer version exists and, if so, shows a banner with the
 * version and notes. Check is a coroutine that fills the shared static fields. DrawBanner reads
 * them on each GUI pass and draws nothing until Check has set available, or once LATER has set
 * dismissed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
namespace SaveAnywhere
{
    internal static class SelfUpdate
    {
        const string Server = "https://updates.modhost.example";        // the service that hosts each mod's updates
        const string FilesPage = "https://mods.modhost.example/save-anywhere/";
        /// <summary>
        /// Set before the request is sent, so it stays true even when the check fails.
        /// </summary>
        internal static bool Checked;
        internal static string NewVersion = "";
        internal static string Notes = "";
        static bool available, dismissed;
        static GUIStyle box, head, text, button;
        internal static System.Collections.IEnumerator Check()
        {
            Checked = true;
            var req = UnityWebRequest.Get(Server + "/v1/latest?app=saveanywhere&have=" + Plugin.Version);
            req.timeout = 15;
            yield return req.SendWebRequest();
            // A non-200 reply or a missing download handler gives null, and the coroutine ends
            // without a message.
            string raw = req.responseCode == 200 && req.downloadHandler != null ? req.downloadHandler.text : null;
            req.Dispose();
            if (raw == null) yield break;
            try
            {
                var j = Cloud.Json(raw);
                // A missing or false "update" field ends the check with no banner.
                if (j["update"] == null || !(bool)j["update"]) yield break;
                NewVersion = (string)j["version"] ?? "";
                // Angle brackets are removed because the label style has richText on, so the notes
                // can't add markup tags.
                Notes = ((string)j["notes"] ?? "").Replace("<", "").Replace(">", "");
                available = true;
                Plugin.Log.LogInfo("Save Anywhere " + NewVersion + " is out.");
            }
            catch(Exception e) { Plugin.Log.LogWarning("Couldn't read the update check: " + e.Message); }
        }
        /// <summary>
        /// Builds the styles once, on the first draw. It reads GUI.skin, so it must run during a
        /// GUI pass.
        /// </summary>
        static void Styles()
        {
            if (box != null) return;
            var bg = new Texture2D(1, 1); bg.SetPixel(0, 0, new Color(0.08f, 0.08f, 0.1f, 0.94f)); bg.Apply();
            box = new GUIStyle(GUI.skin.box) { normal = { background = bg } };
            head = new GUIStyle(GUI.skin.label) { fontSize = 20, fontStyle = FontStyle.Bold, richText = true };
            head.normal.textColor = new Color(1f, 0.82f, 0.5f);
            text = new GUIStyle(GUI.skin.label) { fontSize = 15, wordWrap = true, richText = true };
            text.normal.textColor = new Color(0.85f, 0.85f, 0.88f);
            button = new GUIStyle(GUI.skin.button) { fontSize = 16, fontStyle = FontStyle.Bold };
        }
        internal static void DrawBanner(float vw)
        {
            if (!available || dismissed) return;
            Styles();
            // The width is capped at 560 with a floor of 360. For example, vw 1920 gives min(560,
            // 1360) = 560, and vw 800 gives 240, which is raised to 360.
            float w = Mathf.Min(560, vw - 560); if (w < 360) w = 360;
            var r = new Rect((vw - w) / 2, 20, w, 126);
            GUI.Box(r, GUIContent.none, box);
            GUI.Label(new Rect(r.x + 16, r.y + 8, w - 32, 28), "Save Anywhere " + NewVersion + " is out", head);
            GUI.Label(new Rect(r.x + 16, r.y + 38, w - 32, 40), Notes.Length > 0 ? Notes : "Get the new version from any of the mod's pages.", text);
            // The buttons sit 42 above the bottom edge of the 126-high box.
            float y = r.yMax - 42;
            if (GUI.Button(new Rect(r.x + 16, y, 170, 32), "GET IT", button)) Application.OpenURL(FilesPage);
            // Nothing shown here resets dismissed, so the banner stays hidden after LATER.
            if (GUI.Button(new Rect(r.xMax - 106, y, 90, 32), "LATER", button)) dismissed = true;
        }
    }
}
