/*
 * Keeps numbered save slots beside the game's own save. Each slot file is a gzip snapshot holding
 * the game's save bytes, a JSON meta block and the world's block and fluid grids, and slots.json
 * lists what each slot holds. Store writes a snapshot and its entry, Import does the same for a
 * downloaded file, and Use copies a slot back into the game's files and records the run and manual
 * slot in PlayerPrefs. RunType and LayerArt supply the preset label and layer picture for a slot
 * card. Every change to the list reads the whole index, edits it, and writes it all back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace SaveAnywhere
{
    /// <summary>
    /// One entry of slots.json. Art starts at -1, which LayerArt.Get treats as having no picture.
    /// </summary>
    internal class SlotInfo
    {
        public int Slot;
        public string Run;
        public DateTime SavedAt;
        public bool Auto;
        public int Layer;
        public float RunTime;
        public string Hash;
        public int Character;
        public string RunType;
        public int Art = -1;
    }

    // Which of the game's own run presets these settings are. Anything it doesn't
    // recognise is just a custom run.
    internal static class RunType
    {
        // "10" stored as text and 10 stored as a number are the same wherever the game
        // wrote them, so comparing values any other way reports the presets as modified
        private static bool Same(object a, object b)
        {
            // Two nulls count as equal, but a null never matches a value.
            if (a == null || b == null) return a == b;
            string sa = Convert.ToString(a, CultureInfo.InvariantCulture);
            string sb = Convert.ToString(b, CultureInfo.InvariantCulture);
            if (string.Equals(sa, sb, StringComparison.OrdinalIgnoreCase)) return true;
            double da, db;
            // For example, "0.10" and 0.1 give different strings, "0.10" and "0.1", but both parse
            // to 0.1, so they still count as the same.
            return double.TryParse(sa, NumberStyles.Float, CultureInfo.InvariantCulture, out da)
                && double.TryParse(sb, NumberStyles.Float, CultureInfo.InvariantCulture, out db)
                && Math.Abs(da - db) < 0.0001;
        }

        /// <summary>
        /// Each preset is laid over the "normal" preset's values and then checked key by key
        /// against the live settings. Keys the run doesn't have are ignored, so the first preset in
        /// list order that nothing contradicts wins. Returns "" when there are no run settings or
        /// the check fails.
        /// </summary>
        public static string Current()
        {
            try
            {
                var run = WorldGeneration.runSettings;
                if (run == null) return "";
                var normal = RunSettings.GetPreset("normal").presetValues;
                foreach (RunSettingsPreset preset in RunSettings.presets)
                {
                    // A fresh copy for each preset, so overlaying one preset never alters the
                    // normal values used for the next.
                    Dictionary<string, object> full = new Dictionary<string, object>(normal);
                    foreach (var kv in preset.presetValues) full[kv.Key] = kv.Value;
                    bool match = true;
                    foreach (var kv in full)
                    {
                        object v;
                        if (run.TryGetValue(kv.Key, out v) && !Same(v, kv.Value)) { match = false; break; }
                    }
                    if (match) return Label(preset.presetName);
                }
                return "Custom";
            }
            catch (Exception e) { Plugin.Log.LogWarning("Couldn't work out the run type: " + e.Message); return ""; }
        }

        private static string Label(string preset)
        {
            try
            {
                string l = Locale.GetOther("preset" + preset);
                // The locale lookup is only trusted when it returns something other than the key
                // it was given.
                if (!string.IsNullOrEmpty(l) && l != "preset" + preset) return l;
            }
            catch (Exception) { }
            // Otherwise the preset's own name is shown with its first letter raised, e.g. "hard"
            // becomes "Hard".
            return char.ToUpper(preset[0]) + preset.Substring(1);
        }
    }

    // A picture of each layer, taken from the game itself the first time a world is seen,
    // and kept as plain pngs so the slot cards can show the real art.
    internal static class LayerArt
    {
        /// <summary>
        /// Textures already decoded this session. Missing remembers indexes with no usable png, so
        /// Get doesn't go to disk for them on every frame.
        /// </summary>
        private static readonly Dictionary<int, Texture2D> loaded = new Dictionary<int, Texture2D>();
        private static readonly HashSet<int> missing = new HashSet<int>();
        /// <summary>
        /// Set on the first look at a finished world and never cleared, so the capture runs once
        /// per session.
        /// </summary>
        private static bool captured;

        private static string Dir { get { return Paths.Dir + "\\SaveAnywhere\\art"; } }

        // the index the slot card uses, which is what Slots.Art stores
        public static int CurrentIndex(WorldGeneration w)
        {
            if (w == null) return -1;
            // A normal world uses its biome depth as the index, and any biome override uses 11.
            if (w.biomeOverride == WorldGeneration.OverrideSceneType.none) return w.biomeDepth;
            return 11;
        }

        /// <summary>
        /// Meant to be called repeatedly. It waits until a world exists and has finished
        /// generating, then writes every layer sprite that isn't already on disk. Existing pngs are
        /// never overwritten.
        /// </summary>
        public static void Tick()
        {
            if (captured) return;
            WorldGeneration w = WorldGeneration.world;
            if (w == null || w.generatingWorld || !w.worldExists) return;
            captured = true; // only one look, even if there are no pictures

            Sprite[] pics = w.layerGenerationImages;
            if (pics == null) return;
            try { Directory.CreateDirectory(Dir); }
            catch (Exception e) { Plugin.Log.LogWarning("Couldn't make the layer art folder: " + e.Message); return; }

            int saved = 0;
            for (int i = 0; i < pics.Length; i++)
            {
                string file = Dir + "\\layer" + i + ".png";
                if (pics[i] == null || File.Exists(file)) continue;
                try
                {
                    Texture2D tex = Grab(pics[i], 480);
                    File.WriteAllBytes(file, tex.EncodeToPNG());
                    UnityEngine.Object.Destroy(tex);
                    // Clearing an earlier miss lets Get load the new file straight away instead of
                    // returning null.
                    missing.Remove(i);
                    saved++;
                }
                catch (Exception e) { Plugin.Log.LogWarning("Couldn't save the art for layer image " + i + ": " + e.Message); }
            }
            if (saved > 0) Plugin.Log.LogInfo("Saved " + saved + " layer pictures for the save slot cards.");
        }

        // the sprite's own bit of its sheet, shrunk to a sensible size
        private static Texture2D Grab(Sprite sp, int maxW)
        {
            // Only the sprite's own rectangle of its sheet is copied. The Blit scale and offset
            // are that rectangle's size and position as fractions of the whole texture.
            Texture src = sp.texture;
            Rect r = sp.textureRect;
            // Only shrinks, never enlarges. For example, a 960x540 rectangle with maxW 480 gives k
            // = 0.5 and a 480x270 copy, while a 300-wide rectangle keeps k = 1.
            float k = Mathf.Min(1f, maxW / r.width);
            int w = Mathf.Max(1, Mathf.RoundToInt(r.width * k));
            int h = Mathf.Max(1, Mathf.RoundToInt(r.height * k));
            RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(src, rt, new Vector2(r.width / src.width, r.height / src.height), new Vector2(r.x / src.width, r.y / src.height));
            // ReadPixels reads from the active render texture, so rt is made active just for the
            // copy and the previous target is put back afterwards.
            RenderTexture was = RenderTexture.active;
            RenderTexture.active = rt;
            Texture2D copy = new Texture2D(w, h, TextureFormat.RGBA32, false);
            copy.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            copy.Apply();
            RenderTexture.active = was;
            RenderTexture.ReleaseTemporary(rt);
            return copy;
        }

        public static Texture2D Get(int index)
        {
            // A negative index, such as the default Art of -1, means no picture.
            if (index < 0) return null;
            Texture2D t;
            // A texture Unity has destroyed compares equal to null, so it falls through and is
            // loaded again from disk.
            if (loaded.TryGetValue(index, out t) && t != null) return t;
            if (missing.Contains(index)) return null;

            string file = Dir + "\\layer" + index + ".png";
            try
            {
                if (!File.Exists(file)) { missing.Add(index); return null; }
                // LoadImage resizes this 2x2 placeholder to the png's real size.
                t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!t.LoadImage(File.ReadAllBytes(file))) { missing.Add(index); return null; }
                t.wrapMode = TextureWrapMode.Clamp;
                loaded[index] = t;
                return t;
            }
            catch (Exception) { missing.Add(index); return null; }
        }

        // lets files that were missing before be looked for again
        public static void ForgetMissing() { missing.Clear(); }
    }

    /// <summary>
    /// Write produces this layout inside gzip, and Read expects it: the magic string, the hash, the
    /// save length and bytes, the meta JSON, W and H, then W*H ushort blocks and W*H fluid bytes.
    /// Strings carry BinaryWriter's length prefix.
    /// </summary>
    internal class Snapshot
    {
        private const string Magic = "SAVEANYWHERE1";

        public string Hash;
        public byte[] SaveBytes;
        public JObject Meta;
        public int W, H;
        public ushort[,] Blocks;
        public byte[,] Fluid;

        /// <summary>
        /// Throws if the meta has no "depth".
        /// </summary>
        public int Depth { get { return (int)Meta["depth"]; } }

        /// <summary>
        /// Gives the lowercase hex SHA-1 of the bytes, 40 characters long. It identifies a save's
        /// contents for FindByHash and the cheat-flag cache.
        /// </summary>
        public static string HashOf(byte[] data)
        {
            using (var sha = System.Security.Cryptography.SHA1.Create())
            {
                byte[] h = sha.ComputeHash(data);
                var sb = new System.Text.StringBuilder();
                for (int i = 0; i < h.Length; i++) sb.Append(h[i].ToString("x2"));
                return sb.ToString();
            }
        }

        public void Write(string path)
        {
            // The snapshot is written to a .tmp file and only then moved into place, so a write
            // that fails partway leaves the old slot file untouched.
            string tmp = path + ".tmp";
            using (FileStream fs = File.Create(tmp))
            using (var gz = new System.IO.Compression.GZipStream(fs, System.IO.Compression.CompressionMode.Compress))
            using (var bw = new BinaryWriter(gz))
            {
                bw.Write(Magic);
                bw.Write(Hash);
                bw.Write(SaveBytes.Length);
                bw.Write(SaveBytes);
                bw.Write(Meta.ToString(Formatting.None));
                bw.Write(W);
                bw.Write(H);
                // BlockCopy copies each grid's raw memory, two bytes per block. For example, W =
                // 100 and H = 50 writes 10000 block bytes and 5000 fluid bytes, and Read fills the
                // grids back in the same order.
                var blockBytes = new byte[W * H * 2];
                Buffer.BlockCopy(Blocks, 0, blockBytes, 0, blockBytes.Length);
                bw.Write(blockBytes);
                var fluidBytes = new byte[W * H];
                Buffer.BlockCopy(Fluid, 0, fluidBytes, 0, fluidBytes.Length);
                bw.Write(fluidBytes);
            }
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        // just the game's save file out of ours, without rebuilding the world
        public static byte[] ReadSaveBytes(string path)
        {
            using (FileStream fs = File.OpenRead(path))
            using (var gz = new System.IO.Compression.GZipStream(fs, System.IO.Compression.CompressionMode.Decompress))
            using (var br = new BinaryReader(gz))
            {
                // Returns null for a file without the magic. The hash is read and discarded to
                // reach the save bytes, and the world grids are never decompressed.
                if (br.ReadString() != Magic) return null;
                br.ReadString();
                return br.ReadBytes(br.ReadInt32());
            }
        }

        public static Snapshot Read(string path)
        {
            using (FileStream fs = File.OpenRead(path))
            using (var gz = new System.IO.Compression.GZipStream(fs, System.IO.Compression.CompressionMode.Decompress))
            using (var br = new BinaryReader(gz))
            {
                if (br.ReadString() != Magic) return null;
                var s = new Snapshot();
                s.Hash = br.ReadString();
                s.SaveBytes = br.ReadBytes(br.ReadInt32());
                s.Meta = JObject.Parse(br.ReadString());
                s.W = br.ReadInt32();
                s.H = br.ReadInt32();
                // The copy uses however many bytes ReadBytes actually returned, so a short stream
                // leaves the rest of the grid zero.
                var blockBytes = br.ReadBytes(s.W * s.H * 2);
                s.Blocks = new ushort[s.W, s.H];
                Buffer.BlockCopy(blockBytes, 0, s.Blocks, 0, blockBytes.Length);
                var fluidBytes = br.ReadBytes(s.W * s.H);
                s.Fluid = new byte[s.W, s.H];
                Buffer.BlockCopy(fluidBytes, 0, s.Fluid, 0, fluidBytes.Length);
                return s;
            }
        }
    }

    internal static class Slots
    {
        /// <summary>
        /// Sits outside the 1 to 10 range that Count allows for manual slots.
        /// </summary>
        public const int AutoSlot = 11;

        private static string Dir { get { return Paths.Dir + "\\SaveAnywhere"; } }
        private static string IndexPath { get { return Dir + "\\slots.json"; } }

        /// <summary>
        /// Kept in PlayerPrefs so it survives restarts. A null value is stored as "".
        /// </summary>
        public static string CurrentRun
        {
            get { return PlayerPrefs.GetString("saveanywhere_run", ""); }
            set { PlayerPrefs.SetString("saveanywhere_run", value ?? ""); PlayerPrefs.Save(); }
        }

        public static string PathOf(int slot) { return Dir + "\\slot" + slot + ".sav"; }

        /// <summary>
        /// The configured count, held between 1 and 10.
        /// </summary>
        public static int Count { get { return Mathf.Clamp(Plugin.SlotCount.Value, 1, 10); } }

        public static string Name(int slot)
        {
            if (slot == AutoSlot) return "the auto-save slot";
            return "slot " + slot;
        }

        // what a given slot's own manual number is, so the right one gets cleaned up when it's replaced
        public static int ManualFor(int slot, string run)
        {
            // For the auto slot, this picks the newest manual slot saved for the same run. It
            // gives 0 when there is none or the run is empty.
            if (slot != AutoSlot) return slot;
            SlotInfo manual = LoadIndex().Where(x => x.Slot != AutoSlot && x.Run == run && !string.IsNullOrEmpty(run))
                                         .OrderByDescending(x => x.SavedAt).FirstOrDefault();
            return manual == null ? 0 : manual.Slot;
        }

        public static List<SlotInfo> LoadIndex()
        {
            var list = new List<SlotInfo>();
            try
            {
                if (!File.Exists(IndexPath)) return list;
                foreach (var it in JArray.Parse(File.ReadAllText(IndexPath)))
                {
                    // An entry that can't be read is skipped, so the rest are still listed and
                    // kept when the list is written back.
                    try
                    {
                        var s = new SlotInfo();
                        s.Slot = (int)it["slot"];
                        s.Run = (string)it["run"];
                        // "at" holds DateTime ticks, as SaveIndex writes them.
                        s.SavedAt = new DateTime((long)it["at"]);
                        s.Auto = (bool)it["auto"];
                        s.Layer = (int)it["layer"];
                        s.RunTime = (float)it["time"];
                        s.Hash = (string)it["hash"];
                        s.Character = (int)it["char"];
                        s.RunType = it["type"] != null ? (string)it["type"] : null;
                        // Entries written without "art" fall back to Layer - 1, the same mapping
                        // Import uses. For example, layer 3 gives art 2.
                        s.Art = it["art"] != null ? (int)it["art"] : s.Layer - 1;
                        // Entries whose slot file is gone are dropped here. Since every writer
                        // saves what LoadIndex returned, they also leave slots.json on its next
                        // write.
                        if (File.Exists(PathOf(s.Slot))) list.Add(s);
                    }
                    catch (Exception e) { Plugin.Log.LogWarning("Skipped an entry of the save slot list: " + e.Message); }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Couldn't read the save slot list: " + e.Message); }
            return list;
        }

        private static void SaveIndex(List<SlotInfo> list)
        {
            var arr = new JArray();
            foreach (var s in list)
            {
                var o = new JObject();
                o["slot"] = s.Slot; o["run"] = s.Run; o["at"] = s.SavedAt.Ticks;
                o["auto"] = s.Auto; o["layer"] = s.Layer; o["time"] = s.RunTime; o["hash"] = s.Hash;
                o["char"] = s.Character;
                // The type is left out when null, so LoadIndex reads it back as null.
                if (s.RunType != null) o["type"] = s.RunType;
                o["art"] = s.Art;
                arr.Add(o);
            }
            Directory.CreateDirectory(Dir);
            File.WriteAllText(IndexPath, arr.ToString(Formatting.None));
        }

        /// <summary>
        /// 0 means no manual slot has been chosen. Use, DeleteRun and Delete all keep it up to
        /// date.
        /// </summary>
        public static int CurrentSlot
        {
            get { return PlayerPrefs.GetInt("saveanywhere_slot", 0); }
            set { PlayerPrefs.SetInt("saveanywhere_slot", value); PlayerPrefs.Save(); }
        }

        // the manual slot this run is using, reusing the one already in use if there is one
        public static int PickManualSlot()
        {
            int cur = CurrentSlot;
            // A manual slot already in use by this run is kept.
            if (cur > 0 && cur != AutoSlot) return cur;

            // Otherwise the lowest free number from 1 to Count is taken. For example, with Count 3
            // and slots 1 and 3 taken, slot 2 is picked.
            List<SlotInfo> all = LoadIndex();
            for (int i = 1; i <= Count; i++)
                if (!all.Any(x => x.Slot == i)) return i;
            return 0; // everything full
        }

        public static int FindByHash(string hash)
        {
            SlotInfo s = LoadIndex().FirstOrDefault(x => x.Hash == hash);
            // Gives 0 when no listed slot holds this save.
            return s == null ? 0 : s.Slot;
        }

        public static void Store(Snapshot snap, int slot, bool auto, int layer, float runTime, int character, string runType, int art)
        {
            Directory.CreateDirectory(Dir);
            string run = CurrentRun;

            var all = LoadIndex();
            // The index is only written after the snapshot file is, so if Write throws, slots.json
            // stays exactly as it was.
            all.RemoveAll(x => x.Slot == slot);
            snap.Write(PathOf(slot));

            var info = new SlotInfo
            {
                Slot = slot, Run = run, SavedAt = DateTime.Now, Auto = auto,
                Layer = layer, RunTime = runTime, Hash = snap.Hash,
                Character = character, RunType = runType, Art = art
            };
            all.Add(info);
            SaveIndex(all);
            Plugin.Log.LogInfo("Saved into " + Name(slot) + ". Marked as cheated by the game: " + CheatFlag.OfBytes(snap.SaveBytes));
        }

        // A save that came from the website. It is only given the slot if it reads as
        // one of ours. Returns true on success.
        public static bool Import(int slot, byte[] data, string metaJson)
        {
            Directory.CreateDirectory(Dir);
            // The download goes to a .cloud file first and replaces the slot only once
            // Snapshot.Read accepts it, so a bad download never touches the existing slot.
            string tmp = PathOf(slot) + ".cloud";
            Snapshot snap = null;
            try
            {
                File.WriteAllBytes(tmp, data);
                snap = Snapshot.Read(tmp);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Downloaded save couldn't be read: " + e.Message); }
            if (snap == null) { TryDelete(tmp); return false; }

            JObject m;
            // Meta that is missing or can't be parsed becomes an empty object, so every field
            // below falls back to the snapshot or a default.
            try { m = string.IsNullOrEmpty(metaJson) ? new JObject() : Cloud.Json(metaJson); }
            catch (Exception) { m = new JObject(); }

            var info = new SlotInfo
            {
                Slot = slot,
                Run = (string)m["runId"]
            };
            // The run id comes from the meta, or failing that from the snapshot's own "run" value.
            if (string.IsNullOrEmpty(info.Run) && snap.Meta["run"] != null) info.Run = (string)snap.Meta["run"];
            // A savedAt that parses is converted to local time. Anything else becomes the time of
            // import.
            info.SavedAt = m["savedAt"] != null && DateTime.TryParse((string)m["savedAt"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime dt)
                ? dt.ToLocalTime() : DateTime.Now;
            // Rebuilding from Ticks gives an Unspecified kind, the same as LoadIndex produces from
            // stored ticks.
            info.SavedAt = new DateTime(info.SavedAt.Ticks);
            info.Auto = slot == AutoSlot;
            int num;
            // Without a layer in the meta, it is Depth + 1, and Art below is Layer - 1. For
            // example, depth 2 gives layer 3 and art 2.
            info.Layer = m["layer"] != null && int.TryParse(m["layer"].ToString(), out num) ? num : snap.Depth + 1;
            // Only whole numbers are accepted here; any other text gives 0.
            info.RunTime = m["runTime"] != null && int.TryParse(m["runTime"].ToString(), out num) ? num : 0;
            info.Character = m["character"] != null && int.TryParse(m["character"].ToString(), out num) ? num : 0;
            info.RunType = (string)m["runType"];
            info.Hash = snap.Hash;
            info.Art = info.Layer - 1;

            var all = LoadIndex();
            all.RemoveAll(x => x.Slot == slot);
            // The old slot file is deleted first because File.Move won't replace an existing file.
            TryDelete(PathOf(slot));
            File.Move(tmp, PathOf(slot));
            all.Add(info);
            SaveIndex(all);
            return true;
        }

        public static void DeleteRun(string run)
        {
            // what the website has for the run goes first
            Cloud.DeleteForRun(run, 0);
            var all = LoadIndex();
            // ToList takes a copy, so removing entries from all doesn't disturb the loop.
            foreach (var s in all.Where(x => x.Run == run).ToList())
            {
                TryDelete(PathOf(s.Slot));
                all.Remove(s);
            }
            SaveIndex(all);
            // With no current slot, the next PickManualSlot looks for a free slot again.
            CurrentSlot = 0;
        }

        // one slot, without touching anything else
        public static void Delete(int slot)
        {
            // The entry is looked up before removal so its run can be passed to Cloud.
            var e = LoadIndex().FirstOrDefault(x => x.Slot == slot);
            if (e != null) Cloud.DeleteForRun(e.Run, slot);
            if (CurrentSlot == slot) CurrentSlot = 0;
            var all = LoadIndex();
            TryDelete(PathOf(slot));
            all.RemoveAll(x => x.Slot == slot);
            SaveIndex(all);
        }

        public static bool Use(SlotInfo s)
        {
            try
            {
                Snapshot snap = Snapshot.Read(PathOf(s.Slot));
                if (snap == null) return false;
                // The game's save is overwritten with the slot's save bytes, and the whole slot
                // file is copied to Paths.Snap.
                File.WriteAllBytes(Paths.Save, snap.SaveBytes);
                File.Copy(PathOf(s.Slot), Paths.Snap, true);
                // the run and the manual slot this save belongs to
                CurrentRun = s.Run;
                // Loading the auto slot records the run's newest manual slot, so later manual
                // saves go there rather than into the auto slot.
                CurrentSlot = ManualFor(s.Slot, s.Run);
                return true;
            }
            catch (Exception e) { Plugin.Log.LogError("Couldn't use save slot " + s.Slot + ": " + e); return false; }
        }

        /// <summary>
        /// A file that can't be deleted is silently left in place.
        /// </summary>
        private static void TryDelete(string p)
        {
            try { if (File.Exists(p)) File.Delete(p); }
            catch (Exception) { }
        }
    }
}
