/*
 * Saves the running world in two steps. Precheck decides whether a save may happen and returns the
 * slot it goes to, or 0 to stop. Write lets the game write its own save, patches the stored layer
 * into it, and builds a snapshot holding the block grid, the fluid grid and a JSON description of
 * the player, the layer and the world objects. CaptureMeta builds that description from buildings,
 * loose items and DOSPAWN objects, leaving out anything the player carries. The warnedNoSlot flag
 * is the only state kept between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SaveAnywhere
{
    internal static class Saver
    {
        // An auto-save tries again every layer, so say it once rather than every time.
        private static bool warnedNoSlot;

        /// <summary>
        /// Returns the slot to save into, or 0 when no save should happen. That covers the
        /// multiplayer guard, a Safety reason (shown only for manual saves) and having no free
        /// slot. A manual save uses a positive slot as given, and a slot of 0 or less asks Slots to
        /// pick one. For example, a manual save with slot 3 returns 3, and any auto-save returns
        /// Slots.AutoSlot unless that is 0 or less.
        /// </summary>
        public static int Precheck(bool auto, int slot)
        {
            if (MultiplayerGuard.Check()) return 0;

            string why = Safety.Check();
            if (why != null) {
                if (!auto) Runner.Toast("Can't save: " + why + ".", true);
                return 0;
            }

            // An auto-save always goes to slot 11.
            int target = auto ? Slots.AutoSlot : (slot > 0 ? slot : Slots.PickManualSlot());

            if (target <= 0) {
                // A manual save always shows this toast. An auto-save shows it once, and
                // warnedNoSlot stays set until a later call finds a target and clears it.
                if (!auto || !warnedNoSlot) Runner.Toast("All save slots are full. Pause and click Save to pick a slot.", true);
                if (auto) warnedNoSlot = true;
                return 0;
            }
            warnedNoSlot = false;
            return target;
        }

        /// <summary>
        /// Returns true once the snapshot file is written and the save is logged. An exception
        /// anywhere in the outer try is logged and shown as a toast, and the method returns false.
        /// A failure while storing the slot is caught on its own, so the save still counts as done.
        /// </summary>
        public static bool Write(bool auto, int target)
        {
            try
            {
                WorldGeneration w = WorldGeneration.world;
                var snap = new Snapshot();

                // The game writes its own save first, and the file is then read back and patched.
                // Anything that throws after that rewrite leaves the file written but no snapshot
                // or slot.
                SaveSystem.SaveGame();

                // The file is read with SaveSystem's own Unzip and written back with its Zip, so
                // it stays in the form the game reads.
                byte[] bytes = File.ReadAllBytes(Paths.Save);
                var obj = JObject.Parse(SaveSystem.Unzip(bytes));
                // Store the current layer rather than what the game wrote.
                obj["biome"] = w.biomeDepth;
                byte[] fixedBytes = SaveSystem.Zip(obj.ToString(Newtonsoft.Json.Formatting.None));
                File.WriteAllBytes(Paths.Save, fixedBytes);

                // The hash is taken from the patched bytes, the same bytes now on disk.
                snap.SaveBytes = fixedBytes;
                snap.Hash = Snapshot.HashOf(fixedBytes);

                // The block grid is read through reflection from the worldBlocks field. Cloning
                // copies the ushort values, so later edits to the live world don't reach the
                // snapshot.
                ushort[,] blocks = (ushort[,])BlocksField.GetValue(w);
                snap.W = blocks.GetLength(0);
                snap.H = blocks.GetLength(1);
                snap.Blocks = (ushort[,])blocks.Clone();

                var fl = FluidManager.main.fluid;
                // A missing fluid grid, or one whose size differs from the block grid, is replaced
                // by an all-zero grid of W by H. This keeps both arrays the same size.
                snap.Fluid = fl != null && fl.GetLength(0) == snap.W && fl.GetLength(1) == snap.H ? (byte[,])fl.Clone() : new byte[snap.W, snap.H];

                snap.Meta = CaptureMeta(w);

                // New games don't have one, so give every game its own and keep it through saves.
                if (string.IsNullOrEmpty(Slots.CurrentRun)) Slots.CurrentRun = Guid.NewGuid().ToString("N");
                snap.Meta["run"] = Slots.CurrentRun;

                snap.Write(Paths.Snap);
                try {
                    // runTime falls back to 0 when the game's JSON has no such key. The layer is
                    // passed 1-based, so a biomeDepth of 0 is stored as layer 1.
                    float sec = obj["runTime"] != null ? (float)obj["runTime"] : 0f;
                    Slots.Store(snap, target, auto, w.biomeDepth + 1, sec, PlayerCamera.main.body.charType, RunType.Current(), LayerArt.CurrentIndex(w));
                    // Only a manual slot becomes CurrentSlot, so an auto-save leaves the current
                    // slot unchanged.
                    if (target != Slots.AutoSlot) Slots.CurrentSlot = target;
                } catch (Exception e) { Plugin.Log.LogError("Couldn't write the save slot: " + e); }
                Plugin.Log.LogInfo((auto ? "Auto-saved" : "Saved") + " layer " + (w.biomeDepth + 1) + " to " + Slots.Name(target) +
                    " with " + ((JArray)snap.Meta["objs"]).Count + " world objects.");

                Runner.ResetAuto();
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Save failed: " + e);
                Runner.Toast("Save failed, see BepInEx\\LogOutput.log.", true);
                return false;
            }
        }

        /// <summary>
        /// Builds the meta object. It holds the player position and facing, the layer time, fog,
        /// rain and active modifier, keys added by Merc and Lights, and the objs array. Each record
        /// in objs has a pose, a kind in k ("build", "item" or "spawn") and a res.
        /// </summary>
        private static JObject CaptureMeta(WorldGeneration w)
        {
            Body body = PlayerCamera.main.body;
            var m = new JObject();
            m["ver"] = Plugin.Version;
            m["depth"] = w.biomeDepth;
            m["px"] = body.transform.position.x;
            m["py"] = body.transform.position.y;
            m["right"] = body.isRight;
            m["layerTime"] = w.layerTimeSpent;
            m["fog"] = w.fogAmount;
            // Rain is 0 when the world has no sky material.
            m["rain"] = w.skyMaterial != null ? w.skyMaterial.GetFloat("_RainIntensity") : 0f;

            // mod holds the modifierIndex of the first active modifier found, or -1 when none is
            // active.
            int active = -1;
            foreach (LayerModifier lm in LayerModifier.availableModifiers)
                if (lm.active) { active = lm.modifierIndex; break; }
            m["mod"] = active;

            Merc.Capture(w, m);
            Lights.CaptureBody(body, m);

            var objs = new JArray();
            Transform playerT = body.transform;

            // Buildings that are not carried and not part of another building or item.
            foreach (BuildingEntity be in UnityEngine.Object.FindObjectsOfType<BuildingEntity>()) {
                try {
                    // Buildings are left out when the player carries them, when they sit under
                    // another building or item, or when their health is below 0.5. An exception on
                    // one building only skips that building.
                    if (be == null || Under(be.transform, playerT) || HasOwner(be.transform)) continue;
                    if (be.health < 0.5f) continue; // about to break
                    objs.Add(CaptureBuilding(be));
                } catch (Exception e) {
                    Plugin.Log.LogWarning("Skipped " + be.name + ": " + e.Message);
                }
            }

            // Loose items. Container contents are captured with their container.
            foreach (Item it in Item.allItems.ToArray()) {
                try {
                    if (it == null || string.IsNullOrEmpty(it.id)) continue;

                    Transform par = it.transform.parent;
                    // Only items at the root or under a DOSPAWN object count as loose.
                    if (par != null && !par.name.StartsWith("DOSPAWN")) continue;
                    if (Under(it.transform, playerT)) continue; // carried

                    objs.Add(CaptureItem(it));
                } catch (Exception e) {
                    Plugin.Log.LogWarning("Skipped " + it.name + ": " + e.Message);
                }
            }

            // Spawned objects that aren't items or buildings: DOSPAWN roots of the active scene
            // and DOSPAWN children of the world grid.
            var roots = new List<GameObject>();
            {
                Scene activeScene = SceneManager.GetActiveScene();
                foreach (GameObject g in activeScene.GetRootGameObjects())
                    if (g.name.StartsWith("DOSPAWN")) roots.Add(g);
                if (w.worldGrid != null)
                    foreach (Transform t in w.worldGrid.transform)
                        if (t.name.StartsWith("DOSPAWN")) roots.Add(t.gameObject);
            }
            foreach (GameObject g in roots) {
                try {
                    // Objects that Prefabs.ForSpawn maps to null are left out. tm records whether
                    // the object carries a Tilemap.
                    string res = Prefabs.ForSpawn(g);
                    if (res == null) continue;

                    JObject j = Pose(g.transform);
                    j["k"] = "spawn";
                    j["res"] = res;
                    j["tm"] = g.GetComponent<UnityEngine.Tilemaps.Tilemap>() != null;
                    objs.Add(j);
                } catch (Exception e) { Plugin.Log.LogWarning("Skipped " + g.name + ": " + e.Message); }
            }

            m["objs"] = objs;
            return m;
        }

        /// <summary>True if t is anywhere under root. The player object holds the body, weapons and HUD.</summary>
        private static bool Under(Transform t, Transform root)
        {
            // The walk starts at t itself, so t equal to root also counts as under.
            for (Transform c = t; c != null; c = c.parent) if (c == root) return true;
            return false;
        }

        /// <summary>True if any parent is a building or an item.</summary>
        private static bool HasOwner(Transform t)
        {
            // The walk starts at the parent, so t's own BuildingEntity or Item does not count as
            // an owner.
            for (Transform c = t.parent; c != null; c = c.parent)
                if (c.GetComponent<BuildingEntity>() != null || c.GetComponent<Item>() != null) return true;
            return false;
        }

        /// <summary>
        /// Position and z rotation are in world space, while scale is local.
        /// </summary>
        private static JObject Pose(Transform t)
        {
            var j = new JObject();
            j["x"] = t.position.x;
            j["y"] = t.position.y;
            j["rz"] = t.eulerAngles.z;
            j["sx"] = t.localScale.x;
            j["sy"] = t.localScale.y;
            return j;
        }

        /// <summary>
        /// Records one item and calls itself for a container's direct children that have an Item
        /// with a non-empty id. A container inside a container therefore nests two kids levels
        /// deep.
        /// </summary>
        private static JObject CaptureItem(Item it)
        {
            JObject j = Pose(it.transform);
            j["k"] = "item";
            j["res"] = it.id;
            j["cond"] = it.condition;
            j["fav"] = it.favourited;
            j["label"] = it.label;
            j["sw"] = it.colorSwatch;

            string comps = Comps.Capture(it.gameObject);
            if (comps != null) j["comps"] = comps;

            // The lock is only recorded for free-standing items.
            if (it.transform.parent == null && it.GetComponent<ItemLock>() != null) j["lock"] = true;

            int ls = Lights.State(it);
            // A light state of 0 writes no key.
            if (ls != 0) j["light"] = ls;

            Container con = it.GetComponent<Container>();
            if (con != null) {
                var kids = new JArray();
                foreach (Transform c in it.transform) {
                    Item k = c.GetComponent<Item>();
                    if (k != null && !string.IsNullOrEmpty(k.id)) kids.Add(CaptureItem(k));
                }
                j["kids"] = kids;
            }
            return j;
        }

        private static JObject CaptureBuilding(BuildingEntity be)
        {
            JObject j = Pose(be.transform);
            j["k"] = "build";
            // The same res string is passed to Crystals so it can match the building's prefab.
            j["res"] = Prefabs.ForBuilding(be.gameObject);
            j["hp"] = be.health;
            j["bx"] = be.blockPlacedOn.x;
            j["by"] = be.blockPlacedOn.y;
            j["rg"] = be.requireGround;

            string comps = Comps.Capture(be.gameObject);
            if (comps != null) j["comps"] = comps;

            JObject cry = Crystals.Capture(be, (string)j["res"]);
            if (cry != null) j["cry"] = cry;

            // Veins writes its keys straight into j instead of returning an object.
            Veins.Capture(be.gameObject, j);

            TraderScript tr = be.GetComponent<TraderScript>();
            if (tr != null) {
                var t = new JObject();
                t["char"] = tr.character;
                t["vg"] = tr.valueGiven;
                t["tvg"] = tr.totalValueGiven;
                t["rep"] = tr.reputation;
                t["host"] = tr.hostility;
                t["conv"] = tr.startedConvo;
                var its = new JArray();
                // A null trader item list is saved as an empty array.
                if (tr.items != null) foreach (TraderItem ti in tr.items) {
                    var o = new JObject();
                    o["id"] = ti.id;
                    o["b"] = ti.bought;
                    o["v"] = ti.value;
                    // The preference is stored as an integer.
                    o["p"] = Convert.ToInt32(ti.preference);
                    its.Add(o);
                }
                t["items"] = its;
                j["trader"] = t;
            }

            // Whether the corpse has already made its comment, so it does not repeat.
            CorpseScript cs = be.GetComponent<CorpseScript>();
            // seen is written only when the didComment field was found by reflection.
            if (cs != null && CorpseComment != null) j["seen"] = (bool)CorpseComment.GetValue(cs);

            return j;
        }

        /// <summary>
        /// Both fields are looked up by name once, when the class is first used.
        /// </summary>
        private static readonly FieldInfo BlocksField = AccessTools.Field(typeof(WorldGeneration), "worldBlocks");
        private static readonly FieldInfo CorpseComment = AccessTools.Field(typeof(CorpseScript), "didComment");
    }

    /// <summary>A spawned object and the data it was spawned from.</summary>
    internal class Spawned { public GameObject Go; public JObject Data; }
}
