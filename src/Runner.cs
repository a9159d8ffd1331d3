/*
 * Keeps one hidden MonoBehaviour alive across scene loads to drive the mod. Update runs the
 * per-frame checks: multiplayer detection, the save hotkey, the auto-save timer, cloud status
 * polling and input blocking. OnGUI draws every popup, the slot screen hooks, the fallback pause
 * buttons and a floating status pill with IMGUI. Saves go through SaveAsync, which prechecks a
 * slot and then runs SaveRoutine as a coroutine guarded by the static Saving flag, showing a
 * spinner pill and queueing a cloud upload on success. Popups are picked by a chain of visibility
 * predicates so at most one modal shows, and while one is up BlockGameUI covers the screen and
 * mutes the scene's other input. Most state is static, so the static entry points work through the
 * single instance Ensure creates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SaveAnywhere
{
    /// <summary>
    /// The one MonoBehaviour Save Anywhere needs: coroutines, per-frame checks
    /// and everything it draws on screen. It lives across scene loads.
    /// </summary>
    internal class Runner : MonoBehaviour
    {
        /// <summary>
        /// Set once by Ensure; every static entry point that needs a coroutine goes through it and
        /// does nothing while it is null.
        /// </summary>
        private static Runner instance;

        /// <summary>
        /// Both report buttons are drawn only when this is non-empty.
        /// </summary>
        private const string BugsUrl = "https://mods.example/save-anywhere?tab=bugs";

        /// <summary>
        /// Set by the Cloud saves button so the opt-in prompt shows again even after CloudAsked is
        /// already true.
        /// </summary>
        private bool cloudPromptOpen;
        /// <summary>
        /// Latches on the first detection, so the multiplayer popup opens once and the periodic
        /// probing in Update stops.
        /// </summary>
        private bool mpHandled;
        private bool mpPopupOpen;
        /// <summary>
        /// Unscaled time of the next MultiplayerGuard.Check probe; Update spaces probes three
        /// seconds apart.
        /// </summary>
        private float nextNetCheck;

        /// <summary>
        /// Consumed by AutoTick at the next end of generation: when set, that transition clears it
        /// instead of scheduling the new-layer save.
        /// </summary>
        internal static bool JustRestored;
        /// <summary>
        /// Seconds of unpaused, non-generating play with auto-save on since the last ResetAuto,
        /// compared against the configured interval.
        /// </summary>
        private static float autoTimer;
        /// <summary>
        /// Unscaled time before which AutoTick won't start another save, spacing attempts two
        /// seconds apart.
        /// </summary>
        private static float nextAutoTry;
        /// <summary>
        /// Countdown in seconds to the new-layer save; a negative value means none is pending.
        /// </summary>
        private static float layerSaveIn = -1f;
        private static bool layerSaveDue;
        /// <summary>
        /// Generation state from the previous tick, used to spot the frame where generation ends.
        /// </summary>
        private static bool wasGenerating;

        internal static void Ensure()
        {
            // Repeat calls return at once. HideAndDontSave plus DontDestroyOnLoad keeps the object
            // out of the hierarchy and alive across scene changes.
            if (instance != null) return;
            var go = new GameObject("SaveAnywhereRunner");
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            instance = go.AddComponent<Runner>();
        }

        internal static void Run(IEnumerator routine)
        {
            // Without an instance the routine is dropped, not queued.
            if (instance != null) instance.StartCoroutine(routine);
        }

        /// <summary>
        /// Shows a follow-up toast once the current pill has gone (two at once
        /// would trample each other), waiting at most five seconds.
        /// </summary>
        internal static void CloudToast(string text, bool bad)
        {
            if (instance != null) instance.StartCoroutine(instance.CloudToastRoutine(text, bad));
        }

        private IEnumerator CloudToastRoutine(string text, bool bad)
        {
            // Hard deadline: after five seconds the toast replaces whatever pill is up, even if
            // that pill hasn't expired.
            float until = Time.realtimeSinceStartup + 5f;
            while (pillText != null && Time.realtimeSinceStartup < pillUntil && Time.realtimeSinceStartup < until)
                yield return null;
            // Bad toasts stay 4 seconds, others 2.5.
            ShowPill(text, bad ? PillKind.Bad : PillKind.Info, bad ? 4f : 2.5f, true);
        }

        internal static void Toast(string text, bool bad)
        {
            // Replaces the current pill at once; unlike CloudToast it doesn't wait for it to
            // expire.
            ShowPill(text, bad ? PillKind.Bad : PillKind.Info, 3.5f, true);
        }

        /// <summary>A small floating pill for short messages, drawn with IMGUI.</summary>
        private enum PillKind { Info, Bad, Saving, Saved }

        /// <summary>
        /// Null means no pill; a non-null text whose pillUntil has passed is also treated as
        /// hidden.
        /// </summary>
        private static string pillText;
        private static PillKind pillKind;
        /// <summary>
        /// pillStart drives the fade-in and drop, pillUntil the fade-out and expiry, both in
        /// realtimeSinceStartup seconds so a zero time scale doesn't stall them.
        /// </summary>
        private static float pillStart, pillUntil;

        private static void ShowPill(string text, PillKind kind, float duration, bool fadeIn)
        {
            float now = Time.realtimeSinceStartup;
            // With fadeIn false, the old pillStart is kept only while a pill is still visible, so
            // swapping Saving for Saved continues in place; with nothing visible the pill animates
            // in anyway.
            bool wasShowing = pillText != null && now < pillUntil;
            pillText = text;
            pillKind = kind;
            pillUntil = now + duration;
            if (fadeIn || !wasShowing) pillStart = now;
        }

        internal static void ResetAuto()
        {
            // Restarts the interval and cancels any pending or due new-layer save; ClickAuto calls
            // this when toggling.
            autoTimer = 0f;
            layerSaveIn = -1f;
            layerSaveDue = false;
        }

        /// <summary>
        /// Counts play time towards the next auto-save, and arranges one a few
        /// seconds after a new layer has finished generating (not after a load).
        /// </summary>
        private void AutoTick()
        {
            // Outside a run the edge detector is cleared, so entering a run can't look like
            // generation just ending.
            if (!InRun())
            {
                wasGenerating = false;
                return;
            }
            // Loader.Restoring counts as generating too, so a restore and the generation around it
            // end as one span.
            bool generating = WorldGeneration.world.generatingWorld || Loader.Restoring;
            // Runs only on the falling edge: either consume JustRestored or start a ten-second
            // countdown to a layer save.
            if (wasGenerating && !generating)
            {
                if (JustRestored) JustRestored = false;
                else layerSaveIn = 10f;
            }
            wasGenerating = generating;
            // Nothing below runs while generating, paused or with auto-save off, so neither the
            // interval timer nor the layer countdown advances then.
            if (generating || PauseHandler.paused || !Plugin.AutoSave.Value) return;

            float dt = Time.deltaTime;
            autoTimer += dt;
            // The interval is floored at one minute: a setting of 0.5 gives 1 × 60 = 60 seconds, a
            // setting of 5 gives 300.
            bool due = autoTimer >= Mathf.Max(1f, Plugin.AutoSaveMinutes.Value) * 60f;
            // Counts down in play time; on crossing zero it turns into a due flag only if
            // AutoSaveOnNewLayer is on, otherwise the layer save is dropped.
            if (layerSaveIn >= 0f)
            {
                layerSaveIn -= dt;
                if (layerSaveIn <= 0f)
                {
                    layerSaveIn = -1f;
                    layerSaveDue = Plugin.AutoSaveOnNewLayer.Value;
                }
            }
            // Nothing here clears autoTimer or layerSaveDue; they stay set until ResetAuto, so
            // each tick after becoming due attempts a save at most once per two unscaled seconds,
            // and SaveAsync ignores calls while one is running.
            if (layerSaveDue) due = true;
            if (!due || Time.unscaledTime < nextAutoTry) return;
            nextAutoTry = Time.unscaledTime + 2f;
            SaveAsync(true, 0, null);
        }

        /// <summary>
        /// Runs a button action, logging the error and showing a short message
        /// if it throws.
        /// </summary>
        internal static void Guard(string what, Action a)
        {
            Plugin.Log.LogInfo(what + " clicked.");
            // Any exception from the action is logged with the game version and shown as a red
            // toast; nothing is rethrown, so the IMGUI pass that called it carries on.
            try { a(); }
            catch (Exception ex)
            {
                Plugin.Log.LogError(what + " failed (game version " + Application.version + "): " + ex);
                Toast("Save Anywhere error, please send BepInEx\\LogOutput.log.", true);
            }
        }

        /// <summary>
        /// Saves run in a coroutine, spread over a few frames. Only one save
        /// runs at a time.
        /// </summary>
        internal static bool Saving;

        internal static void SaveAsync(bool auto, int slot, Action<bool> done)
        {
            // Dropped while a save is running or before Ensure has made the instance; done is not
            // called in that case.
            if (Saving || instance == null) return;
            int target;
            // Precheck returns the slot to write; zero or below means no save, which reaches done
            // as false.
            try { target = Saver.Precheck(auto, slot); }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Save check failed (game version " + Application.version + "): " + ex);
                // A failed auto-save check only goes to the log; manual ones also show a toast.
                if (!auto) Toast("Save Anywhere error, please send BepInEx\\LogOutput.log.", true);
                Saving = false;
                return;
            }
            if (target <= 0) { if (done != null) done(false); return; }
            // StartCoroutine runs SaveRoutine synchronously up to its first yield, so Saving is
            // already true when this returns and a second call in the same frame is refused.
            instance.StartCoroutine(instance.SaveRoutine(auto, target, done));
        }

        private IEnumerator SaveRoutine(bool auto, int target, Action<bool> done)
        {
            Saving = true;
            float started = Time.realtimeSinceStartup;
            // A 60-second pill works as an open-ended spinner until it is replaced below.
            ShowPill(auto ? "Auto-saving..." : "Saving...", PillKind.Saving, 60f, true);
            // One frame plus end-of-frame lets the Saving pill be drawn at least once before the
            // checks and the write run on the main thread.
            yield return null;
            yield return new WaitForEndOfFrame();

            bool ok = false;
            string why;
            // Safety.Check returns null when saving is allowed, otherwise a reason phrase that
            // goes into the toast; being outside a run gets its own reason.
            try { why = InRun() ? Safety.Check() : "you're not in a run"; }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Save check failed (game version " + Application.version + "): " + ex);
                why = "an error happened, please send BepInEx\\LogOutput.log";
            }
            if (why != null)
            {
                // A refused auto save just clears the spinner, with no message.
                if (auto) pillText = null;
                else Toast("Can't save: " + why + ".", true);
            }
            else ok = Saver.Write(auto, target);

            if (ok)
            {
                // Keep the spinner up a moment so the pill can be read.
                while (Time.realtimeSinceStartup < started + 0.9f)
                    yield return null;
                // The auto slot reads just Auto-saved; any other slot appends its number, so a
                // manual save to slot 3 reads Saved to slot 3. The duration keeps the pill near
                // three seconds from the start: a save begun 1.2 s ago leaves 1.8 s, never under
                // one second. fadeIn false continues the spinner's animation.
                ShowPill(target == Slots.AutoSlot ? "Auto-saved" : (auto ? "Auto-saved" : "Saved") + " to slot " + target,
                    PillKind.Saved, Mathf.Max(1f, started + 3f - Time.realtimeSinceStartup), false);
                // Only successful writes are queued for upload.
                Cloud.QueueUpload(target);
            }

            // Cleared before done runs, so a callback may start another save; a throwing callback
            // is logged and leaves Saving false.
            Saving = false;
            if (done != null)
            {
                try { done(ok); }
                catch (Exception ex) { Plugin.Log.LogError("After-save step failed: " + ex); }
            }
        }

        // A white disc with a one-pixel soft edge, 128px so it stays smooth
        // when stretched into the caps of a pill.
        private static Texture2D dotTex;
        private static Texture2D Dot
        {
            get
            {
                // Built lazily on first use and reused from then on.
                if (dotTex != null) return dotTex;
                const int s = 128;
                dotTex = new Texture2D(s, s, TextureFormat.RGBA32, false);
                dotTex.hideFlags = HideFlags.HideAndDontSave;
                dotTex.wrapMode = TextureWrapMode.Clamp;
                dotTex.filterMode = FilterMode.Bilinear;
                var px = new Color[s * s];
                // Radius 63 around centre 63.5, alpha = r - dist + 0.5: a pixel 62.5 from the
                // centre is fully opaque, one at 63 is half, one at 63.5 or more is clear, a
                // one-pixel ramp.
                const float r = (s - 2) * 0.5f, c = (s - 1) * 0.5f;
                for (int y = 0; y < s; y++)
                    for (int x = 0; x < s; x++)
                    {
                        float dist = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                        px[y * s + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(r - dist + 0.5f));
                    }
                dotTex.SetPixels(px);
                dotTex.Apply();
                return dotTex;
            }
        }

        private GUIStyle pillStyle;

        /// <summary>A rounded pill: two half-disc caps plus a straight middle.
        /// Drawn white and tinted with GUI.color so fades work.</summary>
        private static void FillPill(Rect r, Color c)
        {
            // Each cap is half the height wide and uses the left or right half of the disc
            // texture; the middle fills the width minus one full height, so a 46-high, 281-wide
            // pill gets 23-wide caps and a 235-wide middle.
            float h = r.height, rad = h * 0.5f;
            // GUI.color is left set to c; callers restore it themselves.
            GUI.color = c;
            GUI.DrawTextureWithTexCoords(new Rect(r.x, r.y, rad, h), Dot, new Rect(0f, 0f, 0.5f, 1f));
            GUI.DrawTextureWithTexCoords(new Rect(r.xMax - rad, r.y, rad, h), Dot, new Rect(0.5f, 0f, 0.5f, 1f));
            GUI.DrawTexture(new Rect(r.x + rad, r.y, r.width - h, h), Texture2D.whiteTexture);
        }

        /// <summary>Dots around a ring, the head fading down to a faint tail.</summary>
        private static void DrawSpinner(Rect r, Color c, float alpha)
        {
            const int n = 8;
            // The head advances twelve dots per second, going once round the eight dots in two
            // thirds of a second.
            int head = (int)(Time.realtimeSinceStartup * 12f) % n;
            Vector2 center = r.center;
            // A 26-pixel box gives an orbit of about 9.6 and head dots about 7 pixels across.
            float orbit = r.width * 0.37f, size0 = r.width * 0.27f;
            for (int i = 0; i < n; i++)
            {
                // Age counts how many steps ago the head was at dot i: the head has age 0 with
                // full alpha and size, the dot just after it age 7, giving 0.15 alpha and half
                // size.
                int age = (head - i + n) % n;
                float t = age / (float)(n - 1);
                // Dot 0 sits at -90 degrees, the top of the ring since GUI y grows downward, and
                // the rest follow clockwise in 45-degree steps.
                float a = -Mathf.PI / 2f + i * Mathf.PI * 2f / n;
                Vector2 d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                float size = Mathf.Lerp(size0, size0 * 0.5f, t);
                Vector2 p = center + d * orbit;
                GUI.color = new Color(c.r, c.g, c.b, Mathf.Lerp(1f, 0.15f, t) * alpha);
                GUI.DrawTexture(new Rect(p.x - size * 0.5f, p.y - size * 0.5f, size, size), Dot);
            }
        }

        private void DrawPill(float vw, bool high)
        {
            float now = Time.realtimeSinceStartup;
            // Once expired nothing is drawn; pillText itself is left set.
            if (pillText == null || now >= pillUntil) return;
            // The style copies GUI.skin, which Unity only allows inside OnGUI, so it is built here
            // on first draw.
            if (pillStyle == null)
            {
                pillStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 18, fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleLeft, wordWrap = false, richText = false
                };
                pillStyle.padding = new RectOffset(0, 0, 0, 0);
            }
            float age = now - pillStart;
            // Fades in over 0.15 s and out over the last 0.35 s: 0.075 s after start alpha is 0.5,
            // and 0.1 s before expiry it is about 0.29.
            float alpha = Mathf.Clamp01(age / 0.15f) * Mathf.Clamp01((pillUntil - now) / 0.35f);

            bool bad = pillKind == PillKind.Bad;
            // Saving and Saved both reserve room for the spinner, so the text doesn't shift when
            // one replaces the other.
            bool busy = pillKind == PillKind.Saving || pillKind == PillKind.Saved;
            Color fill = bad ? new Color(0.84f, 0.26f, 0.21f) : new Color(1f, 0.58f, 0.13f);
            Color ink = bad ? Color.white : new Color(0.16f, 0.08f, 0.01f);

            Vector2 tw = pillStyle.CalcSize(new GUIContent(pillText));
            float h = 46f, pad = 22f, spin = 26f, gap = 11f;
            // Padding on both sides plus the text, plus spinner and gap when busy: 200-pixel text
            // gives 244, or 281 when busy, capped at the view width minus 32.
            float w = Mathf.Min(vw - 32f, pad * 2f + tw.x + (busy ? spin + gap : 0f));
            // Lower down normally, at the very top while the pause ring is up;
            // it drops into place a little as it fades in.
            float top = high ? 6f : 74f;
            // Starts 8 pixels higher and settles into place over 0.2 s.
            float y = top - (1f - Mathf.Clamp01(age / 0.2f)) * 8f;
            Rect r = new Rect((vw - w) * 0.5f, y, w, h);
            // Saved and put back at the end because FillPill and DrawSpinner leave GUI.color
            // tinted.
            Color keep = GUI.color;

            // A soft shadow just below it, the fill, and a faint highlight
            // along the top half.
            FillPill(new Rect(r.x, r.y + 3f, r.width, r.height), new Color(0f, 0f, 0f, 0.35f * alpha));
            FillPill(r, new Color(fill.r, fill.g, fill.b, 0.97f * alpha));
            FillPill(new Rect(r.x + 3f, r.y + 2f, r.width - 6f, h * 0.45f), new Color(1f, 1f, 1f, 0.13f * alpha));

            float x = r.x + pad;
            if (busy)
            {
                Rect sr = new Rect(x, r.center.y - spin * 0.5f, spin, spin);
                DrawSpinner(sr, ink, alpha);
                x += spin + gap;
            }
            // Only alpha is applied through GUI.color; the text colour comes from the style.
            GUI.color = new Color(1f, 1f, 1f, alpha);
            pillStyle.normal.textColor = ink;
            GUI.Label(new Rect(x, r.y, r.xMax - pad - x + 2, h), pillText, pillStyle);
            GUI.color = keep;
        }

        private static bool InRun()
        {
            // A run means a player camera with a body and an existing world; OnGUI checks this
            // before reading WorldGeneration.world.generatingWorld.
            return PlayerCamera.main != null && PlayerCamera.main.body != null && WorldGeneration.world != null;
        }

        private static bool OnMainMenu()
        {
            // The scene named PreGen is treated as the main menu.
            return SceneManager.GetActiveScene().name == "PreGen";
        }

        private bool CloudVisible()
        {
            // The opt-in prompt shows on the menu until CloudAsked is set, or when reopened by the
            // cloud button, and never with multiplayer detected or while the cuPopup object
            // exists.
            return !MultiplayerGuard.Detected && onMenu && !cuPopup && (!Plugin.CloudAsked.Value || cloudPromptOpen);
        }

        private bool MpVisible()
        {
            return MultiplayerGuard.Detected && mpPopupOpen && !cuPopup;
        }

        /// <summary>
        /// The menu slot screen and its buttons appear only when no other modal of this class is up
        /// and SlotScreen isn't loading.
        /// </summary>
        private bool SlotsAvailable()
        {
            return !MultiplayerGuard.Detected && onMenu && !cuPopup && !CloudVisible() && !SettingsVisible()
                && !InactiveVisible() && !SlotScreen.Loading;
        }

        private void Update()
        {
            // A failure here is logged as a warning so the rest of Update still runs.
            try { LayerArt.Tick(); }
            catch (Exception ex) { Plugin.Log.LogWarning("Layer art capture failed: " + ex.Message); }

            // Looked up by name every frame; while it exists all of this class's popups stay
            // hidden and MuteSceneInput leaves its raycaster alone.
            cuPopup = GameObject.Find("CUCheatsClickBlocker") != null;
            bool menu = OnMainMenu();
            // Entering the menu closes any slot screen left open from the run.
            if (menu && !onMenu) SlotScreen.Close();
            onMenu = menu;
            Api.Tick(onMenu);

            if (!mpHandled)
            {
                bool mp = MultiplayerGuard.Detected;
                // Detected is read first, so a detection already recorded skips the probe;
                // otherwise a probe runs at most every three seconds.
                if (!mp && Time.unscaledTime >= nextNetCheck)
                {
                    nextNetCheck = Time.unscaledTime + 3f;
                    mp = MultiplayerGuard.Check();
                }
                if (mp)
                {
                    mpHandled = true;
                    mpPopupOpen = true;
                }
            }
            // With multiplayer detected the rest of Update is skipped: no hotkey, auto save, cloud
            // check or slot screen handling, only the pause ring refresh and blocking for the
            // popup.
            if (MultiplayerGuard.Detected)
            {
                PauseRing.Refresh();
                BlockGameUI(MpVisible());
                return;
            }

            // A save-mode slot screen can't outlive the pause menu or the run.
            if (SlotScreen.Open && SlotScreen.SaveMode && (!InRun() || !PauseHandler.paused))
                SlotScreen.Close();

            // The hotkey saves straight to the picked manual slot; with none picked it tells the
            // player to choose one through the pause menu.
            if (InRun() && !SlotScreen.Open && Plugin.SaveKey.Value.IsDown())
            {
                Plugin.Log.LogInfo("Save key pressed.");
                if (Slots.PickManualSlot() > 0) SaveAsync(false, 0, null);
                else Toast("Pick a slot first: pause and click Save.", true);
            }

            AutoTick();
            if (onMenu && Plugin.CloudEnabled.Value && Cloud.NeedsCheck())
                StartCoroutine(Cloud.CheckStatus());
            PauseRing.Refresh();
            // Settings can only be open on the menu, so leaving it closes them.
            if (settingsOpen && !onMenu) settingsOpen = false;
            // Recomputed each frame from the same predicates OnGUI uses, so blocking follows the
            // screens. && binds tighter than ||, so the slot screen counts only in save mode or
            // when the menu version is available.
            BlockGameUI(CloudVisible() || SettingsVisible() || InactiveVisible()
                || SlotScreen.Open && (SlotScreen.SaveMode || SlotsAvailable()));
        }

        internal static string AutoLabel()
        {
            if (!Plugin.AutoSave.Value) return "Auto-save: OFF";
            // Format 0.# shows 2.5 as 2.5 and 3 as 3, after the same one-minute floor AutoTick
            // uses.
            return "Auto-save: ON (" + Mathf.Max(1f, Plugin.AutoSaveMinutes.Value).ToString("0.#") + " min)";
        }

        // The actions behind the pause menu's save buttons.
        internal static void ClickSave()
        {
            Guard("Save button", () =>
            {
                // Checked before opening the slot screen, so a refusal shows at once rather than
                // after choosing a slot.
                string why = Safety.Check();
                if (why != null) { Toast("Can't save: " + why + ".", true); return; }
                SlotScreen.OpenForSave(false);
            });
        }

        internal static void ClickSaveQuit()
        {
            Guard("Save & Quit button", () =>
            {
                string why = Safety.Check();
                if (why != null) { Toast("Can't save: " + why + ".", true); return; }
                // With a manual slot already picked it saves directly and goes to the main menu
                // only if the save succeeded; otherwise the slot screen opens in save-and-quit
                // mode.
                if (Slots.PickManualSlot() > 0)
                    SaveAsync(false, 0, ok =>
                    {
                        if (ok && PlayerCamera.main != null) PlayerCamera.main.ToMainMenu();
                    });
                else SlotScreen.OpenForSave(true);
            });
        }

        internal static void ClickAuto()
        {
            Guard("Auto-save button", () =>
            {
                Plugin.AutoSave.Value = !Plugin.AutoSave.Value;
                // Restarts the interval so time counted before the toggle isn't carried over.
                ResetAuto();
                Toast(Plugin.AutoSave.Value ? "Auto-save turned on." : "Auto-save turned off.", false);
            });
        }

        /// <summary>
        /// Starts far in the past so UiBlocking is false before any blocking frame.
        /// </summary>
        private static int blockFrame = -100;
        private GameObject clickBlocker;

        /// <summary>
        /// True on the blocking frame and the two after it, so code running earlier or later in a
        /// frame still sees it: blocking on frame 500 reads true through frame 502.
        /// </summary>
        internal static bool UiBlocking { get { return Time.frameCount - blockFrame <= 2; } }

        private void BlockGameUI(bool block)
        {
            // Stamped every frame blocking is wanted; -100 ends UiBlocking at once when it isn't.
            blockFrame = block ? Time.frameCount : -100;
            // The first blocking frame builds an overlay canvas at sorting order 32766 with a
            // transparent full-screen image that catches every raycast, then mutes the rest of the
            // scene's input.
            if (block && clickBlocker == null)
            {
                clickBlocker = new GameObject("SaveAnywhereClickBlocker");
                DontDestroyOnLoad(clickBlocker);
                var canvas = clickBlocker.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = 32766;
                clickBlocker.AddComponent<GraphicRaycaster>();
                var blocker = new GameObject("Blocker");
                blocker.transform.SetParent(clickBlocker.transform, false);
                Image img = blocker.AddComponent<Image>();
                img.color = new Color(0, 0, 0, 0f);
                img.raycastTarget = true;
                RectTransform rt = img.rectTransform;
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;
                MuteSceneInput();
            }
            else if (!block && clickBlocker != null)
            {
                // Removing the overlay and restoring input happen together, only on the frame
                // blocking ends.
                Destroy(clickBlocker);
                clickBlocker = null;
                RestoreSceneInput();
            }
            else if (block && Time.frameCount % 30 == 0)
            {
                // Every 30 frames while blocking, muting runs again to catch raycasters and
                // cameras that appeared after the first pass; raycasters already disabled and
                // cameras already stored are skipped, so nothing is recorded twice.
                MuteSceneInput();
            }
        }

        // While one of our screens is up, every other raycaster and every
        // camera's event mask is switched off so clicks can't reach the game
        // behind it, and put back afterwards.
        private readonly List<BaseRaycaster> mutedRaycasters = new List<BaseRaycaster>();

        /// <summary>
        /// Each camera's event mask from before muting, so a later pass never overwrites it with
        /// the zero already set.
        /// </summary>
        private readonly Dictionary<Camera, int> mutedCameras = new Dictionary<Camera, int>();

        private void MuteSceneInput()
        {
            foreach (var ray in FindObjectsOfType<BaseRaycaster>())
            {
                // Disabled raycasters are left out, so restoring only re-enables what this code
                // turned off.
                if (ray == null || !ray.enabled) continue;
                // The overlay's own raycaster stays on, and so does the cuPopup object's.
                if (clickBlocker != null && ray.gameObject == clickBlocker) continue;
                if (ray.gameObject.name == "CUCheatsClickBlocker") continue;
                ray.enabled = false;
                mutedRaycasters.Add(ray);
            }
            foreach (var cam in Camera.allCameras)
            {
                if (cam == null || mutedCameras.ContainsKey(cam)) continue;
                mutedCameras[cam] = cam.eventMask;
                // An event mask of 0 stops that camera sending mouse events to any layer.
                cam.eventMask = 0;
            }
        }

        private void RestoreSceneInput()
        {
            // Destroyed objects compare equal to null in Unity and are skipped.
            foreach (var ray in mutedRaycasters) if (ray != null) ray.enabled = true;
            mutedRaycasters.Clear();
            foreach (var kv in mutedCameras) if (kv.Key != null) kv.Key.eventMask = kv.Value;
            mutedCameras.Clear();
        }

        // Everything the mod shows is drawn here with IMGUI.

        private GUIStyle titleStyle, bodyStyle, toastStyle, toastBadStyle, btnStyle;

        /// <summary>
        /// Refreshed by Update each frame and read by the visibility predicates during OnGUI.
        /// </summary>
        private bool cuPopup, onMenu;

        /// <summary>
        /// Keeps the size GUILayout returned between frames, while the position is set afresh on
        /// every draw.
        /// </summary>
        private Rect cloudRect;

        private void Styles()
        {
            // Built once, on the first OnGUI, because the styles copy GUI.skin.
            if (titleStyle != null) return;
            titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = true };
            titleStyle.normal.textColor = new Color(1f, 0.75f, 0.2f);
            bodyStyle = new GUIStyle(GUI.skin.label) { fontSize = 16, alignment = TextAnchor.UpperCenter, wordWrap = true, richText = true };
            bodyStyle.normal.textColor = Color.white;
            btnStyle = new GUIStyle(GUI.skin.button) { fontSize = 16, fontStyle = FontStyle.Bold };
            toastStyle = new GUIStyle(GUI.skin.box) { fontSize = 18, alignment = TextAnchor.MiddleCenter, wordWrap = true };
            toastStyle.normal.textColor = new Color(0.6f, 1f, 0.6f);
            toastBadStyle = new GUIStyle(toastStyle);
            toastBadStyle.normal.textColor = new Color(1f, 0.55f, 0.5f);
        }

        private void OnGUI()
        {
            Styles();
            // Lay out for a screen 1080 pixels high, never below 75% size.
            float scale = Mathf.Max(0.75f, Screen.height / 1080f);
            Matrix4x4 old = GUI.matrix;
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1f));
            float vw = Screen.width / scale, vh = Screen.height / scale;

            if (MultiplayerGuard.Detected)
            {
                // The whole mod is off this session, and only one thing gets
                // drawn: the explanation, on top of everything.
                if (MpVisible())
                {
                    GUI.color = new Color(0, 0, 0, 0.75f);
                    GUI.DrawTexture(new Rect(0, 0, vw, vh), Texture2D.whiteTexture);
                    GUI.color = Color.white;
                    float w = 640f;
                    // Zero height lets GUILayout size the window to its content; each popup uses
                    // its own fixed window id, and FocusWindow keeps it in front.
                    Rect mwr = new Rect((vw - w) * 0.5f, vh * 0.5f - 220f, w, 0f);
                    GUILayout.Window(5922306, mwr, DrawMultiplayer,
                        "Save Anywhere - Multiplayer detected");
                    GUI.FocusWindow(5922306);
                }
                GUI.matrix = old;
                return;
            }

            // Only one of the cloud prompt, settings and inactive notice is drawn, in that
            // priority, matching the exclusions in their predicates.
            if (CloudVisible())
            {
                GUI.color = new Color(0, 0, 0, 0.6f);
                GUI.DrawTexture(new Rect(0, 0, vw, vh), Texture2D.whiteTexture);
                GUI.color = Color.white;
                float w = 680f;
                cloudRect = new Rect((vw - w) * 0.5f, vh * 0.5f - 260f, w, 0f);
                cloudRect = GUILayout.Window(5922305, cloudRect, DrawCloudPrompt,
                    "Save Anywhere " + Plugin.Version);
                GUI.FocusWindow(5922305);
            }
            else if (SettingsVisible())
            {
                Event kev = Event.current;
                // Escape closes settings except while an action runs; Use stops the key reaching
                // anything else in this pass.
                if (kev.type == EventType.KeyDown && kev.keyCode == KeyCode.Escape && !settingsBusy)
                {
                    settingsOpen = false;
                    kev.Use();
                }
                GUI.color = new Color(0, 0, 0, 0.6f);
                GUI.DrawTexture(new Rect(0, 0, vw, vh), Texture2D.whiteTexture);
                GUI.color = Color.white;
                float w = Mathf.Min(760f, vw - 40f);
                // The top is kept at least 20 from the top of the view on short screens.
                settingsRect = new Rect((vw - w) * 0.5f, Mathf.Max(20f, vh * 0.5f - 330f), w, 0f);
                settingsRect = GUILayout.Window(5922308, settingsRect, DrawCloudSettings,
                    "Save Anywhere " + Plugin.Version);
                GUI.FocusWindow(5922308);
            }
            else if (InactiveVisible())
            {
                GUI.color = new Color(0, 0, 0, 0.6f);
                GUI.DrawTexture(new Rect(0, 0, vw, vh), Texture2D.whiteTexture);
                GUI.color = Color.white;
                float w = Mathf.Min(620f, vw - 40f);
                Rect iw = new Rect((vw - w) * 0.5f, vh * 0.5f - 200f, w, 0f);
                GUILayout.Window(5922309, iw, DrawInactive,
                    "Save Anywhere " + Plugin.Version);
                GUI.FocusWindow(5922309);
            }

            // A save-mode slot screen draws during a run; otherwise the slot screen, or the menu
            // button, cloud button and update banner, draw only when SlotsAvailable.
            if (SlotScreen.Open && SlotScreen.SaveMode && InRun())
                SlotScreen.Draw(vw, vh);
            else if (SlotsAvailable())
            {
                if (SlotScreen.Open)
                {
                    SlotScreen.Draw(vw, vh);
                }
                else
                {
                    SlotScreen.DrawMenuButton(vw);
                    DrawCloudButton(vw);
                    if (!SelfUpdate.Checked) Run(SelfUpdate.Check());
                    SelfUpdate.DrawBanner(vw);
                }
            }

            // Fallback buttons when the pause ring isn't built: three 200-wide buttons with
            // 12-pixel gaps span 624 and are centred, starting at 648 on a 1920-wide view.
            if (InRun() && PauseHandler.paused && !WorldGeneration.world.generatingWorld
                && !SlotScreen.Open && !PauseRing.Built)
            {
                float bw = 200f, bh = 40f, gap = 12f;
                float sx = (vw - (bw * 3f + gap * 2f)) * 0.5f, by = 24f;
                if (GUI.Button(new Rect(sx, by, bw, bh), "Save", btnStyle)) ClickSave();
                if (GUI.Button(new Rect(sx + bw + gap, by, bw, bh), "Save & Quit", btnStyle)) ClickSaveQuit();
                if (GUI.Button(new Rect(sx + (bw + gap) * 2f, by, bw, bh), AutoLabel(), btnStyle)) ClickAuto();
            }

            // The pill moves to the very top while the pause ring is showing.
            DrawPill(vw, InRun() && PauseHandler.paused && PauseRing.Built);
            GUI.matrix = old;
        }

        private void DrawMultiplayer(int id)
        {
            GUILayout.Space(8);
            GUILayout.Label("MULTIPLAYER MOD DETECTED", titleStyle);
            GUILayout.Space(8);
            GUILayout.Label("Save Anywhere has turned itself off completely, because saving and loading in multiplayer can badly break or corrupt your save. Saving with F5 and the pause menu buttons won't work this session, and Continue loads the game's normal save.", bodyStyle);
            GUILayout.Space(6);
            GUILayout.Label("<color=#aaaaaa>Found: " + string.Join(", ", MultiplayerGuard.Found.ToArray()) + "</color>", bodyStyle);
            GUILayout.Space(6);
            GUILayout.Label("To use Save Anywhere in single-player, switch Casualties Together off in its menu (Settings > General > Deactivate Multiplayer Mod), or remove the multiplayer mod.", bodyStyle);
            GUILayout.Space(8);
            GUILayout.Label("<color=#ffd966><b>Not using a multiplayer mod?</b> Then this is a false alarm. Please send a bug report right away in the Bugs tab on the Save Anywhere Nexus page, with the \"Found\" line above and your BepInEx\\LogOutput.log file.</color>", bodyStyle);
            GUILayout.Space(12);
            if (!string.IsNullOrEmpty(BugsUrl))
                if (GUILayout.Button("Report a false alarm (opens the Bugs page)", btnStyle, GUILayout.Height(36))) Application.OpenURL(BugsUrl);
            // OK only clears mpPopupOpen; Update's early return depends on Detected alone, so the
            // rest of the mod stays off.
            if (GUILayout.Button("OK", btnStyle, GUILayout.Height(40))) mpPopupOpen = false;
            GUILayout.Space(4);
        }

        private GUIStyle smallStyle, leftStyle;

        private void CloudStyles()
        {
            // leftStyle copies bodyStyle, so Styles must have run first; OnGUI calls it before any
            // window draws.
            if (smallStyle != null) return;
            smallStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, alignment = TextAnchor.UpperRight, wordWrap = true, richText = true };
            smallStyle.normal.textColor = new Color(0.85f, 0.85f, 0.85f);
            leftStyle = new GUIStyle(bodyStyle) { alignment = TextAnchor.UpperLeft };
        }

        private void DrawCloudButton(float vw)
        {
            CloudStyles(); // smallStyle is used for the status line below
            Rect cbr = new Rect(vw - 250, 84f, 230, 34);
            if (GUI.Button(cbr, Plugin.CloudEnabled.Value ? "Cloud saves: ON" : "Cloud saves: OFF", btnStyle))
            {
                // Turning off takes effect at once and resets Cloud; turning on only opens the
                // opt-in prompt, which does the enabling.
                if (Plugin.CloudEnabled.Value)
                {
                    Plugin.CloudEnabled.Value = false;
                    Cloud.Reset();
                    Plugin.Log.LogInfo("Cloud saves turned off.");
                }
                else cloudPromptOpen = true;
            }
            if (!Plugin.CloudEnabled.Value) return;
            if (GUI.Button(new Rect(vw - 250, 124f, 230, 30), "CLOUD SETTINGS", btnStyle))
                OpenSettings();
            // An empty status line draws nothing.
            string line = Cloud.StatusLine();
            if (line.Length > 0)
                GUI.Label(new Rect(vw - 340, 158f, 320, 70), line, smallStyle);
        }

        // CLOUD SETTINGS popup: linking another device, recovery keys,
        // signing out other devices and deleting the cloud data. Actions that
        // can't be undone need a second click ("SURE?").
        private bool settingsOpen, settingsBusy, settingsMsgBad, signOutOthers;
        private Rect settingsRect;
        /// <summary>
        /// The shown code and key live only in these fields and are cleared whenever the window is
        /// reopened.
        /// </summary>
        private string settingsMsg = "", usageLine = "", shownCode = "", shownKey = "";
        /// <summary>
        /// settingsConfirm names the action waiting for its second click (link, key, out, del) or
        /// is empty; as it is a single field, clicking a different action moves the confirmation to
        /// that one.
        /// </summary>
        private string codeInput = "", keyInput = "", settingsConfirm = "";

        private bool SettingsVisible()
        {
            return settingsOpen && onMenu && !MultiplayerGuard.Detected && !cuPopup;
        }

        private void OpenSettings()
        {
            // Resets every field so nothing from an earlier opening is shown, then fetches usage
            // again.
            settingsOpen = true;
            settingsMsg = "";
            shownCode = "";
            shownKey = "";
            codeInput = "";
            keyInput = "";
            signOutOthers = false;
            settingsConfirm = "";
            RefreshUsage();
        }

        private void RefreshUsage()
        {
            usageLine = "Checking...";
            // Shows Checking... until Cloud.GetUsage calls back with the text.
            StartCoroutine(Cloud.GetUsage(s => usageLine = s));
        }

        private void Busy(IEnumerator routine)
        {
            // The routine's callback normally replaces Working... through Say.
            settingsBusy = true;
            settingsMsg = "Working...";
            settingsMsgBad = false;
            StartCoroutine(BusyRoutine(routine));
        }

        private IEnumerator BusyRoutine(IEnumerator routine)
        {
            // Yielding the nested coroutine waits for it to finish; settingsBusy is cleared only
            // after that.
            yield return StartCoroutine(routine);
            settingsBusy = false;
        }

        private void Say(string msg, bool bad)
        {
            // Null becomes empty so the Length check when drawing never meets null.
            settingsMsg = msg ?? "";
            settingsMsgBad = bad;
        }

        private void DrawCloudSettings(int id)
        {
            CloudStyles();
            GUILayout.Space(6);
            GUILayout.Label("CLOUD SETTINGS", titleStyle);
            GUILayout.Label("<color=#aaaaaa>" + usageLine + "</color>", bodyStyle);
            GUILayout.Space(8);
            bool wasEnabled = GUI.enabled;
            // Action buttons and inputs are greyed out while a Busy routine runs; the earlier
            // enabled state is put back before the message and Close button, so Close still works
            // while busy.
            GUI.enabled = !settingsBusy;

            GUILayout.Label("<b>Use your cloud saves on another device</b>", leftStyle);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("GET A LINK CODE", btnStyle, GUILayout.Height(32), GUILayout.Width(220)))
            {
                Busy(Cloud.GetLinkCode((code, err) =>
                {
                    if (code != null)
                    {
                        shownCode = code;
                        Say("Type this code on your other device (Cloud settings > Use a code) within 10 minutes.", false);
                    }
                    else Say(err, true);
                }));
            }
            GUILayout.Label(shownCode.Length > 0
                ? "<size=26><b><color=#ffd27f>" + shownCode + "</color></b></size>"
                : "<color=#888888>Get a code here, then type it on the other device.</color>", leftStyle);
            GUILayout.EndHorizontal();
            GUILayout.Space(4);

            GUILayout.BeginHorizontal();
            GUILayout.Label("Code from another device:", leftStyle, GUILayout.Width(220));
            // Input is capped at 7 characters.
            codeInput = GUILayout.TextField(codeInput, 7, GUILayout.Width(120), GUILayout.Height(30));
            // The first click arms link and explains it; the second runs Cloud.UseLinkCode and
            // disarms it. The other confirmed actions below work the same way.
            if (GUILayout.Button(settingsConfirm == "link" ? "SURE? LINK" : "LINK THIS PC", btnStyle, GUILayout.Height(30)))
            {
                if (settingsConfirm != "link")
                {
                    settingsConfirm = "link";
                    Say("Linking switches this PC to the other device's cloud saves. Saves on this PC aren't touched, but this PC's current cloud saves won't show here any more. Click again to link.", false);
                }
                else
                {
                    settingsConfirm = "";
                    Busy(Cloud.UseLinkCode(codeInput, (ok, msg) =>
                    {
                        Say(msg, !ok);
                        if (ok)
                        {
                            codeInput = "";
                            RefreshUsage();
                        }
                    }));
                }
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(12);

            GUILayout.Label("<b>Recovery key</b> <color=#aaaaaa>(gets your cloud saves back if you lose this PC or reinstall Windows)</color>", leftStyle);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(settingsConfirm == "key" ? "SURE? NEW KEY" : "MAKE A RECOVERY KEY", btnStyle, GUILayout.Height(32), GUILayout.Width(220)))
            {
                if (settingsConfirm != "key")
                {
                    settingsConfirm = "key";
                    Say("Making a new key cancels any key you made before. Click again to make one.", false);
                }
                else
                {
                    settingsConfirm = "";
                    Busy(Cloud.MakeRecoveryKey((key, err) =>
                    {
                        if (key != null)
                        {
                            shownKey = key;
                            Say("Write this key down or keep it somewhere safe. Anyone with it can get into your cloud saves. It's only shown now.", false);
                        }
                        else Say(err, true);
                    }));
                }
            }
            // The key appears only after a successful MakeRecoveryKey in this opening of the
            // window.
            if (shownKey.Length > 0)
            {
                GUILayout.Label("<size=18><b><color=#ffd27f>" + shownKey + "</color></b></size>", leftStyle);
                if (GUILayout.Button("COPY", btnStyle, GUILayout.Height(32), GUILayout.Width(80)))
                {
                    // Copies to the system clipboard through IMGUI.
                    GUIUtility.systemCopyBuffer = shownKey;
                    Say("Recovery key copied. Paste it somewhere safe.", false);
                }
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(4);

            GUILayout.BeginHorizontal();
            GUILayout.Label("Use a recovery key:", leftStyle, GUILayout.Width(220));
            // Capped at 40 characters; RECOVER needs no second click and passes the sign-out
            // toggle's current value.
            keyInput = GUILayout.TextField(keyInput, 40, GUILayout.Width(280), GUILayout.Height(30));
            if (GUILayout.Button("RECOVER", btnStyle, GUILayout.Height(30)))
            {
                Busy(Cloud.UseRecoveryKey(keyInput, signOutOthers, (ok, msg) =>
                {
                    Say(msg, !ok);
                    if (ok)
                    {
                        keyInput = "";
                        RefreshUsage();
                    }
                }));
            }
            GUILayout.EndHorizontal();
            signOutOthers = GUILayout.Toggle(signOutOthers, " Also sign out every other device (use this if a PC was lost or stolen)");
            GUILayout.Space(12);

            GUILayout.BeginHorizontal();
            if (GUILayout.Button(settingsConfirm == "out" ? "SURE? SIGN OUT OTHERS" : "SIGN OUT OTHER DEVICES", btnStyle, GUILayout.Height(32)))
            {
                if (settingsConfirm != "out")
                {
                    settingsConfirm = "out";
                    Say("Every other device linked to your cloud saves will be signed out. Click again to do it.", false);
                }
                else
                {
                    settingsConfirm = "";
                    Busy(Cloud.LogoutOthers((ok, msg) =>
                    {
                        Say(msg, !ok);
                        // Usage is refreshed whether or not the sign-out succeeded.
                        RefreshUsage();
                    }));
                }
            }
            // A copy of the button style with a reddish label marks the delete action.
            var dangerStyle = new GUIStyle(btnStyle);
            dangerStyle.normal.textColor = new Color(1f, 0.6f, 0.55f);
            if (GUILayout.Button(settingsConfirm == "del" ? "SURE? DELETE EVERYTHING" : "DELETE MY CLOUD DATA", dangerStyle, GUILayout.Height(32)))
            {
                if (settingsConfirm != "del")
                {
                    settingsConfirm = "del";
                    Say("This deletes ALL your cloud saves, every old copy and your cloud account, for every linked device. Saves on this PC aren't touched. Click again to delete.", true);
                }
                else
                {
                    settingsConfirm = "";
                    // A successful delete also turns cloud saves off, resets Cloud and blanks the
                    // usage line.
                    Busy(Cloud.DeleteAccount((ok, msg) =>
                    {
                        Say(msg, !ok);
                        if (ok)
                        {
                            Plugin.CloudEnabled.Value = false;
                            Cloud.Reset();
                            usageLine = "";
                        }
                    }));
                }
            }
            GUILayout.EndHorizontal();
            GUI.enabled = wasEnabled;

            GUILayout.Space(10);
            if (settingsMsg.Length > 0)
                GUILayout.Label("<color=" + (settingsMsgBad ? "#ff9999" : "#ffd966") + ">" + settingsMsg + "</color>", bodyStyle);
            GUILayout.Space(6);
            if (GUILayout.Button("CLOSE", btnStyle, GUILayout.Height(36))) settingsOpen = false;
            GUILayout.Space(4);
        }

        private bool InactiveVisible()
        {
            // The notice shows while Cloud.InactiveNote is non-empty and no higher-priority popup
            // is up; OK empties it.
            return Cloud.InactiveNote.Length > 0 && onMenu && !MultiplayerGuard.Detected && !cuPopup
                && !CloudVisible() && !SettingsVisible();
        }

        private void DrawInactive(int id)
        {
            CloudStyles();
            GUILayout.Space(8);
            GUILayout.Label("<color=#ffd27f>CLOUD ACCOUNT WAS INACTIVE</color>", titleStyle);
            GUILayout.Space(6);
            GUILayout.Label(Cloud.InactiveNote, bodyStyle);
            GUILayout.Space(10);
            if (GUILayout.Button("OK, GOT IT", btnStyle, GUILayout.Height(38))) Cloud.InactiveNote = "";
            GUILayout.Space(4);
        }

        private void DrawCloudPrompt(int id)
        {
            CloudStyles();
            GUILayout.Space(8);
            GUILayout.Label("CLOUD SAVES (VERY EXPERIMENTAL)", titleStyle);
            GUILayout.Space(8);
            GUILayout.Label("Save Anywhere can upload your save slots to a server run by the mod author (fernwick), so you can continue your run on another PC or Steam Deck.", bodyStyle);
            GUILayout.Space(8);
            GUILayout.Label("<color=#ffd966>• This is a <b>very experimental</b> feature. It may break, lose cloud saves, or stop working.\n• The mod author can switch cloud saving off at any time, for example if hosting costs get too high. If that happens, your saves on this PC keep working normally.\n• <b>Keep backing up your Save Anywhere saves yourself anyway.</b> Don't rely on the cloud as your only copy.</color>", leftStyle);
            GUILayout.Space(8);
            GUILayout.Label("<color=#aaaaaa>What gets uploaded: your save slots and their details (layer, character, run type, run time, when it was saved). No name, email or password.\nYou can change your mind any time with the Cloud saves button under SAVE SLOTS on the main menu.</color>", bodyStyle);
            GUILayout.Space(12);

            GUILayout.BeginHorizontal();
            // Either choice sets CloudAsked, so the first-run prompt won't return by itself; only
            // Yes enables and resets Cloud.
            if (GUILayout.Button("Yes, turn on cloud saves", btnStyle, GUILayout.Height(40)))
            {
                Plugin.CloudEnabled.Value = true;
                Plugin.CloudAsked.Value = true;
                cloudPromptOpen = false;
                Cloud.Reset();
                Plugin.Log.LogInfo("Cloud saves turned on.");
            }
            if (GUILayout.Button("No thanks", btnStyle, GUILayout.Height(40)))
            {
                Plugin.CloudEnabled.Value = false;
                Plugin.CloudAsked.Value = true;
                cloudPromptOpen = false;
                Plugin.Log.LogInfo("Cloud saves left off.");
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(6);

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Open save folder (make a backup)", btnStyle, GUILayout.Height(30)))
            {
                // Opens the save directory in Windows Explorer, quoted and with forward slashes
                // turned into backslashes; a failure is only logged.
                try { Process.Start("explorer.exe", "\"" + Paths.Dir.Replace('/', '\\') + "\""); }
                catch (Exception ex) { Plugin.Log.LogError("Couldn't open the save folder: " + ex.Message); }
            }
            if (!string.IsNullOrEmpty(BugsUrl))
                if (GUILayout.Button("Report a bug", btnStyle, GUILayout.Height(30))) Application.OpenURL(BugsUrl);
            GUILayout.EndHorizontal();
            GUILayout.Space(4);
        }
    }
}
