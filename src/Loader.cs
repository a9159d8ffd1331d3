using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Tilemaps;

namespace SaveAnywhere
{
    static class Loader
    {
        public static Snapshot Pending;
        public static bool Restoring;
        public static bool InStart;
        public static float QuietUntil;
        public static bool Quiet
        {
            // True during a restore and for a short window after it. That window is measured in
            // real time, so pausing or time scale doesn't stretch it.
            get { return Restoring || Time.realtimeSinceStartup < QuietUntil; }
        }

        static readonly FieldInfo BlocksField = AccessTools.Field(typeof(WorldGeneration), "worldBlocks");
        static readonly FieldInfo HealthField = AccessTools.Field(typeof(BuildingEntity), "_health");
        static readonly FieldInfo CorpseComment = AccessTools.Field(typeof(CorpseScript), "didComment");

        // Objects that were in the save, so the cleanup pass leaves them alone.
        static readonly HashSet<int> allowed = new HashSet<int>();

        public static void CheckSave()
        {
            // Cleared on every load, so a snapshot from an earlier load is never reused.
            Pending = null;
            // No Save Anywhere in a multiplayer save, leave it alone.
            if (MultiplayerGuard.Check()) return;
            try
            {
                // Only when the game has loaded a run, not every menu visit.
                if (!SaveSystem.loadedRun) return;
                if (!File.Exists(Paths.Save) || !File.Exists(Paths.Snap)) return;
                var h = Snapshot.HashOf(File.ReadAllBytes(Paths.Save));
                var s = Snapshot.Read(Paths.Snap);
                // The snapshot is used only when it was taken against this exact save file. A
                // snapshot left over from another save fails the hash check and is ignored.
                if (s != null && s.Hash == h)
                {
                    Pending = s;
                    // Use the run the snapshot was taken in, not a new one,
                    // or the next save goes into a different folder.
                    var run = s.Meta["run"];
                    // When the key is missing, the current run id is kept.
                    if (run != null) Slots.CurrentRun = (string)run;
                    Slots.CurrentSlot = Slots.ManualFor(Slots.FindByHash(s.Hash), Slots.CurrentRun);
                    Plugin.Log.LogInfo("Save Anywhere save found for layer " +
                        (s.Depth + 1) + ", restoring it.");
                }
            }
            catch (Exception e)
            {
                Pending = null;
                Plugin.Log.LogError("Couldn't read the Save Anywhere save: " + e);
            }
        }

        // GenerateWorld deletes the save files when generation finishes.
        public static void KeepSave()
        {
            try
            {
                // Only writes the file back when generation has removed it and a restore is
                // pending.
                if (Pending != null && !File.Exists(Paths.Save))
                    File.WriteAllBytes(Paths.Save, Pending.SaveBytes);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Couldn't keep the save: " + e);
            }
        }

        public static bool Matches(WorldGeneration w)
        {
            var blocks = (ushort[,])BlocksField.GetValue(w);
            // Only called once Pending is known to be set. Both sizes must match, or the terrain
            // BlockCopy would misplace rows.
            if (blocks == null || blocks.GetLength(0) != Pending.W ||
                blocks.GetLength(1) != Pending.H) return false;
            return Pending.Depth == w.biomeDepth;
        }

        static IEnumerator Call(WorldGeneration w, string name)
        {
            var m = AccessTools.Method(typeof(WorldGeneration), name);
            // Runs the private generation step and hands back its coroutine for Restore to yield.
            return (IEnumerator)m.Invoke(w, null);
        }

        // One bad object shouldn't stop the rest, or lose them from the
        // next save.
        static void Try(string what, Action a)
        {
            try { a(); }
            catch (Exception e) { Plugin.Log.LogError("Restore step '" + what + "' failed: " + e); }
        }

