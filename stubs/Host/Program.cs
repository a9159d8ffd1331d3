// Stand-in for the player's side of the game: lays out a game folder with BepInEx, starts the chainloader and the
// engine's player loop, opens the main menu, then reads a player's actions from standard input, one a line.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.SceneManagement;

static class Program
{
    static Assembly game;
    static readonly List<AssemblyBuilder> libraries = new List<AssemblyBuilder>();

    static int Main(string[] args)
    {
        string data = null;
        bool demo = false;
        var mods = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--data") data = Path.GetFullPath(args[++i]);
            else if (args[i] == "--demo") demo = true;
            else if (args[i] == "--mod") mods.Add(Path.GetFullPath(args[++i]));
            else { Console.Error.WriteLine("usage: Host [--data DIR] [--demo] [--mod PLUGIN.dll]..."); return 2; }
        }
        if (data == null)
        {
            data = Path.Combine(Path.GetTempPath(), "saveanywhere-" + Guid.NewGuid().ToString("N").Substring(0, 8), "data");
        }
        string root = data.TrimEnd('/') + "-game";
        Directory.CreateDirectory(data);
        Console.WriteLine("data: " + data);
        Console.WriteLine("game folder: " + root);

        // The game folder: the game's assembly in Managed, the plugin (and any other mods) in BepInEx/plugins.
        string parts = Path.Combine(AppContext.BaseDirectory, "parts");
        string managed = Path.Combine(root, "Game_Data", "Managed");
        string plugins = Path.Combine(root, "BepInEx", "plugins");
        Directory.CreateDirectory(managed);
        Directory.CreateDirectory(plugins);
        File.Copy(Path.Combine(parts, demo ? "demo" : "full", "Assembly-CSharp.dll"), Path.Combine(managed, "Assembly-CSharp.dll"), true);
        Directory.CreateDirectory(Path.Combine(plugins, "SaveAnywhere"));
        File.Copy(Path.Combine(parts, "plugin", "SaveAnywhere.dll"), Path.Combine(plugins, "SaveAnywhere", "SaveAnywhere.dll"), true);
        foreach (string m in mods) File.Copy(m, Path.Combine(plugins, Path.GetFileName(m)), true);

        AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
        {
            string name = new AssemblyName(e.Name).Name;
            Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
            if (loaded != null) return loaded;
            string path = Path.Combine(managed, name + ".dll");
            return File.Exists(path) ? Assembly.LoadFrom(path) : null;
        };
        game = Assembly.LoadFrom(Path.Combine(managed, "Assembly-CSharp.dll"));
        Engine.Boot(game, data, demo ? "0.9.4-demo" : "1.0.2");
        Chainloader.Start(root);
        SceneManager.LoadScene("PreGen");
        Engine.Frame();

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            List<string> w = Words(line);
            try
            {
                if (w[0] == "quit") break;
                Run(w);
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + (e is TargetInvocationException && e.InnerException != null ? e.InnerException : e).Message);
            }
        }
        return 0;
    }

    static List<string> Words(string line)
    {
        return Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Cast<Match>()
            .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
    }

    static void Frames(int n)
    {
        for (int i = 0; i < n; i++) Engine.Frame();
    }

    static void Run(List<string> w)
    {
        switch (w[0])
        {
            case "frames": Frames(int.Parse(w[1])); break;
            case "wait": Frames((int)Math.Ceiling(float.Parse(w[1], CultureInfo.InvariantCulture) / Engine.FrameTime)); break;
            case "key":
                Input.Press((KeyCode)Enum.Parse(typeof(KeyCode), w[1], true));
                Frames(2);
                break;
            case "click": Click(w[1], w.Count > 2 ? int.Parse(w[2]) : 1); break;
            case "type":
                GUIRecord.Type(w[1], w.Count > 2 ? int.Parse(w[2]) : 1);
                Frames(1);
                break;
            case "screen": Screen(); break;
            case "objects": Objects(); break;
            case "set": Set(w[1], w[2]); break;
            case "call": Call(w[1], w.Skip(2).ToList()); break;
            case "spawn":
                var prefab = Resources.Load(w[1]);
                if (prefab == null) { Console.WriteLine("no resource " + w[1]); break; }
                var made = UnityEngine.Object.Instantiate(prefab, new Vector3(F(w[2]), F(w[3]), 0f), Quaternion.identity);
                Console.WriteLine("spawned " + made.name);
                Frames(1);
                break;
            case "plugin": Plugin(w); break;
            case "library":
                // A network library another mod brought in, as a loaded assembly of that name.
                libraries.Add(AssemblyBuilder.DefineDynamicAssembly(new AssemblyName(w[1]), AssemblyBuilderAccess.Run));
                Console.WriteLine("loaded library " + w[1]);
                break;
            case "clipboard": Console.WriteLine("clipboard: " + GUIUtility.systemCopyBuffer); break;
            case "scene": Console.WriteLine("scene: " + SceneManager.GetActiveScene().name); break;
            default: Console.WriteLine("unknown command " + w[0]); break;
        }
    }

    static float F(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

    static string Plain(string s)
    {
        return Regex.Replace(s ?? "", "<[^>]+>", "").Trim();
    }

    /// <summary>An IMGUI button or toggle drawn last frame with that text, else a uGUI Button on an object of that name.</summary>
    static void Click(string text, int n)
    {
        if (GUIRecord.Last.Count(e => (e.Kind == "button" || e.Kind == "toggle") && Plain(e.Text) == text) >= n)
        {
            GUIRecord.Click(text, n);
            Frames(2);
            return;
        }
        GameObject go = Engine.Live().FirstOrDefault(g => g.name == text && g.activeInHierarchy && g.GetComponent<UnityEngine.UI.Button>() != null);
        if (go == null) { Console.WriteLine("nothing to click: " + text); return; }
        if (!Engine.ClickUI(go)) Console.WriteLine("click blocked: " + text);
        Frames(2);
    }

    static void Screen()
    {
        string window = null;
        foreach (GUIRecord.Entry e in GUIRecord.Last)
        {
            if (e.Window != window)
            {
                window = e.Window;
                if (window != null) Console.WriteLine("[window] " + window);
            }
            string text = Plain(e.Text);
            if (e.Kind == "window" || text.Length == 0) continue;
            Console.WriteLine((window != null ? "  " : "") + e.Kind + (e.Enabled ? "" : " (disabled)") + ": " + text.Replace("\n", " / "));
        }
    }

    static readonly string[] Shown = { "id", "condition", "favourited", "label", "colorSwatch", "state", "health", "_health",
        "character", "reputation", "hostility", "valueGiven", "startedConvo", "didComment", "hasBeenExamined", "points", "biomeDepth",
        "alive", "hunger", "thirst", "charType", "tipName", "tipDesc", "timesQuitPressed" };

    /// <summary>What is in the scene: every live object with a game component, its position and the fields a save keeps.</summary>
    static void Objects()
    {
        Console.WriteLine("scene " + SceneManager.GetActiveScene().name);
        foreach (GameObject g in Engine.Live())
        {
            var comps = g.GetComponents<Component>().Where(c => c != null && c.GetType().Assembly == game).ToList();
            if (comps.Count == 0)
            {
                if (g.transform.parent == null) Console.WriteLine(g.name);
                continue;
            }
            var sb = new System.Text.StringBuilder();
            sb.Append(PathOf(g.transform)).Append(" @ ").Append(V(g.transform.position)).Append(g.activeInHierarchy ? "" : " (inactive)").Append(" [");
            sb.Append(string.Join(",", comps.Select(c => c.GetType().Name))).Append("]");
            foreach (Component c in comps)
                foreach (string f in Shown)
                {
                    object v = c.GetType().GetMember(f, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Any(m => m.DeclaringType.Assembly == game) ? Get(c, f) : null;
                    if (v != null) sb.Append(' ').Append(f).Append('=').Append(Text(v));
                }
            var img = g.GetComponent<UnityEngine.UI.Image>();
            if (img != null && img.sprite != null)
            {
                // The icon's pixels, summed, so a changed icon shows.
                float sum = img.sprite.texture.GetPixels().Sum(p => p.r + 2 * p.g + 3 * p.b + 4 * p.a);
                sb.Append(" icon=").Append(img.sprite.texture.width).Append('x').Append(img.sprite.texture.height).Append('#').Append(((int)sum).ToString());
            }
            Console.WriteLine(sb);
        }
        var blocks = Get(Find("WorldGeneration"), "worldBlocks") as ushort[,];
        if (blocks != null)
        {
            long sum = 0;
            int solid = 0;
            foreach (ushort b in blocks) { sum = sum * 31 + b; if (b != 0) solid++; }
            Console.WriteLine("blocks " + blocks.GetLength(0) + "x" + blocks.GetLength(1) + " solid=" + solid + " hash=" + (sum & 0xffffff).ToString("x6"));
        }
        var fluid = Get(Find("FluidManager"), "fluid") as byte[,];
        if (fluid != null)
        {
            long sum = 0;
            foreach (byte b in fluid) sum = sum * 31 + b;
            Console.WriteLine("fluid hash=" + (sum & 0xffffff).ToString("x6"));
        }
    }

    static string PathOf(Transform t) { return t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name; }
    static string V(Vector3 v) { return v.x.ToString("0.##", CultureInfo.InvariantCulture) + "," + v.y.ToString("0.##", CultureInfo.InvariantCulture); }

    static string Text(object v)
    {
        if (v is Vector3 v3) return V(v3);
        if (v is Vector2 v2) return V(v2);
        if (v is Texture t) return t.GetType().Name + " " + t.width + "x" + t.height;
        if (v is IEnumerable e && !(v is string)) return "[" + string.Join(";", e.Cast<object>().Select(Text)) + "]";
        return Convert.ToString(v, CultureInfo.InvariantCulture);
    }

    static object Get(object o, string name)
    {
        if (o == null) return null;
        // A component of a named object: "crate(Clone).BuildingEntity".
        if (o is GameObject go && go.GetComponents<Component>().FirstOrDefault(c => c != null && c.GetType().Name == name) is Component comp) return comp;
        object target = o is Type ? null : o;
        MemberInfo m = Member(o as Type ?? o.GetType(), name);
        if (m is FieldInfo f) return f.IsStatic || target != null ? f.GetValue(target) : null;
        if (m is PropertyInfo p && (p.GetMethod.IsStatic || target != null)) return p.GetValue(target);
        return null;
    }

    /// <summary>A field or plain property of that name, declared on the type or a base, public or not.</summary>
    static MemberInfo Member(Type t, string name)
    {
        const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
        for (Type c = t; c != null; c = c.BaseType)
        {
            FieldInfo f = c.GetField(name, all);
            if (f != null) return f;
            PropertyInfo p = c.GetProperty(name, all);
            if (p != null && p.GetIndexParameters().Length == 0) return p;
        }
        return null;
    }

    /// <summary>A type by name from the game, the engine or a loaded plugin.</summary>
    static Type TypeNamed(string name)
    {
        foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (a.IsDynamic) continue;
            Type t = a.GetTypes().FirstOrDefault(x => x.Name == name || x.FullName == name);
            if (t != null) return t;
        }
        throw new ArgumentException("no type " + name);
    }

    /// <summary>The first live component of that type (inactive objects too), or the type itself for statics.</summary>
    static object Find(string typeName)
    {
        // A live object by its name, for acting on one of several of a kind.
        GameObject named = Engine.Live().FirstOrDefault(g => g.name == typeName);
        if (named != null) return named;
        Type t = TypeNamed(typeName);
        if (!typeof(Component).IsAssignableFrom(t)) return t;
        foreach (GameObject g in Engine.Live())
        {
            Component c = g.GetComponent(t);
            if (c != null) return c;
        }
        return t;
    }

    /// <summary>"Type.a.b": the object the last name belongs to, and that name.</summary>
    static object Walk(string path, out string last)
    {
        string[] p = path.Split('.');
        object o = Find(p[0]);
        for (int i = 1; i < p.Length - 1; i++)
        {
            object next = Get(o, p[i]);
            if (next == null) throw new ArgumentException(path + ": " + p[i] + " is null or unknown");
            o = next;
        }
        last = p[p.Length - 1];
        return o;
    }

    static object Parse(string s, Type t)
    {
        if (t == typeof(string)) return s;
        if (s == "null") return null;
        if (t == typeof(Vector3) || t == typeof(Vector2) || t == typeof(Vector2Int) || t == typeof(Vector2?))
        {
            float[] n = s.Split(',').Select(F).ToArray();
            if (t == typeof(Vector3)) return new Vector3(n[0], n[1], n.Length > 2 ? n[2] : 0f);
            if (t == typeof(Vector2Int)) return new Vector2Int((int)n[0], (int)n[1]);
            return new Vector2(n[0], n[1]);
        }
        if (t.IsEnum) return Enum.Parse(t, s, true);
        if (typeof(Component).IsAssignableFrom(t) || t == typeof(GameObject))
        {
            // "Name" is the live object of that name.
            GameObject g = Engine.Live().FirstOrDefault(x => x.name == s);
            if (g == null) throw new ArgumentException("no object " + s);
            return t == typeof(GameObject) ? (object)g : g.GetComponent(t);
        }
        Type u = Nullable.GetUnderlyingType(t) ?? t;
        return Convert.ChangeType(s, u, CultureInfo.InvariantCulture);
    }

    static void Set(string path, string value)
    {
        string name;
        object o = Walk(path, out name);
        object target = o is Type ? null : o;
        MemberInfo m = Member(o as Type ?? o.GetType(), name);
        if (m is FieldInfo f) f.SetValue(target, Parse(value, f.FieldType));
        else if (m is PropertyInfo p && p.CanWrite) p.SetValue(target, Parse(value, p.PropertyType));
        else throw new ArgumentException("no member " + path);
        Frames(1);
        Console.WriteLine(path + " = " + value);
    }

    static void Call(string path, List<string> args)
    {
        string name;
        object o = Walk(path, out name);
        Type t = o as Type ?? o.GetType();
        object target = o is Type ? null : o;
        MethodInfo m = t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy)
            .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == args.Count);
        if (m == null) throw new ArgumentException("no method " + path + " with " + args.Count + " arguments");
        ParameterInfo[] ps = m.GetParameters();
        object result = m.Invoke(m.IsStatic ? null : target, ps.Select((p, i) => Parse(args[i], p.ParameterType)).ToArray());
        if (m.ReturnType != typeof(void)) Console.WriteLine(path + " -> " + Text(result));
        Frames(1);
    }

    /// <summary>Another mod among BepInEx's plugins: plugin GUID NAME [FILE] [needs=GUID ...].</summary>
    static void Plugin(List<string> w)
    {
        string file = w.Count > 3 && !w[3].StartsWith("needs=") ? w[3] : "";
        var deps = w.Skip(3).Where(x => x.StartsWith("needs=")).Select(x => new BepInDependency(x.Substring(6))).ToList();
        Chainloader.PluginInfos[w[1]] = new PluginInfo(new BepInPlugin(w[1], w[2], "1.0.0"), deps, file);
        Console.WriteLine("plugin " + w[1] + " added");
    }
}
