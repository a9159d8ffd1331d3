using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace SaveAnywhere
{
    [HarmonyPatch]
    static class TalkPatch
    {
        // Keeps every talk line silent while a save is being loaded quietly.
        static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            // This patches every overload named Talk declared directly on Talker.
            return AccessTools.GetDeclaredMethods(typeof(Talker)).Where((System.Reflection.MethodInfo m) => m.Name == "Talk").Cast<System.Reflection.MethodBase>();
        }

        static bool Prefix()
        {
            return !Loader.Quiet;
        }
    }

    // Restoring puts the pod down quietly, but that still plays its landing cue,
    // so only that one cue is held back while restoring.
    [HarmonyPatch(typeof(Sound), "Play", new Type[] { typeof(string), typeof(Vector2), typeof(bool), typeof(bool), typeof(Transform), typeof(float), typeof(float), typeof(bool), typeof(bool) })]
    static class PodSoundPatch
    {
        static bool Prefix(string clip)
        {
            // Only the pod's landing clip is blocked, and only while Restoring is set. All other
            // sounds play as usual.
            return !Loader.Restoring || !(clip == "lifePodHit");
        }
    }

    [HarmonyPatch(typeof(PlayerCamera), "LifePodShake")]
    static class LifePodShakePatch
    {
        static bool Prefix()
        {
            return !Loader.Quiet;
        }
    }

    // While our own window is up, the game's buttons act as if an overlay is open,
    // so clicks don't go through to them.
    [HarmonyPatch(typeof(AdaptiveButton), "overlayActive", MethodType.Getter)]
    static class MenuButtonPatch
    {
        static void Postfix(ref bool __result)
        {
            if (Runner.UiBlocking) __result = true;
        }
    }

    [HarmonyPatch(typeof(PauseHandler), "Start")]
    static class PauseStartPatch
    {
        // After the pause handler has lined its buttons up, fit ours onto the ring.
        // If it goes wrong, the fallback buttons are used instead.
        static void Postfix(PauseHandler __instance)
        {
            try
            {
                PauseRing.Build(__instance);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Couldn't add the pause menu buttons, using the fallback buttons instead: " + e);
            }
        }
    }

    static class PauseRing
    {
        static readonly FieldInfo PosField = AccessTools.Field(typeof(PauseHandler), "buttonPos");
        static readonly List<GameObject> made = new List<GameObject>();

        static Sprite saveSpr, quitSpr, autoOnSpr, autoOffSpr;
        static Image autoImg;
        static UITooltip autoTip;
        static bool lastShown = true, lastAuto, first = true;

        internal static bool Built
        {
            get
            {
                // True only while at least one of our copies still exists and no multiplayer
                // session has been detected. Destroyed Unity objects compare equal to null.
                for (int i = 0; i < made.Count; i++)
                    if (made[i] != null) return !MultiplayerGuard.Detected;
                return false;
            }
        }

        internal static void Build(PauseHandler ph)
        {
            // The handler and its buttons are new on each Start, so everything cached from an
            // earlier one is dropped. Setting first forces Refresh to apply the auto-save icon
            // even if the setting hasn't changed.
            made.Clear();
            autoImg = null;
            autoTip = null;
            first = true;
            // New copies are taken to start visible, so Refresh only calls SetActive when
            // visibility actually changes.
            lastShown = true;

            var positions = PosField == null ? null : PosField.GetValue(ph) as List<Vector2>;
            // Every scaled position is matched to a button by index, so a length mismatch or an
            // empty list would misplace ours or index past the end.
            if (ph.buttons == null || ph.buttons.Count == 0 || positions == null || positions.Count != ph.buttons.Count)
            {
                Plugin.Log.LogWarning("The pause menu layout wasn't what Save Anywhere expected, using the fallback buttons.");
                return;
            }

            // One of the game's own buttons - the new Save Anywhere ones are copies of it
            RectTransform tpl = ph.buttons[0];

            // Stretch the game's button positions the way the pause page does, find the
            // leftmost, rightmost and most central ones, and mirror them to place ours.
            int n = positions.Count;
            var scaled = new List<Vector2>();
            for (int i = 0; i < n; i++) scaled.Add(Scale(positions[i], i));
            Vector2 bestLeft = scaled[0], bestTop = scaled[0], bestRight = scaled[0];
            foreach (Vector2 p in scaled)
            {
                if (p.x < bestLeft.x) bestLeft = p;
                if (p.x > bestRight.x) bestRight = p;
                // Ties on |x| go to the lower y, so after mirroring, the auto-save spot is the
                // higher one.
                if (Mathf.Abs(p.x) < Mathf.Abs(bestTop.x) || (Mathf.Abs(p.x) == Mathf.Abs(bestTop.x) && p.y < bestTop.y))
                    bestTop = p;
            }
            // Mirroring flips y, so the game's left, centre and right buttons map to empty spots
            // on the opposite side.
            Vector2 saveAt = new Vector2(bestLeft.x, -bestLeft.y);
            Vector2 autoAt = new Vector2(bestTop.x, -bestTop.y);
            Vector2 quitAt = new Vector2(bestRight.x, -bestRight.y);

            // Mirroring only lands in free space when all three chosen points sit at or below
            // zero. Otherwise the fixed angles 125, 90 and 55 degrees put save, auto-save and quit
            // across the upper arc, left to right.
            if (bestLeft.y > 0 || bestRight.y > 0 || bestTop.y > 0)
            {
                // No gap to mirror into, so they go round the outside of the ring instead.
                float bigR = 0f;
                foreach (Vector2 p in scaled) bigR = Mathf.Max(bigR, p.magnitude);
                // If the positions are all near the centre, use a fixed radius.
                if (bigR < 50f) bigR = 421f;
                saveAt = Spot(bigR, 125f);
                autoAt = Spot(bigR, 90f);
                quitAt = Spot(bigR, 55f);
            }

            if (saveSpr == null)
            {
                saveSpr = Icons.Make(0, false);
                quitSpr = Icons.Make(1, false);
                autoOnSpr = Icons.Make(2, false);
                autoOffSpr = Icons.Make(2, true);
            }

            // Arguments are evaluated before Add appends, so positions.Count is the index each new
            // button will take in the handler's lists, which is the index its stretch is undone
            // at. The auto-save button must stay first, because Build and Refresh read it as
            // made[0].
            Add(ph, positions, tpl, "SaveAnywhereAutoSave", Unscale(autoAt, positions.Count), autoOnSpr, "Auto-save", "", Runner.ClickAuto);
            Add(ph, positions, tpl, "SaveAnywhereSave", Unscale(saveAt, positions.Count), saveSpr, "Save", "Save your game right here, to a slot you pick.", Runner.ClickSave);
            Add(ph, positions, tpl, "SaveAnywhereSaveQuit", Unscale(quitAt, positions.Count), quitSpr, "Save & Quit", "Save to your current slot and go back to the main menu.", Runner.ClickSaveQuit);

            if (made.Count > 0)
            {
                // This relies on the auto-save button having been added first.
                autoImg = made[0].GetComponent<Image>();
                autoTip = made[0].GetComponent<UITooltip>();
                Refresh();
            }

            Plugin.Log.LogInfo("Added " + made.Count + " Save Anywhere buttons to the pause menu.");
        }

        // The factor the pause handler's own stretch uses at a given index
        static Vector2 Factor(int index)
        {
            // For example, index 3 gives t = 1.3.
            float t = 1f + index * 0.10f;
            return new Vector2(0.5f + Utils.OutCubic(t) * 0.5f, 0.5f + Utils.InOutCubic(t) * 0.5f);
        }

        // A base position, pulled out the way the pause handler will push it back in
        static Vector2 Scale(Vector2 p, int index)
        {
            Vector2 k = Factor(index);
            return new Vector2(p.x * k.x, p.y * k.y);
        }

        static Vector2 Unscale(Vector2 p, int index)
        {
            Vector2 k = Factor(index);
            // A zero factor would divide by zero, so that axis is then left unscaled.
            return new Vector2(Mathf.Approximately(k.x, 0f) ? p.x : p.x / k.x, Mathf.Approximately(k.y, 0f) ? p.y : p.y / k.y);
        }

        // A point on a circle of radius r, rounded to whole pixels
        static Vector2 Spot(float r, float deg)
        {
            float a = deg * Mathf.Deg2Rad;
            return new Vector2(Mathf.Round(Mathf.Cos(a) * r), Mathf.Round(Mathf.Sin(a) * r));
        }

        static void Add(PauseHandler ph, List<Vector2> pos, RectTransform tpl, string name, Vector2 at, Sprite spr, string title, string desc, UnityAction click)
        {
            GameObject go = UnityEngine.Object.Instantiate(tpl.gameObject, tpl.parent, false);
            go.name = name;

            // Use our own words, and switch off the game's locale lookup, which would
            // otherwise look these up under keys that do not exist.
            UITooltip tip = go.GetComponent<UITooltip>();
            if (tip != null)
            {
                tip.skipLocale = true;
                tip.localeName = "";
                tip.localeDesc = "";
                tip.tipName = title;
                tip.tipDesc = desc;
            }

            // Our icon; the auto-save one's is swapped in Refresh.
            Image img = go.GetComponent<Image>();
            if (img != null)
            {
                img.sprite = spr;
                img.color = Color.white;
            }

            // Listeners copied over from the template would fire the game's pause action, so start clean
            Button btn = go.GetComponent<Button>();
            if (btn != null)
            {
                // Replacing the event drops persistent listeners too, which RemoveAllListeners
                // would leave in place.
                btn.onClick = new UnityEngine.UI.Button.ButtonClickedEvent();
                btn.onClick.AddListener(click);
            }

            RectTransform rt = (RectTransform)go.transform;
            // This keeps the template's depth, so our copies sit in the same layer as the game's
            // buttons.
            rt.localPosition = new Vector3(at.x, at.y, tpl.localPosition.z);
            rt.localScale = Vector3.one;
            // Appending to both lists together keeps buttons and buttonPos the same length, which
            // the layout check in Build requires.
            ph.buttons.Add(rt);
            pos.Add(at);
            made.Add(go);
        }

        // Shows ours while a press is allowed, and keeps the auto-save one's icon and tooltip in step
        internal static void Refresh()
        {
            if (made.Count == 0) return;

            bool show = !MultiplayerGuard.Detected;
            if (show != lastShown)
            {
                lastShown = show;
                foreach (GameObject go in made) if (go != null) go.SetActive(show);
            }

            if (autoImg == null) return;
            bool on = Plugin.AutoSave.Value;
            // This skips the work unless the setting changed or this is the first call since
            // Build.
            if (!first && on == lastAuto) return;
            first = false;
            lastAuto = on;
            autoImg.sprite = on ? autoOnSpr : autoOffSpr;
            autoImg.color = on ? Color.white : new Color(0.6f, 0.6f, 0.6f, 1f);
            if (autoTip != null)
            {
                autoTip.tipName = Runner.AutoLabel();
                autoTip.tipDesc = on ? "Click to turn auto-saving off." : "Click to turn auto-saving on.";
            }
        }
    }

    // A floppy disk icon loaded from an embedded PNG, tinted per save slot.
    internal static class Floppy
    {
        private static readonly Color[] SlotColors =
        {
            new Color32(96, 150, 235, 255),
            new Color32(235, 90, 90, 255),
            new Color32(90, 200, 120, 255),
            new Color32(240, 200, 70, 255),
            new Color32(170, 120, 230, 255),
            new Color32(245, 150, 70, 255),
            new Color32(70, 200, 210, 255),
            new Color32(240, 130, 190, 255),
            new Color32(170, 215, 80, 255),
            new Color32(150, 162, 182, 255)
        };

        private const string IconPng =
            "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAAABWZkRUNSJJPjAOWrYpkAAAHzSURBVHgB5cRjtCVn2oDh+3mravPY57RtxLYzM0kGydi2bdu2EYxi22bbPH2szap6n2/Vj7PWXr06mWimZ773x3Wxbt061q1bpwlV1b2pKs+EqmqtdevW6bp165hkAJ03bx4ATxegewPYl3nz5gEoQMLMmzcPgP+kefPmASiAAdgf5s2bB6AGYH+ZN28eBmB/MgD7kwHYnwzA/mQAnq7169fzRAD+FQMwaf369ewLwL7MmzePxLx582Rv8+bNA+BfMQCJefPmsS/z5s1TQJ8ugCdiAPYnA7C39evX8+8AsDcDUGv9+vUAUmvevHnydABSa/369QDUMgC15s2bJwCAPpsA5s2bJwC1DMDe5s2bByDPpnnz5gGwNwOwPxmAva1fvx5An03r168HYG8GYG/z5s0DkGfTvHnzANibAdifDMDe1q9fD6DPpvXr1wOwNwOwt3nz5gHIs2nevHkA7M0A7E8GYG/r168H0GfT+vXrAdibAdjbvHnzAOTZNG/ePAD2ZgD2JwOwfv16EgCJ9evXA+izaf369QAk1q9fTwLAAMybN08SAOvXr1eAefPmySRAno558+bJJID169crwLx58yQBYABqzZs3j3nz5imgz6Z58+bpvHnzAKhl1q9fD6AJgP8EQBPr16/HALJ+/Xr2B0D+D4vj8vCfnqe8AAAAAElFTkSuQmCC";
        
        private static Texture2D icon;
        public static Texture2D Icon
        {
            get
            {
                if (icon != null) return icon;
                // LoadImage resizes the texture to the PNG, so 2x2 is only a starting size. The
                // result is cached for every later draw.
                icon = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                ImageConversion.LoadImage(icon, Convert.FromBase64String(IconPng));
                icon.filterMode = FilterMode.Point;
                icon.wrapMode = TextureWrapMode.Clamp;
                icon.hideFlags = HideFlags.HideAndDontSave;
                return icon;
            }
        }

        public static Color Tint(int slot, bool empty)
        {
            if (empty) return new Color(0.45f, 0.47f, 0.5f, 0.5f);
            // Slot 11 has its own fixed colour. Other slots cycle through the ten colours, and
            // anything below 1 counts as slot 1. For example, slot 12 gives (12 - 1) % 10 = 1, the
            // second colour.
            return slot == Slots.AutoSlot ? (Color)new Color32(225, 228, 235, 255) : SlotColors[(Mathf.Max(1, slot) - 1) % SlotColors.Length];
        }

        public static void Draw(Rect r, int slot, bool empty)
        {
            // The previous GUI colour is restored so the tint doesn't spill into later GUI
            // drawing.
            Color prev = GUI.color;
            GUI.color = Tint(slot, empty);
            GUI.DrawTexture(r, Icon);
            GUI.color = prev;
        }

        public static void DrawPlain(Rect r)
        {
            GUI.DrawTexture(r, Icon);
        }
    }

    internal static class Icons
    {
        // kind: 0 save, 1 save & quit, 2 auto-save - drawn at 40x40 on a dark disc with a white rim.
        private const int N = 40;
        private static Color[] px;
        /// <summary>
        /// Drawing coordinates have y = 0 at the top, because rows are flipped into the texture's
        /// bottom-up order. Writes outside the 40x40 grid are dropped.
        /// </summary>
        private static void Put(int x, int y, Color c) { if (x < 0 || y < 0 || x >= N || y >= N) return; px[(N - 1 - y) * N + x] = c; }

        // A floppy at ox, oy, size s with one corner cut: white body, black shutter with a
        // white window, and a black label.
        private static void Floppy(int ox, int oy, int s)
        {
            int a = Mathf.Max(2, s / 6), slot = s / 4, cut = (int)(s * 0.7f);
            int shTop = (int)(s * 0.34f), hubR = (int)(s * 0.52f), hubT = (int)(s * 0.66f);
            int labL = (int)(s * 0.17f), labR = s - labL, labB = s / 2;
            for (int r = 0; r < s; r++) for (int c = 0; c < s; c++)
            {
                // This skips the top-right triangle to make the cut corner. For s = 18, a = 3, so
                // row 0 loses columns 15 to 17, row 1 loses 16 and 17, and row 2 loses 17.
                if (c - (s - 1 - a) > r) continue;
                Color ink = Color.white;
                if (c >= slot && c < cut && r < shTop)
                    ink = c >= hubR && c < hubT && r >= 1 && r < shTop - 1 ? Color.white : Color.black;
                if (c >= labL && c < labR && r >= labB && r < s - 1) ink = Color.black;
                Put(ox + c, oy + r, ink);
            }
        }

        internal static Sprite Make(int kind, bool off)
        {
            px = new Color[N * N];

            for (int y = 0; y < N; y++)
            for (int x = 0; x < N; x++)
            {
                float ux = x + 0.5f - 20f, uy = y + 0.5f - 20f;
                float r = Mathf.Sqrt(ux * ux + uy * uy);
                // A disc of radius 20 has a 1-pixel white rim, and the corners outside it stay
                // transparent.
                Color c = r > 20f ? Color.clear : r > 19f ? Color.white : Color.black;
                Put(x, y, c);
            }

            if (kind == 0)
            {
                Floppy(11, 11, 18);
            }
            else if (kind == 1)
            {
                Floppy(6, 13, 14);
                // An arrow pointing right, beside the disk
                for (int x = 22; x <= 28; x++) { Put(x, 19, Color.white); Put(x, 20, Color.white); }
                // The arrowhead narrows from rows 15 to 24 at x = 28 down to rows 19 to 20 at x =
                // 32.
                for (int x = 28; x <= 32; x++)
                {
                    int d = 32 - x;
                    for (int ypos = 19 - d; ypos <= 20 + d; ypos++) Put(x, ypos, Color.white);
                }
            }
            else
            {
                Floppy(9, 9, 16);
                // A round clock face in the lower right
                for (int y = 19; y <= 36; y++)
                for (int x = 19; x <= 36; x++)
                {
                    float ux = x + 0.5f - 27.5f, uy = y + 0.5f - 27.5f;
                    float d = Mathf.Sqrt(ux * ux + uy * uy);
                    if (d <= 8f) Put(x, y, Color.black);
                    // The outer band from 7 to 8 stays black as an outline, 6 to 7 is the white
                    // face edge, and the inside stays black.
                    if (d <= 7f) Put(x, y, d > 6f ? Color.white : Color.black);
                }
                // Clock hands, and a diagonal stroke across the icon when auto-save is off
                for (int y = 23; y <= 27; y++) Put(27, y, Color.white);
                for (int x = 27; x <= 30; x++) Put(x, 27, Color.white);
                if (off)
                {
                    for (int y = 0; y < N; y++) for (int x = 0; x < N; x++)
                    {
                        if (x < 8 || x > 31 || y < 8 || y > 31) continue;
                        // This marks the anti-diagonal inside the 8 to 31 box: a 3-pixel white
                        // stroke with a black pixel on either side.
                        int d = Mathf.Abs(x - (N - 1 - y));
                        if (d <= 1) Put(x, y, Color.white);
                        else if (d == 2) Put(x, y, Color.black);
                    }
                }
            }
            var t = new Texture2D(N, N, TextureFormat.RGBA32, false);
            t.hideFlags = HideFlags.HideAndDontSave;
            t.filterMode = FilterMode.Point;
            t.wrapMode = TextureWrapMode.Clamp;
            t.SetPixels(px);
            t.Apply();
            Sprite sp = Sprite.Create(t, new Rect(0, 0, N, N), new Vector2(0.5f, 0.5f), N / 1.2f);
            sp.hideFlags = HideFlags.HideAndDontSave;
            return sp;
        }
    }
}
