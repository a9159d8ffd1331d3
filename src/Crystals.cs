/*
 * Records a crystal building's visible and behavioural state into a JObject and writes it back
 * onto a GameObject. Capture stores the sprite colour, Light2D settings, description, whether a
 * UsableObject and CrystalBehaviour are present, and the full type names of the running effects.
 * Apply rebuilds the effect list by resolving those names and instantiating each type, starts
 * them, then sets colours, light and description. The private effects list and examined flag are
 * reached through reflected fields, and every use of those fields is skipped when the field is not
 * found.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace SaveAnywhere
{
    // the rest of the crystal's state: sprite colour, light, description and the
    // effects that were running on it, re-created by type name on restore.
    internal static class Crystals
    {
        private static readonly FieldInfo EffectsField = AccessTools.Field(typeof(CrystalBehaviour), "effects");
        private static readonly FieldInfo ExaminedField = AccessTools.Field(typeof(CrystalBehaviour), "hasBeenExamined");

        /// <summary>
        /// A colour is stored as a four-element array in r, g, b, a order, and the reader below
        /// expects exactly that layout at indices 0 to 3.
        /// </summary>
        private static JArray Col(Color c) { return new JArray(c.r, c.g, c.b, c.a); }
        private static Color Col(JToken t) { JArray a = (JArray)t; return new Color((float)a[0], (float)a[1], (float)a[2], (float)a[3]); }

        public static JObject Capture(BuildingEntity be, string res)
        {
            GameObject g = be.gameObject;
            GameObject pre = res != null ? Prefabs.Load(res) : null;
            CrystalBehaviour cb = g.GetComponent<CrystalBehaviour>();   // still here if it ticks
            // A crystal whose behaviour is already gone is still captured when its prefab has one,
            // giving alive false and an empty fx list; null is returned only when neither the
            // object nor the prefab has a behaviour.
            if (cb == null && (pre == null || pre.GetComponent<CrystalBehaviour>() == null)) return null;
            JObject o = new JObject();
            SpriteRenderer sr = g.GetComponent<SpriteRenderer>();
            if (sr != null) o["sc"] = Col(sr.color);
            Light2D li = g.GetComponent<Light2D>();
            if (li != null)
            {
                o["lc"] = Col(li.color);
                o["li"] = li.intensity; o["lf"] = li.falloffIntensity;
                o["lv"] = li.volumeIntensityEnabled; o["lvi"] = li.volumeIntensity; o["lr"] = li.pointLightOuterRadius;
                o["le"] = li.enabled;
            }
            o["alive"] = cb != null;
            o["usable"] = g.GetComponent<UsableObject>() != null;
            o["desc"] = be.description;
            JArray fx = new JArray();
            if (cb != null)
            {
                List<CrystalEffect> list = EffectsField != null ? EffectsField.GetValue(cb) as List<CrystalEffect> : null;
                // Null entries are dropped, and the names keep list order so Apply starts the
                // effects in the same order.
                if (list != null) foreach (CrystalEffect e in list) if (e != null) fx.Add(e.GetType().FullName);
                o["ex"] = ExaminedField != null && (bool)ExaminedField.GetValue(cb);
            }
            o["fx"] = fx;
            return o;
        }

        public static void Apply(GameObject g, JObject c)
        {
            CrystalBehaviour cb = g.GetComponent<CrystalBehaviour>();
            // With no captured data, a live crystal gets a random magenta or cyan colour and loses
            // its UsableObject and behaviour.
            if (c == null)
            {
                if (cb == null) return;
                cb.SetColor(UnityEngine.Random.value < 0.5f ? Color.magenta : Color.cyan);
                UsableObject usable = g.GetComponent<UsableObject>();
                if (usable != null) UnityEngine.Object.Destroy(usable);
                UnityEngine.Object.Destroy(cb);
                return;
            }
            if (cb != null)
            {
                List<CrystalEffect> rebuilt = new List<CrystalEffect>();
                // The fresh list replaces whatever effects the behaviour had before any captured
                // effect is created, so only the captured effects remain.
                if (EffectsField != null) EffectsField.SetValue(cb, rebuilt);
                // When alive is false or fx is missing, nothing is added and the behaviour is
                // destroyed below.
                if ((bool)c["alive"] && c["fx"] is JArray)
                {
                    foreach (JToken t in (JArray)c["fx"])
                    {
                        Type ty = AccessTools.TypeByName((string)t);
                        // Names that no longer resolve, or resolve to a type that is not a
                        // CrystalEffect, are skipped without a warning.
                        if (ty == null || !typeof(CrystalEffect).IsAssignableFrom(ty)) continue;
                        try
                        {
                            // The second argument lets a non-public parameterless constructor be
                            // used; the effect is added to the list before Start runs, so it stays
                            // in the list even if Start throws.
                            CrystalEffect e = (CrystalEffect)Activator.CreateInstance(ty, true);
                            e.crystal = cb;
                            rebuilt.Add(e);
                            e.Start();
                        }
                        catch (Exception ex) { Plugin.Log.LogWarning("Crystal effect " + ty.Name + " failed: " + ex.Message); }
                    }
                }
                if (rebuilt.Count == 0) UnityEngine.Object.Destroy(cb);
                else
                {
                    // The distortion child is only made for two or more effects, with strength
                    // scaled by count: three effects give 3 * 0.015 = 0.045.
                    if (rebuilt.Count > 1)   // the more effects, the more it distorts
                    {
                        GameObject dg = Utils.Create("Special/CrystalDistort", g.transform);
                        dg.transform.localPosition = Vector3.zero; dg.transform.localScale = Vector3.one; dg.transform.rotation = Quaternion.identity;
                        dg.GetComponent<SpriteRenderer>().material.SetFloat("_DistortStrength", rebuilt.Count * 0.015f);
                    }
                    if (ExaminedField != null && c["ex"] != null) ExaminedField.SetValue(cb, (bool)c["ex"]);
                    cb.CheckCurrentChunk(WorldGeneration.world.GetClosestChunkScript(g.transform.position));
                }
            }
            // UsableObject is removed only when the flag is explicitly false; a missing key leaves
            // it in place.
            if (c["usable"] != null && !(bool)c["usable"])
            {
                UsableObject u = g.GetComponent<UsableObject>();
                if (u != null) UnityEngine.Object.Destroy(u);
            }

            SpriteRenderer sr = g.GetComponent<SpriteRenderer>();
            if (sr != null && c["sc"] != null) sr.color = Col(c["sc"]);
            Light2D lt = g.GetComponent<Light2D>();
            // The lc key gates the whole light block, and the other light keys are read directly
            // because Capture always writes them together with lc.
            if (lt != null && c["lc"] != null)
            {
                lt.color = Col(c["lc"]);
                lt.intensity = (float)c["li"]; lt.falloffIntensity = (float)c["lf"];
                lt.volumeIntensityEnabled = (bool)c["lv"]; lt.volumeIntensity = (float)c["lvi"]; lt.pointLightOuterRadius = (float)c["lr"];
                lt.enabled = (bool)c["le"];
            }
            BuildingEntity be = g.GetComponent<BuildingEntity>();
            if (be != null && c["desc"] != null) be.description = (string)c["desc"];
        }
    }
}
