/*
 * Turns a placed GameObject into a short string naming where its prefab lives, and turns such a
 * string back into the prefab. There are three forms: "R:" plus a Resources path; "C:" plus a root
 * key, a bar and slash-separated child indices inside that root; or "N:" plus a bare name.
 * ForBuilding and ForSpawn search the prefabs returned by Roots, which is built once and reused,
 * and ForBuilding memoizes its answers in cache. Load reads the prefix and walks or looks up the
 * prefab.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace SaveAnywhere
{
    internal static class Prefabs
    {
        static readonly string[] Folders = { "Structures", "Special" };
        static readonly string[] ExtraRoots = { "Lifepod", "BioContainer", "LifepodStart" };
        static List<KeyValuePair<string, GameObject>> roots;
        static readonly Dictionary<string, string> cache = new Dictionary<string, string>();
        static Dictionary<string, GameObject> assetsByName;

        public static string BaseName(string name)
        {
            // Example: "Door (Clone)(Clone)" loses one suffix per pass, and TrimEnd drops the
            // space, giving "Door".
            string n = name;
            // Strip any trailing "(Clone)" suffixes.
            while (n.EndsWith("(Clone)")) n = n.Substring(0, n.Length - 7).TrimEnd();
            return n.Trim();
        }

        static List<KeyValuePair<string, GameObject>> Roots()
        {
            // Built on the first call and kept afterwards. Keys are Resources paths such as
            // "Structures/" plus the prefab name, so Load can reload a root from its key.
            if (roots != null) return roots;
            roots = new List<KeyValuePair<string, GameObject>>();
            foreach (string f in Folders)
                foreach (GameObject p in Resources.LoadAll<GameObject>(f))
                    roots.Add(new KeyValuePair<string, GameObject>(f + "/" + p.name, p));
            foreach (string r in ExtraRoots)
            {
                GameObject p = Resources.Load<GameObject>(r);
                if (p != null) roots.Add(new KeyValuePair<string, GameObject>(r, p));
            }
            return roots;
        }

        /// <summary>
        /// Depth-first search of the descendants of t, never t itself. path holds the child index
        /// at each level and, on success, leads to the first match in visiting order. A dead branch
        /// pops its index before the next sibling is tried.
        /// </summary>
        static bool FindChild(Transform t, Func<Transform, bool> match, List<int> path)
        {
            for (int i = 0; i < t.childCount; i++)
            {
                Transform c = t.GetChild(i);
                path.Add(i);
                if (match(c)) return true;
                if (FindChild(c, match, path)) return true;
                path.RemoveAt(path.Count - 1);
            }
            return false;
        }

        /// <summary>
        /// Returns the reference for the first match in the first root that has one, or null.
        /// </summary>
        static string SearchRoots(Func<Transform, bool> match)
        {
            foreach (KeyValuePair<string, GameObject> r in Roots())
            {
                List<int> path = new List<int>();
                if (FindChild(r.Value.transform, match, path))
                    return ("C:" + r.Key + "|" + string.Join("/", path.Select(x => x.ToString()).ToArray()));
            }
            return null;
        }

        /// <summary>
        /// Adds the base names of descendants down to depth levels, each parent before its
        /// children; depth 3 reaches great-grandchildren.
        /// </summary>
        static void CollectNames(Transform t, int depth, List<string> into)
        {
            if (depth <= 0) return;
            for (int i = 0; i < t.childCount; i++)
            {
                Transform c = t.GetChild(i);
                into.Add(BaseName(c.name));
                CollectNames(c, depth - 1, into);
            }
        }

        /// <summary>
        /// Compares two subtrees as multisets of names: each shared name scores 2, each unpartnered
        /// candidate name costs 1 and each leftover instance name costs 0.5. Example: instance
        /// A,B,C against candidate A,B,D gives 2 matches, 1 miss and C left over, so 4 - 1 - 0.5 =
        /// 2.5.
        /// </summary>
        static float Similarity(List<string> inst, Transform cand)
        {
            List<string> cn = new List<string>();
            CollectNames(cand, 3, cn);
            List<string> pool = new List<string>(inst);
            int match = 0, miss = 0;
            foreach (string n in cn)
            {
                int idx = pool.IndexOf(n);
                if (idx >= 0) { match++; pool.RemoveAt(idx); }
                else miss++;
            }
            return match * 2f - miss - pool.Count * 0.5f;
        }

        /// <summary>
        /// Like FindChild, but records every matching descendant with its C: reference instead of
        /// stopping at the first.
        /// </summary>
        static void FindAll(Transform t, Func<Transform, bool> match, List<int> path, string rootKey, List<KeyValuePair<string, Transform>> into)
        {
            for (int i = 0; i < t.childCount; i++)
            {
                Transform c = t.GetChild(i);
                path.Add(i);
                if (match(c))
                    into.Add(new KeyValuePair<string, Transform>(
                        "C:" + rootKey + "|" + string.Join("/", path.Select(x => x.ToString()).ToArray()), c));
                FindAll(c, match, path, rootKey, into);
                path.RemoveAt(path.Count - 1);
            }
        }

        /// <summary>
        /// A prefab node matches when it has the same base name and a BuildingEntity whose id
        /// equals the instance's, if that id is not null. Among the matching nodes, the one with
        /// the most similar subtree wins.
        /// </summary>
        public static string ForBuilding(GameObject go)
        {
            string name = BaseName(go.name);
            BuildingEntity be = go.GetComponent<BuildingEntity>();
            string beId = be != null ? be.id : null;
            List<string> inst = new List<string>();
            CollectNames(go.transform, 3, inst);
            // Cache key includes the subtree signature
            string key = name + "|" + beId + "|" + string.Join(",", inst.OrderBy(x => x).ToArray());
            string cached;
            if (cache.TryGetValue(key, out cached)) return cached;

            Func<Transform, bool> match = c => c.name == name &&
                (c.GetComponent<BuildingEntity>() is var cbe && cbe != null && (beId == null || cbe.id == beId));

            List<KeyValuePair<string, Transform>> cands = new List<KeyValuePair<string, Transform>>();

            string[] direct = { name, "Special/" + name, "Structures/" + name };
            // At most one direct Resources path is added. Because it comes first, it wins ties,
            // since later candidates must score strictly higher.
            foreach (string dr in direct)
            {
                GameObject g = Resources.Load<GameObject>(dr);
                if (g != null && match(g.transform)) { cands.Add(new KeyValuePair<string, Transform>("R:" + dr, g.transform)); break; }
            }
            foreach (KeyValuePair<string, GameObject> r in Roots())
                FindAll(r.Value.transform, match, new List<int>(), r.Key, cands);

            string best = null;
            float bestSim = float.MinValue;
            foreach (KeyValuePair<string, Transform> cd in cands)
            {
                float s = Similarity(inst, cd.Value);
                if (s > bestSim) { bestSim = s; best = cd.Key; }
            }
            // Fall back to the base name
            if (best == null) best = "N:" + name;
            // Fallback answers are cached as well, so the same key is not searched again.
            cache[key] = best;
            return best;
        }

        /// <summary>
        /// Looks for a DOSPAWN node whose children match the instance's children one for one, in
        /// order. Instance children are compared by base name, node children by raw name, and a
        /// childless instance matches any childless DOSPAWN node.
        /// </summary>
        public static string ForSpawn(GameObject go)
        {
            Transform src = go.transform;
            return SearchRoots(c => c.name.StartsWith("DOSPAWN") && c.childCount == src.childCount &&
                Enumerable.Range(0, c.childCount).All(i => BaseName(src.GetChild(i).name) == c.GetChild(i).name));
        }

        // Prefab for a stored C:/R:/N: reference, or null
        public static GameObject Load(string res)
        {
            // Anything shorter than three characters cannot hold both a prefix and a value.
            if (string.IsNullOrEmpty(res) || res.Length < 3) return null;
            string rest = res.Substring(2);
            if (res.StartsWith("R:")) return Resources.Load<GameObject>(rest);
            if (res.StartsWith("C:"))
            {
                int bar = rest.IndexOf('|');
                GameObject r = Resources.Load<GameObject>(rest.Substring(0, bar));
                if (r == null) return null;
                Transform t = r.transform;
                string path = rest.Substring(bar + 1);
                // An empty index path means the root prefab itself; an index past the child count
                // yields null.
                if (path.Length > 0)
                    foreach (string seg in path.Split('/'))
                    {
                        int i = int.Parse(seg);
                        if (i >= t.childCount) return null;
                        t = t.GetChild(i);
                    }
                return t.gameObject;
            }
            if (res.StartsWith("N:"))
            {
                // index loaded building assets by name, then fall back to a full Resources.LoadAll
                if (assetsByName == null)
                {
                    // Built once from every loaded GameObject outside any scene that has a
                    // BuildingEntity, keeping the first one per name. Assets loaded later are only
                    // reached through the LoadAll fallback, which adds its hit here.
                    assetsByName = new Dictionary<string, GameObject>();
                    foreach (GameObject o in Resources.FindObjectsOfTypeAll<GameObject>())
                        if (!o.scene.IsValid() && o.GetComponent<BuildingEntity>() != null && !assetsByName.ContainsKey(o.name))
                            assetsByName[o.name] = o;
                }
                GameObject hit;
                if (assetsByName.TryGetValue(rest, out hit)) return hit;
                foreach (GameObject o in Resources.LoadAll<GameObject>(""))
                    if (o.name == rest && o.GetComponent<BuildingEntity>() != null) { assetsByName[rest] = o; return o; }
            }
            return null;
        }
    }
}
