/*
 * Lets outside code check for and load the newest checkpoint of the current run. A load is only
 * recorded as pending while the game returns to the menu, and Tick starts it later, once the
 * menu's PreRunScript exists.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace SaveAnywhere
{
    public static class Api
    {
        internal static SlotInfo PendingLoad;
        internal static float PendingAt;
        /// <summary>
        /// Returns null in multiplayer. Otherwise it keeps only the index entries of the current
        /// run and picks the one with the latest SavedAt.
        /// </summary>
        static SlotInfo Newest()
        {
            if (MultiplayerGuard.Detected) return null;
            var all = Slots.LoadIndex();
            string run = Slots.CurrentRun;
            return all.Where(x => x.Run == run).OrderByDescending(x => x.SavedAt).FirstOrDefault();
        }
        /// <summary>
        /// Any error while reading the index counts as having no checkpoint.
        /// </summary>
        public static bool HasCheckpoint() { try { return Newest() != null; } catch (Exception) { return false; } }
        public static bool LoadLastCheckpoint()
        {
            try
            {
                var newest = Newest();
                // Nothing is marked pending unless Slots.Use accepts the slot.
                if (newest == null || !Slots.Use(newest)) return false;
                PendingLoad = newest;
                PendingAt = Time.realtimeSinceStartup;
                Plugin.Log.LogInfo("Loading the last checkpoint (slot " + newest.Slot + ") from the death screen.");
                if (PlayerCamera.main != null) PlayerCamera.main.ToMainMenu();
                else SceneManager.LoadScene("PreGen");
                return true;
            }
            catch (Exception e) { Plugin.Log.LogError("Couldn't load the last checkpoint: " + e); return false; }
        }
        internal static void Tick(bool onMenu)
        {
            if (PendingLoad == null) return;
            // A pending load that has waited more than 30 real seconds is dropped.
            if (Time.realtimeSinceStartup - PendingAt > 30f) { PendingLoad = null; return; }
            // Waits on the menu until 0.75 seconds after the scene loaded.
            if (!onMenu || Time.timeSinceLevelLoad < 0.75f) return;
            var pre = UnityEngine.Object.FindObjectOfType<PreRunScript>();
            if (pre == null) return;
            var slot = PendingLoad;
            // Cleared before the attempt, so a load that throws is not retried on every tick.
            PendingLoad = null;
            try { SlotScreen.StartLoad(pre, slot); }
            catch (Exception e) { Plugin.Log.LogError("Checkpoint load failed: " + e); }
        }
    }
}
