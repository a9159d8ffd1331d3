/*
 * Draws and runs an in-game save slot browser with Unity's immediate-mode GUI, redrawn every GUI
 * event from static state. Refresh reloads the slot index, hashes the game's current save file to
 * find the matching card, reads the cheat flag and starts a cloud list fetch. Draw lays the cards
 * out in a grid; DrawCard picks one of three layouts: a local save, a slot that exists only in the
 * cloud, or an empty slot. While the cloud panel or the share code box is open, the rest of the
 * screen is disabled. Styles must run inside a GUI call before anything is drawn, and Draw and
 * DrawMenuButton each call it first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SaveAnywhere
{
    /// <summary>The save slot browser, drawn on top of the menu or the pause menu.</summary>
    internal static class SlotScreen
    {
        /// <summary>
        /// Set by OpenForSave and the menu button. Cleared by Close and by StartLoad.
        /// </summary>
        public static bool Open;
        /// <summary>
        /// Set only in StartLoad, from a player pref, and cleared by Close.
        /// </summary>
        public static bool Loading;

        // True while the slot screen is being used to pick a slot to save into
        public static bool SaveMode;
        /// <summary>
        /// Captured by OpenForSave. SaveInto copies it before saving because Close resets it before
        /// the save callback reads it.
        /// </summary>
        static bool quitAfter;

        /// <summary>
        /// Slot index from the last Refresh. Cards and panels find a slot's entry by matching
        /// SlotInfo.Slot, and a missing entry means the slot is empty on this PC.
        /// </summary>
        static List<SlotInfo> list = new List<SlotInfo>();
        /// <summary>
        /// Hash of the game's save file at the last Refresh. It is null when the file is missing or
        /// can't be read, and then no card counts as current.
        /// </summary>
        static string currentHash;
        /// <summary>
        /// Copied from Slots.CurrentSlot on each Refresh. In save mode the matching card gets the
        /// CURRENT badge and a one-click SAVE.
        /// </summary>
        static int currentSlot;
        /// <summary>
        /// Each holds the slot waiting for its second click, or -1 when no confirmation is pending.
        /// </summary>
        static int confirmDelete = -1, confirmOverwrite = -1;
        /// <summary>
        /// Result of CheatFlag.OfGame. Null makes the debug header say the save file is not there.
        /// </summary>
        static string gameFlag;

        // Cloud panel and share code boxes
        static int cloudPanel = -1, shareSlot = -1;
        /// <summary>
        /// Filled in by the Share callback, which can arrive several frames after the button was
        /// pressed.
        /// </summary>
        static string shareCode, shareMsg, shareUntil;
        static bool codePanel;
        /// <summary>
        /// Contents of the share code field, which GUI.TextField limits to 12 characters.
        /// </summary>
        static string codeText = "";
        static string codeMsg;
        /// <summary>
        /// "del" while a delete waits for its second click, "dl" plus a version while a replace
        /// waits for one, and null otherwise.
        /// </summary>
        static string cloudConfirm;
        /// <summary>
        /// Built once, together with the other styles, in Styles.
        /// </summary>
        static GUIStyle cloudSmall, btnSmall, panelText;

        /// <summary>
        /// Refresh runs before the flags are set, so the first frame already draws the current
        /// index.
        /// </summary>
        public static void OpenForSave(bool quit)
        {
            Refresh();
            SaveMode = true;
            quitAfter = quit;
            Open = true;
        }

        public static void Close()
        {
            Open = false;
            // Loading means the game is already waiting behind the dimmed main menu. If the
            // player closes the screen instead (Escape), put the game's own Continue button back.
            Loading = false;
            SaveMode = false;
            quitAfter = false;
            confirmDelete = confirmOverwrite = -1;
            cloudPanel = -1;
            cloudConfirm = null;
        }

        /// <summary>
        /// Reloads every value the cards read. A failure to read the save file is swallowed and
        /// leaves currentHash null.
        /// </summary>
        static void Refresh()
        {
            list = Slots.LoadIndex();
            LayerArt.ForgetMissing();
            currentSlot = Slots.CurrentSlot;
            currentHash = null;
            try
            {
                // Hashing the whole file lets a card match the game's save by content, whatever
                // slot number the game believes it is using.
                if (File.Exists(Paths.Save)) currentHash = Snapshot.HashOf(File.ReadAllBytes(Paths.Save));
            }
            catch (Exception) { }
            gameFlag = CheatFlag.OfGame();
            // Runs as a coroutine through Runner. Cloud.ListState then reports its progress to
            // DrawCloudRow.
            if (Plugin.CloudEnabled.Value) Runner.Run(Cloud.RefreshList());
        }

        // ---- Styles ----------------------------------------------------------------

        static Texture2D white;
        static GUIStyle title, sub, cardTitle, cardBig, cardText, badge, numStyle;
        static GUIStyle btn, btnDanger, menuBtn;

        /// <summary>
        /// title doubles as the built marker, so the styles are created once. GUI.skin can only be
        /// read during a GUI call, which is why this isn't done in a static initializer.
        /// </summary>
        static void Styles()
        {
            if (title != null) return;
            // Fill tints this texture through GUI.color to paint solid rectangles.
            white = Texture2D.whiteTexture;

            title = new GUIStyle(GUI.skin.label)
            {
                fontSize = 40,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft
            };
            title.normal.textColor = new Color(1f, 0.78f, 0.3f);

            sub = new GUIStyle(GUI.skin.label)
            {
                fontSize = 16,
                alignment = TextAnchor.MiddleCenter,
                wordWrap = true,
                richText = true
            };
            sub.normal.textColor = new Color(0.8f, 0.8f, 0.8f);

            cardTitle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 18,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft
            };
            cardTitle.normal.textColor = Color.white;

            cardBig = new GUIStyle(GUI.skin.label)
            {
                fontSize = 22,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter
            };
            cardBig.normal.textColor = Color.white;

            cardText = new GUIStyle(GUI.skin.label)
            {
                fontSize = 14,
                alignment = TextAnchor.MiddleCenter,
                wordWrap = true,
                richText = true
            };
            cardText.normal.textColor = new Color(0.82f, 0.82f, 0.82f);

            badge = new GUIStyle(GUI.skin.label)
            {
                fontSize = 12,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter
            };
            badge.normal.textColor = Color.black;

            numStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 40,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter
            };
            numStyle.normal.textColor = new Color(0.2f, 0.2f, 0.24f);

            btn = new GUIStyle(GUI.skin.button)
            {
                fontSize = 16,
                fontStyle = FontStyle.Bold
            };

            // Copies btn's settings, then shrinks the font and padding so DELETE fits in the
            // narrow button on each card.
            btnDanger = new GUIStyle(btn) { fontSize = 14, padding = new RectOffset(2, 2, 2, 2) };
            btnDanger.normal.textColor = new Color(1f, 0.6f, 0.55f);
            btnDanger.hover.textColor = new Color(1f, 0.45f, 0.4f);

            // Cloud panel and share code extras
            menuBtn = new GUIStyle(GUI.skin.button)
            {
                fontSize = 18,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft,
                padding = new RectOffset(56, 10, 4, 4)
            };
            cloudSmall = new GUIStyle(GUI.skin.label)
            {
                fontSize = 12,
                alignment = TextAnchor.MiddleLeft,
                wordWrap = true,
                richText = true,
                padding = new RectOffset(0, 0, 0, 0),
                margin = new RectOffset(0, 0, 0, 0)
            };
            cloudSmall.normal.textColor = new Color(0.85f, 0.85f, 0.85f);
            btnSmall = new GUIStyle(GUI.skin.button) { fontSize = 13, fontStyle = FontStyle.Bold };
            panelText = new GUIStyle(GUI.skin.label)
            {
                fontSize = 15,
                alignment = TextAnchor.MiddleLeft,
                wordWrap = true,
                richText = true
            };
            panelText.normal.textColor = new Color(0.88f, 0.88f, 0.88f);
        }

        /// <summary>
        /// Restores GUI.color afterwards so controls drawn later keep their own colors.
        /// </summary>
        static void Fill(Rect r, Color c)
        {
            Color old = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, white);
            GUI.color = old;
        }

        /// <summary>
        /// Four strips of thickness t, each lying inside r. The corner squares are painted twice.
        /// </summary>
        static void Frame(Rect r, Color c, float t)
        {
            Fill(new Rect(r.x, r.y, r.width, t), c);
            Fill(new Rect(r.x, r.yMax - t, r.width, t), c);
            Fill(new Rect(r.x, r.y, t, r.height), c);
            Fill(new Rect(r.xMax - t, r.y, t, r.height), c);
        }

        static void Badge(Rect r, string text, Color bg)
        {
            Fill(r, bg);
            GUI.Label(r, text, badge);
        }

        /// <summary>The game's own biome artwork for a layer, shown on its save card.</summary>
        static Sprite BiomeIcon(int layer)
        {
            // Null results are cached too, so a layer without an icon isn't looked up again on
            // every frame.
            Sprite cached;
            if (biomeIcons.TryGetValue(layer, out cached)) return cached;
            try
            {
                cached = Resources.Load<Sprite>("BiomeIcon/" + layer);
            }
            catch (Exception) { cached = null; }
            biomeIcons[layer] = cached;
            return cached;
        }

        /// <summary>The biome's name, as the game words it.</summary>
        static string BiomeName(int layer)
        {
            try
            {
                // A result equal to the key itself is treated as missing, the same as null or
                // empty.
                string name = Locale.GetOther("layertitle" + layer);
                if (!string.IsNullOrEmpty(name) && name != "layertitle" + layer) return name;
            }
            catch (Exception) { }
            return "";
        }

        // The game's own name for a character
        static string CharName(int c)
        {
            try
            {
                string name = Locale.GetOther("char" + c + "name");
                if (!string.IsNullOrEmpty(name) && name != "char" + c + "name") return name;
            }
            catch (Exception) { }
            // The fallback is one-based: character 0 becomes "Character 1".
            return "Character " + (c + 1);
        }
        static readonly Dictionary<int, Sprite> biomeIcons = new Dictionary<int, Sprite>();

        // ---- Main menu card --------------------------------------------------------

        public static void DrawMenuButton(float vw)
        {
            Styles();
            // Anchored to the top right corner. For vw = 1920 the button starts at x = 1670.
            Rect r = new Rect(vw - 250f, 20f, 230f, 56f);
            if (GUI.Button(r, "SAVE SLOTS", menuBtn))
            {
                Refresh();
                SaveMode = false;
                Open = true;
            }
            // Drawn after the button so the floppy sits on top of it.
            Floppy.DrawPlain(new Rect(r.x + 10f, r.y + 8f, 40f, 40f));
        }

        // ---- The screen itself -----------------------------------------------------

        public static void Draw(float vw, float vh)
        {
            Styles();

            Event ev = Event.current;
            // Escape closes only the innermost layer: the share code box, then the cloud panel,
            // then the screen. ev.Use stops the key from reaching other GUI code, and the return
            // skips drawing for this event.
            if (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Escape)
            {
                if (codePanel) codePanel = false;
                else if (cloudPanel > 0) cloudPanel = -1;
                else Close();
                ev.Use();
                return;
            }

            Fill(new Rect(0f, 0f, vw, vh), new Color(0.03f, 0.03f, 0.05f, 0.93f));

            // Auto-save (slot 11) is always there, as the first card, before the manual slots.
            int count = Slots.Count;
            // count starts at the configured number of manual slots and grows to the highest
            // manual slot in the index.
            foreach (SlotInfo s in list) if (s.Slot > count && s.Slot != Slots.AutoSlot) count = s.Slot;
            // Slots that only exist in the cloud get cards too, so another PC's run shows up here.
            if (Plugin.CloudEnabled.Value)
                foreach (int cs in Cloud.Remote.Keys)
                    if (cs > count && cs != Slots.AutoSlot && cs <= 10) count = cs;
            // One more card than count because card 0 is the auto-save. With Slots.Count 5 and
            // slot 7 in the index, count is 7 and there are 8 cards: auto-save, then slots 1 to 7.
            int total = count + 1;

            float cardW = 220f;
            // The taller card leaves room for the cloud row that DrawCloudRow places at y + 346.
            float cardH = Plugin.CloudEnabled.Value ? 424f : 386f;
            float gap = 22f;

            // As many cards as fit across, with at least 1 and at most 6 and never more than there
            // are cards. For vw = 1920: (1920 - 40 + 22) / 242 = 7.86, floored to 7 and clamped to
            // 6.
            int columns = Mathf.Clamp(Mathf.FloorToInt((vw - 40f + gap) / (cardW + gap)), 1, Mathf.Min(total, 6));
            // Ceiling division. 8 cards in 6 columns take 2 rows.
            int rows = (total + columns - 1) / columns;
            float gridW = columns * cardW + (columns - 1) * gap;
            float gridH = rows * cardH + (rows - 1) * gap;
            float x0 = (vw - gridW) * 0.5f;
            // At least 150, because the header is drawn up to 128 pixels above the grid.
            float y0 = Mathf.Max(150f, (vh - gridH) * 0.5f);

            // Header
            float headerW = 420f;
            float hx = (vw - headerW) * 0.5f;
            Floppy.DrawPlain(new Rect(hx, y0 - 128f, 72f, 72f));
            GUI.Label(new Rect(hx + 90f, y0 - 128f, headerW - 90f, 72f), SaveMode ? "SAVE GAME" : "SAVE SLOTS", title);
            {
                string line = SaveMode
                    ? "Pick a slot to save into. " + Plugin.SaveKey.Value +
                      " and Save & Quit then keep saving into that slot (marked <b><color=#ffd27f>CURRENT</color></b>). Auto-save only uses its own slot."
                    : "Pick a save to load it. <b><color=#8fe38f>CONTINUE</color></b> marks the save the Continue button loads.";
                GUI.Label(new Rect(x0, y0 - 50f, gridW, 36f), line, sub);
                if (Plugin.ShowCheatFlag.Value)
                    GUI.Label(new Rect(x0, y0 - 17f, gridW, 16f),
                        "<size=12><color=#aaaaaa>Debug: the game's save file (save.sv) is </color>" +
                        (gameFlag == null ? "<color=#aaaaaa>not there right now</color>" : "<color=#aaaaaa>marked as cheated: </color><b>" + CheatFlag.Colored(gameFlag) + "</b>") + "</size>",
                        sub);
            }

            // Nothing else is clickable while a cloud panel or the share code box is open.
            bool modal = cloudPanel > 0 || codePanel;
            // Disables and greys every card and footer button while a panel is open. GUI.enabled
            // is set back to true before the panel itself is drawn, so the panel's own controls
            // still work.
            GUI.enabled = !modal;

            // The slot that's marked CONTINUE, the most recently saved one
            SlotInfo newest = list.OrderByDescending(delegate (SlotInfo x) { return x.SavedAt; }).FirstOrDefault();

            for (int i = 0; i < total; i++)
            {
                // Card 0 is the auto-save slot, and card i is manual slot i.
                int slot = (i == 0 ? Slots.AutoSlot : i);
                Rect r = new Rect(x0 + (i % columns) * (cardW + gap), y0 + (i / columns) * (cardH + gap), cardW, cardH);
                // Null when the slot has no local save. DrawCard then draws a cloud-only or an
                // empty card.
                SlotInfo s = list.FirstOrDefault(delegate (SlotInfo x) { return x.Slot == slot; });
                DrawCard(r, slot, s, newest);
            }

            // Footer
            float footerY = y0 + gridH + 26f;
            GUI.Label(new Rect(x0, footerY, gridW, 44f),
                "Auto-save has its own slot and never overwrites your manual saves. A run's slots are deleted when the run ends.",
                sub);

            bool cloudButton = !SaveMode && Plugin.CloudEnabled.Value;
            // Centers either the BACK button alone (200 wide) or BACK and SHARE CODE together (two
            // 200-wide buttons with a 40 gap, 440 in all).
            float gx = cloudButton ? (vw - 440f) * 0.5f : (vw - 200f) * 0.5f;
            if (GUI.Button(new Rect(gx, footerY + 54f, 200f, 46f), "BACK", btn)) Close();
            // Another PC's save: a player you know types their share code here instead of the
            // cloud list. They get the code from their own SHARE THIS SAVE button.
            if (cloudButton && GUI.Button(new Rect(gx + 240f, footerY + 54f, 200f, 46f), "SHARE CODE", btn))
            {
                codePanel = true;
                // Clears the result from the last attempt, so it isn't shown when the box opens
                // again.
                codeMsg = null;
            }

            GUI.enabled = true;
            // The cloud panel is laid on top of everything.
            if (cloudPanel > 0) DrawCloudPanel(vw, vh);
            else if (codePanel) DrawCodePanel(vw, vh);
        }

        // ---- Cloud ----------------------------------------------------------------

        /// <summary>The cloud side of a slot, or null if there is nothing up there.</summary>
        static Cloud.CloudSlot CloudFor(int slot)
        {
            // Returns null while cloud is disabled, so callers don't need to check the setting
            // themselves.
            if (!Plugin.CloudEnabled.Value) return null;
            Cloud.CloudSlot c;
            return Cloud.Remote.TryGetValue(slot, out c) ? c : null;
        }

        static string Describe(int layer, int character, float runTime, DateTime at)
        {
            // TimeSpan's text can carry a fraction of a second after a dot, and the split drops
            // it: 3725.5 seconds becomes "01:02:05".
            string t = TimeSpan.FromSeconds(runTime).ToString().Split('.')[0];
            return "Layer " + layer + ", " + CharName(character) + ", run time " + t + ", saved " + at.ToString("MMM d, HH:mm");
        }

        static void DrawIcon(Rect area, float width)
        {
            Texture2D icon = Cloud.Icon;
            if (icon == null) return;
            // Keeps the icon's aspect ratio and centers it vertically. A 128×64 icon drawn 60 wide
            // is 30 tall.
            float height = width * icon.height / icon.width;
            GUI.DrawTexture(new Rect(area.x, area.y + (area.height - height) * 0.5f, width, height), icon);
        }

        /// <summary>
        /// Opens the panel for a slot and starts fetching its cloud versions. Cloud.VersionsState
        /// then drives the panel's loading and error text. Any pending confirmation is dropped.
        /// </summary>
        static void OpenPanel(int slot)
        {
            cloudPanel = slot;
            cloudConfirm = null;
            // A share code belongs to the slot it was made from.
            if (shareSlot != slot) { shareCode = null; shareMsg = null; shareSlot = slot; }
            Runner.Run(Cloud.FetchVersions(slot));
        }

        // On every card, only when there is something to talk about. Local stays untouched.
        static void DrawCloudRow(Rect r, int slot, SlotInfo s)
        {
            if (!Plugin.CloudEnabled.Value) return;
            Cloud.CloudSlot c = CloudFor(slot);

            string text;
            // The list-wide loading and error states take priority over any comparison for a
            // single slot.
            if (Cloud.ListState == "loading") text = "Checking the cloud...";
            else if (Cloud.ListState == "error") text = "<color=#ff9999>Cloud unavailable</color>";
            else if (c == null)
            {
                // With nothing on either side, the card gets no cloud row at all.
                if (s == null) return;
                text = "<color=#aaaaaa>Not in the cloud yet</color>";
            }
            else if (s == null) text = "<color=#ffd27f>Only in the cloud</color>";
            else if (Cloud.Same(s, c)) text = "<color=#8fe38f>Synced to the cloud</color>";
            else if (Cloud.SavedTime(c) > s.SavedAt) text = "<color=#ffd27f>Cloud has a newer save</color>";
            else text = "<color=#ffd27f>Cloud copy is older</color>";

            // Placed at y + 346, inside the 424-pixel card height used when cloud is enabled.
            Rect row = new Rect(r.x + 10f, r.y + 346f, r.width - 20f, 28f);
            DrawIcon(row, 26f);

            // In save mode there is no CLOUD button, so the text takes its place.
            float textEnd = SaveMode ? row.xMax : row.xMax - 66f;
            GUI.Label(new Rect(row.x + 32f, row.y - 6f, textEnd - row.x - 36f, row.height + 12f), text, cloudSmall);

            if (!SaveMode && GUI.Button(new Rect(row.xMax - 62f, row.y, 62f, 28f), "CLOUD", btnSmall))
                OpenPanel(slot);
        }

        /// <summary>
        /// Modal panel for one slot. It shows the local save, the upload and share actions, up to 6
        /// cloud versions with download or replace buttons, and a delete that removes the slot from
        /// the cloud. Every action runs as a coroutine through Runner, and Cloud.Busy disables the
        /// buttons while one is running.
        /// </summary>
        static void DrawCloudPanel(float vw, float vh)
        {
            int slot = cloudPanel;
            Fill(new Rect(0f, 0f, vw, vh), new Color(0f, 0f, 0f, 0.55f));

            float w = Mathf.Min(680f, vw - 40f);
            float h = 610f;
            Rect p = new Rect((vw - w) * 0.5f, Mathf.Max(20f, (vh - h) * 0.5f), w, h);
            Fill(p, new Color(0.1f, 0.1f, 0.13f, 0.99f));
            Frame(p, new Color(0.96f, 0.55f, 0.16f), 2f);

            DrawIcon(new Rect(p.x + 18f, p.y + 14f, 60f, 40f), 60f);
            GUI.Label(new Rect(p.x + 90f, p.y + 14f, w - 110f, 40f), (slot == Slots.AutoSlot ? "AUTO-SAVE" : "SLOT " + slot) + " IN THE CLOUD", cardBig);

            // Upload and share need a cloud state other than "off" or "readonly". Downloads and
            // deletes only check busy.
            bool busy = Cloud.Busy, online = Cloud.State != "off" && Cloud.State != "readonly";
            float y = p.y + 66f;

            // This PC's version of the slot.
            SlotInfo mine = list.FirstOrDefault(delegate (SlotInfo x) { return x.Slot == slot; });
            GUI.Label(new Rect(p.x + 20f, y, w - 40f, 26f),
                "<b>On this PC:</b> " + (mine != null ? Describe(mine.Layer, mine.Character, mine.RunTime, mine.SavedAt) : "<color=#888888>nothing in this slot</color>"), panelText);
            y += 32f;

            if (mine != null)
            {
                GUI.enabled = !busy && online;
                if (GUI.Button(new Rect(p.x + 20f, y, 260f, 32f), "UPLOAD THIS PC'S SAVE", btnSmall))
                {
                    // Only queues the upload, and the toast announces it right away.
                    Cloud.QueueUpload(slot);
                    Runner.Toast("Uploading " + Slots.Name(slot) + "...", false);
                }
                GUI.enabled = !busy && online;
                if (GUI.Button(new Rect(p.x + 290f, y, 200f, 32f), "SHARE THIS SAVE", btnSmall))
                {
                    shareCode = null; shareMsg = "Making a share code...";
                    // The callback runs after later frames. Writing the slot to shareSlot ties
                    // the code to it: only that slot's panel shows it, and OpenPanel clears the
                    // code for any other slot.
                    Runner.Run(Cloud.Share(slot, delegate (string c, string until, string err)
                    {
                        shareSlot = slot; shareCode = c; shareUntil = until; shareMsg = err;
                    }));
                }
                GUI.enabled = true;
                y += 40f;

                if (shareCode != null && shareSlot == slot)
                {
                    // An 8-character code is shown in two groups of four, so "ABCDEFGH" becomes
                    // "ABCD-EFGH". Other lengths are shown as they are. COPY puts this hyphenated
                    // form on the clipboard.
                    string shown = shareCode.Length == 8 ? shareCode.Substring(0, 4) + "-" + shareCode.Substring(4) : shareCode;
                    GUI.Label(new Rect(p.x + 20f, y, w - 160f, 32f), "<b>Share code:</b> <size=22><color=#ffd27f>" + shown + "</color></size>  <color=#888888>works until " + shareUntil + "</color>", panelText);
                    if (GUI.Button(new Rect(p.xMax - 130f, y, 110f, 30f), "COPY", btnSmall))
                    {
                        GUIUtility.systemCopyBuffer = shown;
                        Runner.Toast("Share code copied.", false);
                    }
                    y += 40f;
                }
                else if (shareSlot == slot && !string.IsNullOrEmpty(shareMsg))
                {
                    GUI.Label(new Rect(p.x + 20f, y, w - 40f, 32f), "<color=#ffd27f>" + shareMsg + "</color>", cloudSmall);
                    y += 40f;
                }
            }

            // The cloud's versions, newest first.
            GUI.Label(new Rect(p.x + 20f, y, w - 40f, 24f), "<b>Cloud copies</b> <color=#888888>(newest first, up to 6 kept)</color>", panelText);
            y += 28f;

            if (Cloud.VersionsState == "loading") GUI.Label(new Rect(p.x + 20f, y, w - 40f, 26f), "Loading...", panelText);
            else if (Cloud.VersionsState == "error") GUI.Label(new Rect(p.x + 20f, y, w - 40f, 26f), "<color=#ff9999>Couldn't load the cloud copies.</color>", panelText);
            else if (Cloud.Versions.Count == 0) GUI.Label(new Rect(p.x + 20f, y, w - 40f, 26f), "<color=#888888>No cloud copies of this slot yet.</color>", panelText);
            else
            {
                // Shows at most 6 rows, however many versions the cloud returns.
                for (int i = 0; i < Cloud.Versions.Count && i < 6; i++)
                {
                    Cloud.CloudSlot c = Cloud.Versions[i];
                    Rect row = new Rect(p.x + 20f, y, w - 40f, 40f);
                    Fill(row, new Color(1f, 1f, 1f, i % 2 == 0 ? 0.05f : 0.02f));

                    string label = i == 0 ? "<b><color=#8fe38f>NEWEST</color></b>  " : "";
                    if (mine != null && Cloud.Same(mine, c)) label += "<color=#8fe38f>(same as this PC)</color>  ";
                    GUI.Label(new Rect(row.x + 8f, row.y, row.width - 140f, row.height), label + Describe(c.Layer, c.Character, c.RunTime, Cloud.SavedTime(c)), cloudSmall);

                    // Ties a pending SURE? to this version's row, so arming one row doesn't arm
                    // the others.
                    string conf = "dl" + c.Version;
                    // With no local save the button downloads on the first click. With a local
                    // save, the first click arms REPLACE and the second one runs it.
                    string word = mine != null ? (cloudConfirm == conf ? "SURE?" : "REPLACE") : "DOWNLOAD";
                    GUI.enabled = !busy;
                    if (GUI.Button(new Rect(row.xMax - 124f, row.y + 5f, 116f, 30f), word, btnSmall))
                    {
                        if (mine != null && cloudConfirm != conf) { cloudConfirm = conf; }
                        else
                        {
                            cloudConfirm = null;
                            string version = i == 0 ? null : c.Version;   // the newest is the pointer, no version needed
                            // The callback refreshes whether or not the download succeeded:
                            // Refresh reloads the local index and the versions are fetched again.
                            Runner.Run(Cloud.Download(slot, version, delegate (bool ok) { Refresh(); Runner.Run(Cloud.FetchVersions(slot)); }));
                        }
                    }
                    GUI.enabled = true;
                    y += 44f;
                }
            }

            // Delete sits at the bottom rather than stretching through the middle.
            float btnY = p.yMax - 54f;
            if (mine != null)
                GUI.Label(new Rect(p.x + 20f, btnY - 40f, w - 40f, 36f),
                    "<color=#888888>REPLACE puts the cloud copy into this slot on this PC. Your current save in this slot is overwritten.</color>", cloudSmall);
            // Delete is only offered when the cloud holds at least one version.
            GUI.enabled = !busy && Cloud.Versions.Count > 0;
            if (GUI.Button(new Rect(p.x + 20f, btnY, 220f, 38f), cloudConfirm == "del" ? "SURE? DELETE ALL" : "DELETE FROM CLOUD", btnDanger))
            {
                // The first click arms the delete and the second runs it. Both refresh the same
                // way as a download.
                if (cloudConfirm != "del") cloudConfirm = "del";
                else
                {
                    cloudConfirm = null;
                    Runner.Run(Cloud.DeleteRemote(slot, delegate { Refresh(); Runner.Run(Cloud.FetchVersions(slot)); }));
                }
            }
            GUI.enabled = true;
            if (busy) GUI.Label(new Rect(p.x + 250f, btnY, 160f, 38f), "Working...", panelText);
            // Closing leaves cloudConfirm as it is, and OpenPanel clears it the next time a panel
            // opens.
            if (GUI.Button(new Rect(p.xMax - 160f, btnY, 140f, 38f), "CLOSE", btn))
                cloudPanel = -1;
        }

        // ---- Share code ------------------------------------------------------------

        static void DrawCodePanel(float vw, float vh)
        {
            Fill(new Rect(0f, 0f, vw, vh), new Color(0f, 0f, 0f, 0.55f));

            float w = Mathf.Min(620f, vw - 40f);
            float h = 330f;
            Rect p = new Rect((vw - w) * 0.5f, Mathf.Max(20f, (vh - h) * 0.5f), w, h);
            Fill(p, new Color(0.1f, 0.1f, 0.13f, 0.99f));
            Frame(p, new Color(0.96f, 0.55f, 0.16f), 2f);

            DrawIcon(new Rect(p.x + 18f, p.y + 14f, 60f, 40f), 60f);
            GUI.Label(new Rect(p.x + 90f, p.y + 14f, w - 110f, 40f), "LOAD A SHARED SAVE", cardBig);

            bool busy = Cloud.Busy;

            // The shared run goes into the first empty manual slot.
            int target = -1;
            // Scans manual slots 1 through Slots.Count for the first one missing from the index.
            // target stays -1 when all are taken.
            for (int n = 1; n <= Slots.Count; n++)
            {
                // A fresh copy for the lambda, so it captures this iteration's value rather than
                // the shared loop variable.
                int slot = n;
                if (!list.Any(delegate (SlotInfo x) { return x.Slot == slot; })) { target = n; break; }
            }

            float y = p.y + 66f;
            GUI.Label(new Rect(p.x + 20f, y, w - 40f, 48f),
                "Type the code a friend gave you (they get one with SHARE THIS SAVE in a slot's CLOUD panel). Their run goes into your first empty slot.", panelText);
            y += 58f;

            GUI.SetNextControlName("sharecode");
            // The ?? turns a null into an empty field, and 12 is the maximum length typed into the
            // field.
            codeText = GUI.TextField(new Rect(p.x + 20f, y, 260f, 38f), codeText ?? "", 12);

            // LOAD needs an idle cloud and an empty slot for the save to go into.
            GUI.enabled = !busy && target > 0;
            if (GUI.Button(new Rect(p.x + 296f, y, 160f, 38f), busy ? "LOADING..." : "LOAD", btnSmall))
            {
                codeMsg = "Getting the shared save...";
                Runner.Run(Cloud.FetchShare(codeText, target, delegate (bool ok, string msg)
                {
                    codeMsg = (ok ? "<color=#8fe38f>" : "<color=#ff9999>") + msg + "</color>";
                    // On success the field is cleared and the index reloaded, so the target card
                    // shows the new save.
                    if (ok) { codeText = ""; Refresh(); }
                }));
            }
            GUI.enabled = true;
            y += 50f;

            string where = target > 0
                ? "<color=#888888>It will go into " + Slots.Name(target) + ".</color>"
                : "<color=#ff9999>All your slots are full. Delete a save or add slots (SlotCount in the config) first.</color>";
            GUI.Label(new Rect(p.x + 20f, y, w - 40f, 28f), where, cloudSmall);
            y += 32f;
            if (!string.IsNullOrEmpty(codeMsg))
                GUI.Label(new Rect(p.x + 20f, y, w - 40f, 40f), codeMsg, panelText);

            if (GUI.Button(new Rect(p.xMax - 160f, p.yMax - 54f, 140f, 38f), "CLOSE", btn))
                codePanel = false;
        }

        /// <summary>
        /// Draws one card. A local save gets its art, details, badges and load or save actions. A
        /// slot that exists only in the cloud, outside save mode, gets its cloud details and a
        /// download button. An empty slot gets a hint, or SAVE HERE in save mode. Every layout ends
        /// with the cloud row.
        /// </summary>
        static void DrawCard(Rect r, int slot, SlotInfo s, SlotInfo newest)
        {
            bool hasSave = s != null;
            // Hover is read from the mouse position of the current event, with no control behind
            // it.
            bool hover = r.Contains(Event.current.mousePosition);

            // Current means the slot's hash matches the game's save file, not that its slot number
            // matches currentSlot.
            bool isCurrent = hasSave && currentHash != null && s.Hash == currentHash;

            // Card body
            Fill(r, hasSave ? (hover ? new Color(0.2f, 0.2f, 0.25f, 0.97f) : new Color(0.14f, 0.14f, 0.18f, 0.97f)) : new Color(0.1f, 0.1f, 0.12f, 0.9f));
            if (hasSave) DrawArt(r, s, hover);
            // A 3-pixel green frame marks the current save, an amber frame a hovered save, and a
            // faint frame everything else.
            Frame(r, isCurrent ? new Color(0.56f, 0.89f, 0.56f) : ((hover && hasSave) ? new Color(1f, 0.82f, 0.5f) : new Color(1f, 1f, 1f, 0.12f)), isCurrent ? 3f : 2f);

            bool isAuto = slot == Slots.AutoSlot;

            GUI.Label(new Rect(r.x + 14f, r.y + 8f, 150f, 28f), isAuto ? "AUTO-SAVE" : "SLOT " + slot, cardTitle);

            // Debug only: is this slot running the game's own unlocked difficulty
            if (hasSave && Plugin.ShowCheatFlag.Value) CheatFlag.DrawTag(new Rect(r.x + 14f, r.y + 38f, 112f, 16f), CheatFlag.OfSlot(s));

            if (hasSave)
            {
                // The biome's own painting, top right of the card
                Sprite biome = BiomeIcon(s.Layer);
                if (biome != null && biome.texture != null)
                {
                    Rect tr = biome.textureRect;
                    // Turns the sprite's pixel rect into texture coordinates, so a sprite packed
                    // into a larger texture draws only its own part. A rect starting at x 64 in a
                    // texture 256 wide begins at u = 0.25.
                    Rect uv = new Rect(tr.x / biome.texture.width, tr.y / biome.texture.height, tr.width / biome.texture.width, tr.height / biome.texture.height);
                    GUI.DrawTextureWithTexCoords(new Rect(r.xMax - 46f, r.y + 6f, 36f, 36f), biome.texture, uv);
                }
            }

            // The floppy's a fixed square, from its own art.
            Rect diskArea = new Rect(r.x + (r.width - 128f) * 0.5f, r.y + 46f, 128f, 128f);
            Floppy.Draw(diskArea, slot, !hasSave);

            // A slot that only lives in the cloud shows its cloud details and a download button.
            Cloud.CloudSlot remote = (hasSave || SaveMode) ? null : CloudFor(slot);
            if (remote != null)
            {
                GUI.Label(new Rect(r.x, r.y + 180f, r.width, 30f), "LAYER " + remote.Layer, cardBig);
                GUI.Label(new Rect(r.x + 8f, r.y + 208f, r.width - 16f, 22f), BiomeName(remote.Layer), cardText);
                Color prev = GUI.color; GUI.color = new Color(1f, 0.72f, 0.35f);
                GUI.Label(new Rect(r.x + 8f, r.y + 232f, r.width - 16f, 22f), CharName(remote.Character), cardText);
                GUI.color = prev;
                GUI.Label(new Rect(r.x + 8f, r.y + 254f, r.width - 16f, 20f), string.IsNullOrEmpty(remote.RunType) ? "<color=#888888>Run type unknown</color>" : "<b><color=#9fd4ff>" + remote.RunType + " run</color></b>", cardText);
                GUI.Label(new Rect(r.x + 8f, r.y + 276f, r.width - 16f, 20f), "Run time " + TimeSpan.FromSeconds(remote.RunTime).ToString().Split('.')[0], cardText);
                GUI.Label(new Rect(r.x + 8f, r.y + 296f, r.width - 16f, 20f), Cloud.SavedTime(remote).ToString("MMM d, HH:mm"), cardText);
                Badge(new Rect(r.x + 12f, r.y + 320f, r.width - 24f, 18f), "IN THE CLOUD", new Color(0.96f, 0.6f, 0.25f));
                // The click is registered even while the cloud is busy, but the download starts
                // only when it is idle.
                if (GUI.Button(new Rect(r.x + 12f, r.yMax - 42f, r.width - 24f, 32f), "DOWNLOAD", btn) && !Cloud.Busy)
                    Runner.Run(Cloud.Download(slot, null, delegate(bool ok) { Refresh(); }));
                DrawCloudRow(r, slot, null);
                return;
            }

            if (!hasSave)
            {
                GUI.Label(new Rect(r.x, r.y + 196f, r.width, 30f), "EMPTY", cardBig);

                if (isAuto)
                {
                    string msg = Plugin.AutoSave.Value
                        ? "Auto-save fills this slot during a run."
                        : "Auto-save is off. Turn it on in the pause menu.";
                    GUI.Label(new Rect(r.x + 10f, r.y + 228f, r.width - 20f, 60f), msg, cardText);
                }
                else if (SaveMode)
                {
                    if (GUI.Button(new Rect(r.x + 12f, r.yMax - 42f, r.width - 24f, 32f), "SAVE HERE", btn))
                        SaveInto(slot);
                }
                else
                {
                    GUI.Label(new Rect(r.x + 10f, r.y + 228f, r.width - 20f, 40f), "Save during a run to fill this slot.", cardText);
                }
                DrawCloudRow(r, slot, null);
                return;
            }

            GUI.Label(new Rect(r.x, r.y + 180f, r.width, 30f), "LAYER " + s.Layer, cardBig);
            GUI.Label(new Rect(r.x + 8f, r.y + 208f, r.width - 16f, 22f), BiomeName(s.Layer), cardText);
            Color was = GUI.color; GUI.color = new Color(1f, 0.72f, 0.35f);
            GUI.Label(new Rect(r.x + 8f, r.y + 232f, r.width - 16f, 22f), CharName(s.Character), cardText);
            GUI.color = was;
            GUI.Label(new Rect(r.x + 8f, r.y + 254f, r.width - 16f, 20f), string.IsNullOrEmpty(s.RunType) ? "<color=#888888>Run type unknown</color>" : "<b><color=#9fd4ff>" + s.RunType + " run</color></b>", cardText);
            GUI.Label(new Rect(r.x + 8f, r.y + 276f, r.width - 16f, 20f), "Run time " + TimeSpan.FromSeconds(s.RunTime).ToString().Split('.')[0], cardText);
            GUI.Label(new Rect(r.x + 8f, r.y + 296f, r.width - 16f, 20f), s.SavedAt.ToString("MMM d, HH:mm"), cardText);

            // Badges sit side by side across the card.
            float bx = r.x + 12f;
            // Two badges share the card width minus 12-pixel margins and an 8-pixel gap: (220 - 24
            // - 8) / 2 = 94 each.
            float bw = (r.width - 24f - 8f) / 2f;

            // Which kind of save this is, so the difference is clear.
            Badge(new Rect(bx, r.y + 320f, bw, 18f), s.Auto ? "AUTO-SAVE" : "MANUAL", s.Auto ? new Color(0.55f, 0.72f, 0.95f) : new Color(0.85f, 0.85f, 0.85f));

            // Save mode marks the slot the game is saving into. Load mode marks the save whose
            // content matches the game's save file.
            if (SaveMode && slot == currentSlot)
                Badge(new Rect(bx + bw + 8f, r.y + 320f, bw, 18f), "CURRENT", new Color(1f, 0.82f, 0.5f));
            else if (!SaveMode && isCurrent)
                Badge(new Rect(bx + bw + 8f, r.y + 320f, bw, 18f), "CONTINUE", new Color(0.56f, 0.89f, 0.56f));

            // Actions
            Rect primary = new Rect(r.x + 12f, r.yMax - 42f, r.width - 24f - 90f, 32f);
            Rect dele = new Rect(primary.xMax + 6f, primary.y, 84f, 32f);

            // The auto-save slot can't be picked in save mode, but its DELETE button is still
            // drawn.
            if (SaveMode && isAuto)
            {
                GUI.Label(primary, "<color=#888888>Auto-save only</color>", cardText);
            }
            else if (SaveMode)
            {
                string txt = slot == currentSlot ? "SAVE" : (confirmOverwrite == slot ? "SURE?" : "OVERWRITE");
                if (GUI.Button(primary, txt, btn))
                {
                    // The current slot saves on the first click, and any other slot on the second.
                    if (slot == currentSlot || confirmOverwrite == slot) SaveInto(slot);
                    else { confirmOverwrite = slot; confirmDelete = -1; }
                }
            }
            else
            {
                if (GUI.Button(primary, "LOAD", btn)) Load(s);
            }

            // The first click arms the delete for this slot and the second deletes it and reloads
            // the index.
            if (GUI.Button(dele, confirmDelete == s.Slot ? "SURE?" : "DELETE", btnDanger))
            {
                if (confirmDelete == s.Slot)
                {
                    Slots.Delete(s.Slot);
                    confirmDelete = -1;
                    Refresh();
                }
                else confirmDelete = s.Slot;
            }

            DrawCloudRow(r, slot, s);
        }

        /// <summary>
        /// Fills the card with the layer art, cropped from the center to the card's aspect ratio. A
        /// 1920×1080 image on a 220×424 card (ratio 0.519 against 1.778) keeps a band 0.292 wide
        /// starting at u = 0.354. The image is drawn semi-transparent, brighter on hover. Two dark
        /// bands then sit behind the title and behind the text from y + 170 down.
        /// </summary>
        static void DrawArt(Rect r, SlotInfo s, bool hover)
        {
            Texture2D art = LayerArt.Get(s.Art);
            if (art == null) return;

            float ar = r.width / r.height;
            float ia = (float)art.width / art.height;
            Rect uv;
            if (ia > ar) { float w = ar / ia; uv = new Rect((1f - w) * 0.5f, 0f, w, 1f); }
            else { float hh = ia / ar; uv = new Rect(0f, (1f - hh) * 0.5f, 1f, hh); }

            Color old = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, hover ? 0.75f : 0.6f);
            GUI.DrawTextureWithTexCoords(r, art, uv);
            GUI.color = old;

            Fill(new Rect(r.x, r.y, r.width, 44f), new Color(0.05f, 0.05f, 0.07f, 0.5f));
            Fill(new Rect(r.x, r.y + 170f, r.width, r.height - 170f), new Color(0.05f, 0.05f, 0.07f, 0.62f));
        }

        /// <summary>
        /// Saves asynchronously into the slot. On success the screen closes, and after a Save &amp;
        /// Quit the game returns to the main menu. On failure the index is reloaded and the screen
        /// stays open.
        /// </summary>
        static void SaveInto(int slot)
        {
            confirmOverwrite = -1;
            // Copied because Close, which runs first in the callback, clears quitAfter.
            bool quit = quitAfter;
            Runner.SaveAsync(false, slot, delegate (bool ok)
            {
                if (ok)
                {
                    Close();
                    if (quit && PlayerCamera.main != null) PlayerCamera.main.ToMainMenu();
                }
                else Refresh();
            });
        }

        static void Load(SlotInfo s)
        {
            // When Slots.Use fails, the player gets an error toast and the screen shows a freshly
            // read index.
            if (!Slots.Use(s)) { Runner.Toast("That save slot couldn't be read.", true); Refresh(); return; }

            // Null when no PreRunScript object is loaded, in which case the screen can't start the
            // run itself.
            PreRunScript pr = Object.FindObjectOfType<PreRunScript>();
            if (pr == null)
            {
                // The main menu isn't there to load from. The game's own Continue now points at
                // this slot, so close the screen and leave it to that.
                Runner.Toast((s.Slot == Slots.AutoSlot ? "The auto-save" : "Slot " + s.Slot) + " is ready, press Continue.", false);
                Close();
                return;
            }

            StartLoad(pr, s);
        }

        /// <summary>Load a slot that's already set as current.</summary>
        internal static void StartLoad(PreRunScript pr, SlotInfo s)
        {
            Plugin.Log.LogInfo("Loading save slot " + s.Slot + ".");
            // Writes the slot's character into PreRunScript's private savedCharacter field through
            // reflection, before LoadRun reads it.
            Traverse.Create(pr).Field("savedCharacter").SetValue(s.Character);
            Open = false;
            // Loading becomes true only when the "didbasiccourse" pref is nonzero.
            Loading = PlayerPrefs.GetInt("didbasiccourse") != 0;
            pr.LoadRun();
        }
    }
}