        static void ApplyTerrain(WorldGeneration w, Snapshot s, bool force)
        {
            var dest = (ushort[,])BlocksField.GetValue(w);
            if (!force)
            {
                // Already the right blocks, so usually nothing to do.
                bool same = true;
                // The outer condition stops at the first difference, and break leaves the inner
                // loop.
                for (int x = 0; x < s.W && same; x++)
                    for (int y = 0; y < s.H; y++)
                        if (dest[x, y] != s.Blocks[x, y]) { same = false; break; }
                if (same) return;
            }
            // BlockCopy counts bytes, and a ushort is two bytes, so a 100 by 50 grid copies 10000
            // bytes. Matches already required dest to have the snapshot's width and height, so the
            // copy exactly fills it.
            Buffer.BlockCopy(s.Blocks, 0, dest, 0, s.W * s.H * 2);
            w.UpdateWorld();
        }

        static void ApplyFluid(Snapshot s)
        {
            var f = FluidManager.main;
            var arr = f.fluid;
            if (arr == null || arr.GetLength(0) != s.W || arr.GetLength(1) != s.H) return;
            // This count is in bytes too, W*H in all. The shape check above keeps the copy from
            // running past the array.
            Buffer.BlockCopy(s.Fluid, 0, arr, 0, s.W * s.H);
        }

        static void PlacePlayer(Snapshot s)
        {
            var cam = PlayerCamera.main;
            var body = cam.body;
            // Keeps the body's own depth, and the camera below keeps its own z.
            var pos = new Vector3((float)s.Meta["px"], (float)s.Meta["py"], body.transform.position.z);
            body.transform.position = pos;
            if (body.rb != null) body.rb.velocity = Vector2.zero;
            var t = cam.transform;
            t.position = new Vector3(pos.x, pos.y, t.position.z);
        }

        static Vector3 Pos(JObject o)
        {
            return new Vector3((float)o["x"], (float)o["y"], 0);
        }

        static Quaternion Rot(JObject o)
        {
            return Quaternion.Euler(0, 0, (float)o["rz"]);
        }

        static void SetPose(GameObject g, JObject o)
        {
            var sc = g.transform.localScale;
            // Only x and y scale come from the save, and z is kept.
            g.transform.localScale = new Vector3((float)o["sx"], (float)o["sy"], sc.z);
        }

        static void SpawnAll(WorldGeneration w, Snapshot s, List<Spawned> spawned)
        {
            var arr = (JArray)s.Meta["objs"];
            var failed = 0;
            foreach (JToken t in arr)
            {
                var o = (JObject)t;
                try
                {
                    GameObject g = null;
                    var kind = (string)o["k"];
                    if (kind == "item") g = SpawnItem(o);
                    else if (kind == "build") g = SpawnBuilding(w, o);
                    else if (kind == "spawn") g = SpawnSpawn(w, o);
                    // An unknown kind, a prefab that doesn't load, or one that isn't a GameObject
                    // all end up here and count as failed.
                    if (g == null) { failed++; continue; }
                    // Keep every object in it so cleanup doesn't remove it again.
                    allowed.Add(g.GetInstanceID());
                    spawned.Add(new Spawned { Go = g, Data = o });
                }
                catch (Exception e)
                {
                    failed++;
                    Plugin.Log.LogWarning("Couldn't restore " + (string)o["res"] + ": " + e.Message);
                }
            }
            if (failed > 0) Plugin.Log.LogWarning(failed + " saved objects couldn't be restored.");
        }

        static GameObject SpawnItem(JObject o)
        {
            var prefab = Resources.Load((string)o["res"]);
            if (prefab == null) return null;
            // Resources.Load returns an Object, so anything that isn't a GameObject becomes null
            // and counts as failed.
            var obj = UnityEngine.Object.Instantiate(prefab, Pos(o), Rot(o)) as GameObject;
            if (obj == null) return null;
            SetPose(obj, o);
            ApplyItem(obj, o);
            return obj;
        }

