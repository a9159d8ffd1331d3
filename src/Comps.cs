/*
 * Round-trips the components marked Saveable on a GameObject through one JSON object keyed by
 * component type. Capture serializes them, and Apply resolves each type name, adds the component
 * if it is absent and writes the stored values into matching fields.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace SaveAnywhere
{
    internal static class Comps
    {
        /// <summary>
        /// Reference loops are skipped instead of making serialization throw.
        /// </summary>
        static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore };

        public static string Capture(GameObject go)
        {
            Dictionary<Type, Component> found = new Dictionary<Type, Component>();
            foreach (Component c in go.GetComponents<Component>())
            {
                if (c == null) continue;
                Type t = c.GetType();
                // Only the first component of each marked type is kept, so a second component of
                // the same type is not saved.
                if (Attribute.IsDefined(t, typeof(Saveable)) && !found.ContainsKey(t)) found.Add(t, c);
            }
            // Returns null rather than an empty object when nothing is marked; Apply treats null
            // or empty input as nothing to restore.
            if (found.Count == 0) return null;
            return JsonConvert.SerializeObject(found, Formatting.None, Settings);
        }

        public static void Apply(GameObject go, string json)
        {
            if (string.IsNullOrEmpty(json)) return;
            JObject o = JObject.Parse(json);
            foreach (JProperty p in o.Properties())
            {
                try
                {
                    // Type names that no longer resolve are skipped, and a failing component or
                    // field is logged without stopping the rest.
                    Type t = AccessTools.TypeByName(p.Name);
                    if (t == null) continue;
                    Component c = go.GetComponent(t);
                    if (c == null) c = go.AddComponent(t);
                    JObject vals = p.Value as JObject;
                    if (vals == null) continue;
                    foreach (JProperty f in vals.Properties())
                    {
                        // GetField without binding flags only finds public fields, so stored names
                        // with no such field are ignored.
                        var field = t.GetField(f.Name);
                        if (field == null) continue;
                        try { field.SetValue(c, f.Value.ToObject(field.FieldType)); }
                        catch (Exception e) { Plugin.Log.LogWarning("Field " + t.Name + "." + f.Name + ": " + e.Message); }
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning("Component " + p.Name + ": " + e.Message); }
            }
        }
    }
}
