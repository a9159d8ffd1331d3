/*
 * Works out whether a save is marked as cheated by unzipping it and searching the text for the
 * game's "cheatedSave" field. It does this for the save in the game folder, for a stored slot, or
 * for raw bytes, and can draw the answer as a tinted tag on a slot card. The answer is "TRUE",
 * "FALSE", "?" when the save can't be read or has neither form, or null when there is no save or
 * slot. Slot answers are cached, so redrawing the cards doesn't reread slot files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace SaveAnywhere
{
    // Reads the game's own "cheatedSave" flag out of a save, so it can be shown on the slot cards.
    internal static class CheatFlag
    {
        /// <summary>
        /// Keys are "slot:hash", so a slot that now holds a different save gets a new key and is
        /// read afresh. Nothing here ever removes an entry.
        /// </summary>
        private static readonly Dictionary<string, string> cache = new Dictionary<string, string>();
        /// <summary>
        /// Built on the first draw from the current GUI skin, then reused.
        /// </summary>
        private static GUIStyle style;

        public static string OfBytes(byte[] save)
        {
            try
            {
                string text = SaveSystem.Unzip(save);
                // The field must appear exactly as written here, with no space after the colon, or
                // the result falls through to "?".
                if (text.Contains("\"cheatedSave\":true")) return "TRUE";
                if (text.Contains("\"cheatedSave\":false")) return "FALSE";
            }
            catch (Exception) { }
            return "?";
        }

        // what the save in the game folder says
        public static string OfGame()
        {
            try
            {
                // Null means there is no save file at all, while "?" means a file was there but
                // couldn't be read.
                return File.Exists(Paths.Save) ? OfBytes(File.ReadAllBytes(Paths.Save)) : null;
            }
            catch (Exception) { return "?"; }
        }

        public static string OfSlot(SlotInfo s)
        {
            if (s == null) return null;
            string key = s.Slot + ":" + s.Hash;
            string v;
            if (cache.TryGetValue(key, out v)) return v;

            // A slot that is missing or unreadable is cached as "?" as well, so it isn't read
            // again until its hash changes.
            v = "?";
            try
            {
                byte[] bytes = Snapshot.ReadSaveBytes(Slots.PathOf(s.Slot));
                if (bytes != null) v = OfBytes(bytes);
            }
            catch (Exception) { }
            cache[key] = v;
            return v;
        }

        public static string Colored(string v)
        {
            if (v == "TRUE") return "<color=#ff6a8a>TRUE</color>";
            if (v == "FALSE") return "<color=#8fe38f>FALSE</color>";
            return "<color=#aaaaaa>?</color>";
        }

        // the little tag for the corner of a slot card; takes the text the slot stores
        public static void DrawTag(Rect r, string v)
        {
            if (style == null)
            {
                style = new GUIStyle(GUI.skin.label) { fontSize = 11, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, richText = true };
                style.normal.textColor = Color.white;
            }
            Color was = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.65f);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = was;
            GUI.Label(r, "Cheated: " + Colored(v), style);
        }
    }
}