        // Done after Awake, which Instantiate has already run.
        static void ApplyItem(GameObject g, JObject o)
        {
            var item = g.GetComponent<Item>();
            if (item == null) return;
            // These keys are required. A missing one throws, and the caller logs it and counts the
            // object as failed. lock and light below are optional.
            item.condition = (float)o["cond"];
            item.favourited = (bool)o["fav"];
            item.label = (string)o["label"];
            item.colorSwatch = (int)o["sw"];
            Comps.Apply(g, (string)o["comps"]);
            if (o["lock"] != null && (bool)o["lock"] && g.GetComponent<ItemLock>() == null)
                g.AddComponent<ItemLock>();
            if (o["light"] != null) Lights.Set(item, (int)o["light"]);
        }

        static void FillContainer(GameObject g, JObject o)
        {
            var kids = o["kids"] as JArray;
            if (kids == null) return;
            var cont = g.GetComponent<Container>();
            if (cont == null) return;
            // Some containers spawn with their own contents.
            var old = new List<GameObject>();
            // Collected first, so the transform list isn't changed while it is being enumerated.
            foreach (Transform t in g.transform)
                if (t.GetComponent<Item>() != null) old.Add(t.gameObject);
            foreach (var x in old) UnityEngine.Object.Destroy(x);
            foreach (JToken t in kids)
            {
                var o2 = (JObject)t;
                try
                {
                    var prefab = Resources.Load((string)o2["res"]);
                    if (prefab == null) continue;
                    var child = UnityEngine.Object.Instantiate(prefab, g.transform.position, Quaternion.identity)
                        as GameObject;
                    if (child == null) continue;
                    ApplyItem(child, o2);
                    cont.LoadItem(child.GetComponent<Item>());
                    // And fill that in turn for bags in bags.
                    FillContainer(child, o2);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Couldn't restore container item " + (string)o2["res"] + ": " + e.Message);
                }
            }
        }

