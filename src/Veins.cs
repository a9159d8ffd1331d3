/*
 * Keeps the shape of veins and ropes across a save. Capture writes a sprite's colour ("vc"), its
 * size for non-Simple draw modes ("vs"), a Climbable's points as flat x,y pairs ("vp") and its
 * downward velocity ("vd") into the given JObject, and Apply reads the same keys back. Repair
 * finds Climbables with no usable points, rebuilds them from raycasts against the Ground layer and
 * adds each rebuilt one to Climbable.allClimbables.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace SaveAnywhere
{
    internal static class Veins
    {
        static bool IsVein(GameObject g) { return g != null && g.name.StartsWith("vein"); }
        static bool IsClimbRope(GameObject g) { return g != null && g.name.StartsWith("climbingrope"); }
        static bool IsCaveRope(GameObject g) { return g != null && (g.name.StartsWith("sandvinerope") || g.name.StartsWith("mushroomrope")); }

        static void Register(Climbable cl)
        {
            // Creates the shared list when it is null, and adds cl only once.
            if (Climbable.allClimbables == null) Climbable.allClimbables = new List<Climbable>();
            if (!Climbable.allClimbables.Contains(cl)) Climbable.allClimbables.Add(cl);
        }

        public static void Capture(GameObject g, JObject o)
        {
            if (IsVein(g) || IsCaveRope(g))
            {
                SpriteRenderer sr = g.GetComponent<SpriteRenderer>();
                if (sr != null)
                {
                    Color c = sr.color;
                    o["vc"] = new JArray(c.r, c.g, c.b, c.a);
                    // Size is kept only for non-Simple draw modes, where it sets the drawn
                    // dimensions.
                    if (sr.drawMode != SpriteDrawMode.Simple)
                        o["vs"] = new JArray(sr.size.x, sr.size.y);
                }
            }
            Climbable cl = g.GetComponent<Climbable>();
            // Fewer than two points are not stored, so such objects come back without "vp", which
            // is the case Repair rebuilds.
            if (cl != null && cl.points != null && cl.points.Count >= 2)
            {
                JArray pts = new JArray();
                foreach (Vector2 p in cl.points) { pts.Add(p.x); pts.Add(p.y); }
                o["vp"] = pts;
                o["vd"] = cl.downwardsVelocity;
            }
        }

        public static void Apply(GameObject g, JObject o)
        {
            if (IsVein(g) || IsCaveRope(g))
            {
                SpriteRenderer sr = g.GetComponent<SpriteRenderer>();
                JArray c = o["vc"] as JArray;
                // Each part is restored only when its array has the expected length; otherwise the
                // current value stays.
                if (sr != null && c != null && c.Count == 4)
                    sr.color = new Color((float)c[0], (float)c[1], (float)c[2], (float)c[3]);
                JArray sz = o["vs"] as JArray;
                if (sr != null && sz != null && sz.Count == 2)
                    sr.size = new Vector2((float)sz[0], (float)sz[1]);
            }
            Climbable cl = g.GetComponent<Climbable>();
            JArray pts = o["vp"] as JArray;
            if (cl != null && pts != null && pts.Count >= 4)
            {
                List<Vector2> loaded = new List<Vector2>();
                // Values are read in x,y pairs and an odd trailing value is dropped, so 5 values
                // give 2 points.
                for (int i = 0; i + 1 < pts.Count; i += 2) loaded.Add(new Vector2((float)pts[i], (float)pts[i + 1]));
                cl.points = loaded;
                // The velocity is only restored together with points.
                if (o["vd"] != null) cl.downwardsVelocity = (float)o["vd"];
                // The total length is derived from the points, so it must be recomputed after they
                // are replaced.
                cl.CalculateTotalLength();
                // stretch the rope's sprite child to the restored length
                if (IsClimbRope(g) && g.transform.childCount > 0)
                    g.transform.GetChild(0).localScale = new Vector2(1f, Vector2.Distance(loaded[loaded.Count - 1], loaded[0]) / 25f);
            }
        }

        // Older saves can hold climbables without points; rebuild them from the surrounding terrain.
        public static void Repair()
        {
            // Pushes current transform positions to the physics scene so the raycasts below see
            // them.
            Physics2D.SyncTransforms();
            int ground = LayerMask.GetMask("Ground");
            int fixedVeins = 0;
            var vines = Component.FindObjectsOfType<Climbable>();
            foreach (Climbable c in vines)
            {
                if (c == null) continue;
                // Only climbables with fewer than 2 points need rebuilding
                if (c.points != null && c.points.Count >= 2) continue;

                // Veins: span between the ground above and below
                if (IsVein(c.gameObject))
                {
                    // p keeps the original position: the vein is moved to the middle of the gap,
                    // but its points use p.x with the hit heights.
                    Vector2 p = c.transform.position;
                    RaycastHit2D up = Physics2D.Raycast(p, Vector2.up, WorldGeneration.CHUNKSIZE * 4, ground);
                    RaycastHit2D down = Physics2D.Raycast(p, Vector2.down, WorldGeneration.CHUNKSIZE * 4, ground);
                    if (!up || !down) continue;
                    c.transform.position = new Vector3(c.transform.position.x, (up.point.y + down.point.y) * 0.5f, c.transform.position.z);
                    SpriteRenderer sr = c.GetComponent<SpriteRenderer>();
                    // Example: a floor at 0 and a ceiling at 6 centre the vein at 3 with a sprite
                    // 5 high. Gaps under 1.5 get the minimum height of 0.5.
                    if (sr != null) sr.size = new Vector2(2f, Mathf.Max(0.5f, Mathf.Abs(up.point.y - down.point.y) - 1f));
                    c.points = new List<Vector2> { new Vector2(p.x, down.point.y), new Vector2(p.x, up.point.y) };
                    // Narrower veins slide faster: an x scale of 0.5 or less gives 5, 0.75 gives
                    // 2.5 and 1 or more gives 0.
                    c.downwardsVelocity = (1f - Mathf.Clamp(c.transform.localScale.x, 0.5f, 1f)) * 10f;
                    c.CalculateTotalLength();
                    Register(c);
                    fixedVeins++;
                    continue;
                }

                // Climbing ropes: hang down to the ground, at most 25 units
                if (IsClimbRope(c.gameObject))
                {
                    Vector2 p = c.transform.position;
                    RaycastHit2D down = Physics2D.Raycast(p, Vector2.down, 25f, ground);
                    // With no ground within 25 units, the rope hangs its full 25. Ground 10 below
                    // gives a child y scale of 0.4.
                    Vector2 anchor = down ? down.point : p + Vector2.down * 25f;
                    c.points = new List<Vector2> { anchor, p };
                    c.CalculateTotalLength();
                    if (c.transform.childCount > 0)
                        c.transform.GetChild(0).localScale = new Vector2(1f, Vector2.Distance(p, anchor) / 25f);
                    Register(c);
                    fixedVeins++;
                    continue;
                }

                // Cave ropes: mirrored around the position below the ceiling
                if (IsCaveRope(c.gameObject))
                {
                    Vector2 p = c.transform.position;
                    RaycastHit2D up = Physics2D.Raycast(p, Vector2.up, WorldGeneration.CHUNKSIZE * 4, ground);
                    if (!up) continue;
                    Vector2 top = new Vector2(p.x, up.point.y);
                    // The bottom mirrors the ceiling through p: p.y of 0 and a ceiling at 3 give a
                    // rope from -3 to 3, 6 long. Spans under 0.5 are skipped.
                    Vector2 bot = new Vector2(p.x, 2f * p.y - up.point.y);
                    if (top.y - bot.y < 0.5f) continue;
                    SpriteRenderer sr = c.GetComponent<SpriteRenderer>();
                    if (sr != null && sr.drawMode != SpriteDrawMode.Simple) sr.size = new Vector2(2.5f, top.y - bot.y);
                    c.points = new List<Vector2> { bot, top };
                    // An x scale of 0.5 gives 8, 0.15 or less gives 13.6 and 1 or more gives 0.
                    c.downwardsVelocity = (1f - Mathf.Clamp(c.transform.localScale.x, 0.15f, 1f)) * 16f;
                    c.CalculateTotalLength();
                    Register(c);
                    fixedVeins++;
                }
            }
            if (fixedVeins > 0) Plugin.Log.LogInfo("Rebuilt " + fixedVeins + " climbables (veins/ropes) from an older save.");
        }
    }
}