        static GameObject SpawnBuilding(WorldGeneration w, JObject o)
        {
            var prefab = Prefabs.Load((string)o["res"]);
            if (prefab == null) return null;
            var g = UnityEngine.Object.Instantiate(prefab, Pos(o), Rot(o));
            // Tilemaps only render under a grid, so they are moved under the world grid while
            // keeping their world position.
            if (g.GetComponent<Tilemap>() != null && w.worldGrid != null)
                g.transform.SetParent(w.worldGrid.transform, true);
            SetPose(g, o);
            var be = g.GetComponent<BuildingEntity>();
            if (be != null)
            {
                be.blockPlacedOn = new Vector2Int((int)o["bx"], (int)o["by"]);
                if (HealthField != null) HealthField.SetValue(be, (float)o["hp"]);
                // Some only settle once their chunk is regenerated. Reuse the
                // game's own listeners instead of guessing at what it does.
                if (be.requireGround && w.ChunkUpdated != null)
                {
                    // Integer division turns a block coordinate into a chunk index. If CHUNKSIZE
                    // were 16, block 37 would be in chunk 2. The bounds check skips chunks outside
                    // the array.
                    int cx = be.blockPlacedOn.x / WorldGeneration.CHUNKSIZE;
                    int cy = be.blockPlacedOn.y / WorldGeneration.CHUNKSIZE;
                    if (cx >= 0 && cy >= 0 && cx < w.ChunkUpdated.GetLength(0) &&
                        cy < w.ChunkUpdated.GetLength(1))
                        w.ChunkUpdated[cx, cy].AddListener(be.CheckSeating);
                }
            }
            ApplyTrader(g, o);
            try
            {
                Crystals.Apply(g, o["cry"] as JObject);
                // Health last, so nothing else left it at full.
                if (be != null && HealthField != null) HealthField.SetValue(be, (float)o["hp"]);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Crystal restore failed for " + g.name + ": " + e.Message); }
            try { Veins.Apply(g, o); }
            catch (Exception e) { Plugin.Log.LogWarning("Vein restore failed for " + g.name + ": " + e.Message); }
            return g;
        }

        // Environment objects spawned by the game. Items and buildings inside
        // them are restored on their own, so the prefab's copies are removed.
        static GameObject SpawnSpawn(WorldGeneration w, JObject o)
        {
            var prefab = Prefabs.Load((string)o["res"]);
            if (prefab == null) return null;
            var g = UnityEngine.Object.Instantiate(prefab, Pos(o), Rot(o));
            SetPose(g, o);
            if ((bool)o["tm"] && w.worldGrid != null)
                g.transform.SetParent(w.worldGrid.transform, true);
            var items = new List<GameObject>();
            // Inactive children are included too, so the prefab's hidden copies are removed as
            // well.
            foreach (var x in g.GetComponentsInChildren<Item>(true)) items.Add(x.gameObject);
            foreach (var x in g.GetComponentsInChildren<BuildingEntity>(true)) items.Add(x.gameObject);
            // The root itself may carry an Item or BuildingEntity, and it must survive.
            foreach (var x in items)
                if (x != g) UnityEngine.Object.Destroy(x);
            return g;
        }

        static void ApplyTrader(GameObject g, JObject o)
        {
            var t = o["trader"] as JObject;
            if (t == null) return;
            var tr = g.GetComponent<TraderScript>();
            if (tr == null) return;
            tr.character = (int)t["char"];
            tr.valueGiven = (int)t["vg"];
            tr.totalValueGiven = (int)t["tvg"];
            tr.reputation = (float)t["rep"];
            tr.hostility = (float)t["host"];
            tr.startedConvo = (bool)t["conv"];
            var items = new List<TraderItem>();
            foreach (var x in (JArray)t["items"])
            {
                var xo = (JObject)x;
                items.Add(new TraderItem
                {
                    id = (string)xo["id"],
                    bought = (bool)xo["b"],
                    value = (int)xo["v"],
                    // Stored as an int and cast back to the enum. A value the enum doesn't define
                    // still converts.
                    preference = (TraderScript.TraderItemPreference)Enum.ToObject(
                        typeof(TraderScript.TraderItemPreference), (int)xo["p"]),
                });
            }
            tr.items = items;
        }

        // Things that read their equipped state from Start and need the right
        // values after spawning, not before.
        static void PostStart(List<Spawned> spawned)
        {
            foreach (var sp in spawned)
            {
                if (sp.Go == null) continue;
                try
                {
                    var o = sp.Data;
                    var kind = (string)o["k"];
                    if (kind == "item")
                    {
                        FillContainer(sp.Go, o);
                        var rb = sp.Go.GetComponent<Rigidbody2D>();
                        // A static body is skipped, since its velocity isn't set.
                        if (rb != null && rb.bodyType != RigidbodyType2D.Static)
                            rb.velocity = Vector2.zero;
                    }
                    else if (kind == "build")
                    {
                        var be = sp.Go.GetComponent<BuildingEntity>();
                        // Health is set a third time here, after Start has run, so a value Start
                        // set doesn't stay.
                        if (be != null && HealthField != null) HealthField.SetValue(be, (float)o["hp"]);
                        Comps.Apply(sp.Go, (string)o["comps"]);
                        ApplyTrader(sp.Go, o);
                        var cs = sp.Go.GetComponent<CorpseScript>();
                        if (cs != null && CorpseComment != null && o["seen"] != null)
                            CorpseComment.SetValue(cs, (bool)o["seen"]);
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Couldn't finish restoring " + sp.Go.name + ": " + e.Message);
                }
            }
        }

        // The whole object if it's one we spawned, or something inside one.
        static bool IsAllowed(Transform t)
        {
            var cur = t;
            while (cur != null)
            {
                // Anything parented under a spawned object counts as saved, including container
                // contents.
                if (allowed.Contains(cur.gameObject.GetInstanceID())) return true;
                cur = cur.parent;
            }
            return false;
        }

        // Removes buildings that were on the layer when it was generated but
        // weren't in the save. Anything on the player is left alone.
        static void Cleanup()
        {
            var player = PlayerCamera.main.body.transform;
            int removed = 0;
            foreach (var b in UnityEngine.Object.FindObjectsOfType<BuildingEntity>())
            {
                if (b == null) continue;
                if (IsUnder(b.transform, player)) continue;
                if (IsAllowed(b.transform)) continue;
                UnityEngine.Object.Destroy(b.gameObject);
                removed++;
            }
            // Loose items the game spawned, so remove any that weren't in the
            // save. Only ones the game parented to the world, not anything the
            // player is holding or carrying.
            foreach (var it in Item.allItems.ToArray())
            {
                if (it == null) continue;
                var p = it.transform.parent;
                // Unparented items and ones under a DOSPAWN parent are candidates. Everything else
                // is skipped.
                if (p != null && !p.name.StartsWith("DOSPAWN")) continue;
                if (IsUnder(it.transform, player)) continue;
                if (IsAllowed(it.transform)) continue;
                UnityEngine.Object.Destroy(it.gameObject);
                removed++;
            }
            if (removed > 0)
                Plugin.Log.LogInfo("Removed " + removed + " objects that weren't in the save.");
        }

        static bool IsUnder(Transform t, Transform root)
        {
            var cur = t;
            while (cur != null)
            {
                if (cur == root) return true;
                cur = cur.parent;
            }
            return false;
        }

        // Removes leftover explosion particles that weren't in the save.
        static void RemovePodEffects()
        {
            var scene = SceneManager.GetActiveScene();
            foreach (var root in scene.GetRootGameObjects())
            {
                // Only root objects of the active scene are checked.
                if (!root.name.StartsWith("ExplosionParticle")) continue;
                if (allowed.Contains(root.GetInstanceID())) continue;
                UnityEngine.Object.Destroy(root);
            }
        }

        public static IEnumerator Restore(WorldGeneration w)
        {
            var s = Pending;
            Restoring = true;
            // Cleared at the start and at the end, so IDs from an earlier restore never protect
            // anything.
            allowed.Clear();
            w.loadingObject.SetActive(true);
            w.generatingWorld = true;
            // Yielding the returned IEnumerator runs it as a nested coroutine to completion before
            // going on.
            yield return Call(w, "WorldPreprocess");
            yield return Call(w, "WorldCreateBackground");
            w.SetLoadingText("gencreatingcolliders");
            yield return null;
            Try("terrain", () => ApplyTerrain(w, s, true));
            Try("player", () => PlacePlayer(s));
            yield return null;
            // Spawn everything together.
            var spawned = new List<Spawned>();
            Try("objects", () => SpawnAll(w, s, spawned));
            // PostStart needs Start to have run on everything spawned above, and these frames let
            // that happen first.
            yield return null;
            yield return null;
            // These read their equipped state from Start, which has run by
            // now.
            Try("object state", () => PostStart(spawned));
            Try("cleanup", () => Cleanup());
            var body = PlayerCamera.main.body;
            // Read before FinishWorldGeneration and written back afterwards, so any change it
            // makes to these stats is undone.
            float hap = body.happiness, caf = body.caffeinated, hear = body.hearingLoss,
                hun = body.hunger, thi = body.thirst;
            yield return Call(w, "FinishWorldGeneration");
            // Objects can still be sorting themselves into other states in the
            // first frames. Remove whatever wasn't in the save again.
            Try("cleanup", () => Cleanup());
            Try("pod effects", () => RemovePodEffects());
            // Not forced, so it copies and rebuilds only if something changed the blocks since the
            // first pass.
            Try("terrain", () => ApplyTerrain(w, s, false));
            Try("fluid", () => ApplyFluid(s));
            Try("stats", () =>
            {
                body.happiness = hap;
                body.caffeinated = caf;
                body.hearingLoss = hear;
                body.hunger = hun;
                body.thirst = thi;
                w.layerTimeSpent = (float)s.Meta["layerTime"];
                w.SetFog((float)s.Meta["fog"]);
                if (w.skyMaterial != null) w.skyMaterial.SetFloat("_RainIntensity", (float)s.Meta["rain"]);
            });
            Try("veins", () => Veins.Repair());
            Try("merc run", () => Merc.Apply(w, s));
            Try("lights", () => Lights.ApplyBody(body, s));
            // Placed again, since finishing generation can move the body after the first
            // placement.
            Try("player", () => PlacePlayer(s));
            // Restoring drops here, but Quiet stays true for three more seconds.
            Restoring = false;
            // A few things keep settling for a moment after restore, so don't
            // record manual saves until it's done.
            QuietUntil = Time.realtimeSinceStartup + 3f;
            // Cleared so a later GenerateWorld runs the game's own generation.
            Pending = null;
            allowed.Clear();
            Plugin.Log.LogInfo("Restored layer " + (s.Depth + 1) + " (" + spawned.Count + " objects).");
            Runner.Toast("Save loaded.", false);
            Runner.JustRestored = true;
            Runner.ResetAuto();
        }
    }

    // Looks for a save to restore before the game loads, and keeps its file.
    [HarmonyPatch(typeof(SaveSystem), "TryLoadGame")]
    static class TryLoadPatch
    {
        static void Prefix()
        {
            Loader.CheckSave();
        }
        static void Postfix()
        {
            Loader.KeepSave();
        }
    }

    // A run that's over shouldn't leave a save to load from.
    static class RunEnd
    {
        public static bool Ended;
        public static void DeleteSaves(string why)
        {
            // Set first, so the run counts as ended even if a delete below fails.
            Ended = true;
            // All slots for the run, including the manual one, or the player
            // could just load it again and keep going past the end.
            try { if (!string.IsNullOrEmpty(Slots.CurrentRun)) Slots.DeleteRun(Slots.CurrentRun); }
            catch (Exception e) { Plugin.Log.LogError("Couldn't delete the save slots: " + e.Message); }
            try
            {
                var did = false;
                if (File.Exists(Paths.Save)) { File.Delete(Paths.Save); did = true; }
                if (File.Exists(Paths.Snap)) { File.Delete(Paths.Snap); did = true; }
                if (did) Plugin.Log.LogInfo("Run ended (" + why + "), save deleted.");
            }
            catch (Exception e) { Plugin.Log.LogError("Couldn't delete the save: " + e.Message); }
        }
    }

    // Dying keeps the last save so the player can keep going from it. Any
    // other ending deletes it.
    [HarmonyPatch(typeof(PlayerCamera), "EndSequence")]
    static class EndSequencePatch
    {
        /// <summary>
        /// Harmony binds this by parameter name, so it must stay type.
        /// </summary>
        static void Prefix(int type)
        {
            // Only type 0 keeps the save.
            if (type == 0)
            {
                // Marks the run ended without deleting anything.
                RunEnd.Ended = true;
                Plugin.Log.LogInfo("Died. Your last save was kept, Continue to try again.");
            }
            else RunEnd.DeleteSaves("ending");
        }
    }

    // Clicking quit enough times is giving up. Called at the end of TryQuit
    // with the new count, so it only happens from the fourth press on.
    [HarmonyPatch(typeof(PauseHandler), "TryQuit")]
    static class GiveUpPatch
    {
        static void Postfix(PauseHandler __instance)
        {
            // Only a real world quit should remove the save.
            if (WorldGeneration.world != null &&
                WorldGeneration.world.biomeOverride != WorldGeneration.OverrideSceneType.none) return;
            // 4 is the count at which a quit counts as giving up.
            if (Traverse.Create(__instance).Field("timesQuitPressed").GetValue<int>() >= 4)
                RunEnd.DeleteSaves("gave up");
        }
    }

    // A fresh run gets a fresh id, and while a save is going to be restored the
    // run's id carries over from it.
    [HarmonyPatch(typeof(WorldGeneration), "Start")]
    static class WorldStartPatch
    {
        static void Prefix()
        {
            Loader.InStart = true;
            RunEnd.Ended = false;
            // A new game always gets a new 32-character id and starts on slot 0.
            if (!SaveSystem.loadedRun)
            {
                Slots.CurrentRun = Guid.NewGuid().ToString("N");
                Slots.CurrentSlot = 0;
            }
            else if (Loader.Pending == null)
            {
                // Loaded manually from the menu, so record into the auto slots.
                Slots.CurrentSlot = 0;
            }
            Runner.ResetAuto();
        }
        /// <summary>
        /// Runs even when Start throws, so InStart is always reset. The exception is passed on
        /// unchanged.
        /// </summary>
        static Exception Finalizer(Exception __exception)
        {
            Loader.InStart = false;
            return __exception;
        }
    }

    // Start applies these run settings to a fresh run, and the restore
    // sets them from the snapshot itself, so they aren't applied twice.
    [HarmonyPatch(typeof(WorldGeneration), "GetRunSettingBool")]
    static class StartBonusPatch
    {
        static readonly string[] Keys =
            { "permanentaddiction", "mindwiped", "zeroskills", "blind", "amputee" };
        static bool Prefix(string name, ref bool __result)
        {
            // Only applies inside Start with a restore pending, and only to these keys.
            if (Loader.InStart && Loader.Pending != null && System.Array.IndexOf(Keys, name) >= 0)
            {
                __result = false;
                // Returning false skips the game's method, so these settings read as off.
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(WorldGeneration), "GenerateWorld")]
    static class GenerateWorldPatch
    {
        static bool Prefix(WorldGeneration __instance, ref IEnumerator __result)
        {
            // Without a pending snapshot the game generates normally.
            if (Loader.Pending == null) return true;
            bool ok = false;
            try { ok = Loader.Matches(__instance); }
            catch (Exception e) { Plugin.Log.LogError("Save check failed: " + e); }
            if (!ok)
            {
                Plugin.Log.LogWarning("The Save Anywhere save doesn't match this layer, generating normally.");
                // Cleared so the mismatched snapshot isn't tried again.
                Loader.Pending = null;
                return true;
            }
            // Restore's coroutine takes the place of the one GenerateWorld would have returned.
            __result = Loader.Restore(__instance);
            return false;
        }
    }

    // Skipped while restoring, the saved ones come back with the rest.
    [HarmonyPatch(typeof(WorldGeneration), "DistributeMiniBarrels")]
    static class MiniBarrelPatch
    {
        /// <summary>
        /// Returning false while restoring skips the game's distribution.
        /// </summary>
        static bool Prefix() { return !Loader.Restoring; }
    }

    // While restoring, only the saved layer modifier is applied.
    [HarmonyPatch(typeof(WorldGeneration), "ApplyLayerModifiers")]
    static class LayerModifierPatch
    {
        static bool Prefix(WorldGeneration __instance)
        {
            if (!Loader.Restoring || Loader.Pending == null) return true;
            int idx = (int)Loader.Pending.Meta["mod"];
            // A negative index means no modifier, so none is applied.
            if (idx < 0) return false;
            var mods = LayerModifier.availableModifiers;
            // If no modifier has this index, nothing is applied, and the original still doesn't
            // run.
            var m = Enumerable.FirstOrDefault(mods, x => x.modifierIndex == idx);
            if (m != null)
            {
                m.Initialize(__instance);
                m.active = true;
                var t = Traverse.Create(__instance);
                // These fields are set to the modifier's own text, as a normal run would show.
                t.Field("layerPrefix").SetValue(Locale.GetOther("layermodifier" + idx));
                t.Field("layerDescription").SetValue(Locale.GetOther("layermodifier" + idx + "dsc"));
            }
            return false;
        }
    }
}
