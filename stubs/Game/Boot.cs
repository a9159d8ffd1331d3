// Stand-in for the game's own assembly: start-up (scenes, prefabs, art), saving, locale, run presets, menus and pause ring.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Builds a playable scaffold of the game at start-up: Boot, run on load, draws ten layer pictures,
/// registers item and structure prefabs and hooks up the menu and run scenes. The menu scene always
/// offers New Game, which lays the chosen run-settings preset over "normal" and starts a fresh
/// RunState. It offers Continue when a save file exists. The run scene builds the player body and
/// carried items, the camera, the world generator and the pause menu. SaveSystem writes the run as
/// gzipped JSON, and TryLoadGame reads it back into RunState and WorldGeneration, then deletes the
/// file. Locale looks text up in a fixed table, and PauseHandler shows a ring of three buttons,
/// where quitting takes four presses.
/// </summary>
public static class GameBoot
{
    static readonly Sprite[] layerArt = new Sprite[10];

    [RuntimeInitializeOnLoadMethod]
    static void Boot()
    {
        for (int i = 0; i < 10; i++)
        {
            layerArt[i] = Art(i);
            Resources.Register("BiomeIcon/" + (i + 1), layerArt[i]);
        }
        RegisterPrefabs();
        Physics2D.GroundAt = p => WorldGeneration.world != null && WorldGeneration.world.Solid(p.x, p.y);
        SceneManager.RegisterScene("PreGen", BuildMenu);
        SceneManager.RegisterScene("Game", BuildRun);
    }

    // A small picture of a layer: sky, a wavy ground line and specks, coloured per layer.
    static Sprite Art(int i)
    {
        const int W = 64, H = 36;
        var tex = new Texture2D(W, H);
        var sky = new Color(0.25f + 0.07f * i, 0.55f - 0.04f * i, 0.85f - 0.06f * i, 1f);
        var ground = new Color(0.45f - 0.02f * i, 0.3f + 0.03f * (i % 4), 0.15f + 0.05f * (i % 3), 1f);
        for (int x = 0; x < W; x++)
        {
            int line = 20 - i + Mathf.RoundToInt(3f * Mathf.Sin(x * 0.2f + i));
            for (int y = 0; y < H; y++)
            {
                Color c = y > line ? Color.Lerp(sky, Color.white, (float)(y - line) / H) : ground;
                if (y <= line && (x * 7 + y * 13 + i * 5) % 11 == 0) c = Color.Lerp(c, Color.white, 0.4f);
                tex.SetPixel(x, y, c);
            }
        }
        tex.Apply();
        return Sprite.Create(tex, new Rect(0, 0, W, H), new Vector2(0.5f, 0.5f), 16f);
    }

    // A child under an asset (or a live object), parented before its components are added.
    static GameObject Child(Transform parent, string name, Vector3 local)
    {
        var g = new GameObject(name);
        g.transform.SetParent(parent, false);
        g.transform.localPosition = local;
        return g;
    }

    static Item MakeItem(GameObject g, string id, params Type[] extra)
    {
        g.AddComponent<SpriteRenderer>();
        var it = g.AddComponent<Item>();
        it.id = id;
        foreach (Type t in extra) g.AddComponent(t);
        return it;
    }

    static BuildingEntity MakeBuilding(GameObject g, string id, float hp, params Type[] extra)
    {
        g.AddComponent<SpriteRenderer>();
        var be = g.AddComponent<BuildingEntity>();
        be.id = id;
        be.maxHealth = hp;
        foreach (Type t in extra) g.AddComponent(t);
        return be;
    }

    static BuildingEntity Structure(string id, float hp, params Type[] extra)
    {
        return MakeBuilding(Resources.NewPrefab("Structures/" + id), id, hp, extra);
    }

    static void RegisterPrefabs()
    {
        foreach (string id in new[] { "bandage", "minibarrel", "nanotechscanner", "regenerationchip", "capacitorchip",
            "swapchip", "rejuvenationchip", "aichip", "kineticchip" })
            MakeItem(Resources.NewPrefab(id), id);
        MakeItem(Resources.NewPrefab("flashlight"), "flashlight", typeof(CustomItemBehaviour));
        MakeItem(Resources.NewPrefab("emergencylight"), "emergencylight", typeof(CustomItemBehaviour));
        MakeItem(Resources.NewPrefab("dynamite"), "dynamite", typeof(Dynamite));
        MakeItem(Resources.NewPrefab("battery"), "battery", typeof(Battery));
        MakeItem(Resources.NewPrefab("backpack"), "backpack", typeof(Container)).GetComponent<Container>().defaultItem = "bandage";

        Structure("crate", 50f);
        Structure("workbench", 80f).requireGround = true;
        Structure("trader", 100f, typeof(TraderScript));
        Structure("corpse", 30f, typeof(CorpseScript));
        Structure("crystal", 60f, typeof(Light2D), typeof(CrystalBehaviour), typeof(UsableObject));
        var vein = Structure("vein", 40f, typeof(Climbable)).GetComponent<SpriteRenderer>();
        vein.drawMode = SpriteDrawMode.Sliced;
        vein.size = new Vector2(2f, 8f);
        var rope = Structure("climbingrope", 20f, typeof(Climbable));
        Child(rope.transform, "ropesprite", Vector3.zero).AddComponent<SpriteRenderer>();
        Structure("beartrap", 20f, typeof(BearTrap));
        Structure("mine", 10f, typeof(MineScript));
        Structure("grabberplant", 40f, typeof(GrabberPlant));
        Structure("guard", 100f, typeof(GuardScript));
        Structure("turret", 80f, typeof(TurretScript));
        Structure("ceilingturret", 80f, typeof(CeilingTurret));
        Structure("laserdrone", 50f, typeof(LaserDroneScript));
        Structure("crystalenemy", 120f, typeof(CrystalEnemy));
        Structure("spider", 60f, typeof(SpiderHandler));
        Structure("elderthornback", 300f, typeof(ElderThornbackBehaviour));
        Structure("scrapeater", 90f, typeof(ScrapEaterScript));
        Structure("bloodsucker", 30f, typeof(BloodSuckerScript));

        Resources.NewPrefab("Special/CrystalDistort").AddComponent<SpriteRenderer>();
        // Templates the generator copies whole. Their direct children are plain, so taking what
        // is inside leaves the copy matching its template; buildings inside are saved on their own.
        var spawns = Resources.NewPrefab("Special/Spawns");
        var camp = Child(Child(spawns.transform, "DOSPAWNcamp", Vector3.zero).transform, "supplies", Vector3.zero);
        MakeBuilding(Child(camp.transform, "crate", new Vector3(1f, 0f, 0f)), "crate", 50f);

        var pod = Resources.NewPrefab("Lifepod");
        Child(pod.transform, "hull", Vector3.zero).AddComponent<SpriteRenderer>();
    }

    static Canvas MakeCanvas(string name, int order)
    {
        var g = new GameObject(name, typeof(RectTransform));
        var c = g.AddComponent<Canvas>();
        c.renderMode = RenderMode.ScreenSpaceOverlay;
        c.sortingOrder = order;
        g.AddComponent<GraphicRaycaster>();
        return c;
    }

    // One of the game's buttons: ignores clicks while an overlay is up.
    public static Button UIButton(Transform parent, string name, string localeKey, Vector2 pos, UnityAction act)
    {
        var g = new GameObject(name, typeof(RectTransform));
        g.transform.SetParent(parent, false);
        g.transform.localPosition = pos;
        g.AddComponent<Image>();
        var b = g.AddComponent<Button>();
        g.AddComponent<AdaptiveButton>();
        var tip = g.AddComponent<UITooltip>();
        tip.localeName = localeKey;
        tip.localeDesc = localeKey + "dsc";
        b.onClick.AddListener(() => { if (!AdaptiveButton.overlayActive) act(); });
        return b;
    }

    static void BuildMenu()
    {
        Time.timeScale = 1f;
        PauseHandler.paused = false;
        var canvas = MakeCanvas("MainMenu", 0);
        var pre = new GameObject("PreRun").AddComponent<PreRunScript>();
        UIButton(canvas.transform, "NewGame", "menunewgame", new Vector2(0f, 60f), pre.NewRun);
        if (File.Exists(SaveSystem.SavePath)) UIButton(canvas.transform, "Continue", "menucontinue", new Vector2(0f, -20f), pre.LoadRun);
    }

    static void BuildRun()
    {
        Time.timeScale = 1f;
        PauseHandler.paused = false;
        var player = new GameObject("Player");
        var rb = player.AddComponent<Rigidbody2D>();
        player.AddComponent<Talker>();
        var body = player.AddComponent<Body>();
        body.rb = rb;
        foreach (string n in new[] { "Head", "Torso", "ArmL", "ArmR", "LegL", "LegR" })
        {
            var g = Child(player.transform, n, Vector3.zero);
            g.AddComponent<Rigidbody2D>();
            var l = g.AddComponent<Limb>();
            l.body = body;
            body.limbs.Add(l);
        }
        // What the player carries: a flashlight on the belt, and a stowed light and bandage.
        Utils.Create("flashlight", Child(player.transform, "Belt", Vector3.zero).transform);
        var pack = Child(player.transform, "Pack", Vector3.zero);
        Utils.Create("emergencylight", pack.transform);
        Utils.Create("bandage", pack.transform);
        pack.SetActive(false);

        var cam = new GameObject("Main Camera");
        cam.AddComponent<Camera>();
        cam.AddComponent<PlayerCamera>().body = body;

        var rad = new GameObject("RadiationLine");
        rad.transform.position = new Vector3(WorldGeneration.Width / 2f, WorldGeneration.Height + 40f, 0f);
        rad.AddComponent<RadiationLine>();
        Type endLab = typeof(GameBoot).Assembly.GetType("EndLabScript");
        if (endLab != null) new GameObject("EndLab").AddComponent(endLab);

        var ph = PauseHandler.Make();
        var grid = new GameObject("Grid");
        grid.AddComponent<Grid>();
        var loading = new GameObject("Loading");
        var worldGo = new GameObject("World");
        worldGo.AddComponent<FluidManager>();
        var w = worldGo.AddComponent<WorldGeneration>();
        w.worldGrid = grid;
        w.loadingObject = loading;
        w.skyMaterial = new Material();
        w.layerGenerationImages = layerArt;
        w.pauseMenu = ph;
    }
}

// What a run carries from layer to layer.
public static class RunState
{
    public static int depth, character, seed;
    public static float runTime;
    public static bool mercRun;
    // The body's state when the run was saved, or null for a fresh body.
    public static Dictionary<string, object> body;
    static readonly System.Random seeds = new System.Random(20240611);

    public static void New(int c)
    {
        depth = 0;
        runTime = 0f;
        character = c;
        seed = seeds.Next(1, 1000000);
        mercRun = false;
        body = null;
    }
}

public static class SaveSystem
{
    public static bool loadedRun;
    // Set when a cheat was used in this run.
    public static bool cheated;

    public static string SavePath { get { return Application.persistentDataPath + "\\save.sv"; } }

    public static byte[] Zip(string text)
    {
        var ms = new MemoryStream();
        using (var gz = new GZipStream(ms, CompressionMode.Compress))
        {
            byte[] b = Encoding.UTF8.GetBytes(text);
            gz.Write(b, 0, b.Length);
        }
        return ms.ToArray();
    }

    public static string Unzip(byte[] data)
    {
        using (var gz = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
        using (var r = new StreamReader(gz, Encoding.UTF8))
            return r.ReadToEnd();
    }

    // The game saves between layers, so "biome" is the layer to continue at.
    public static void SaveGame()
    {
        WorldGeneration w = WorldGeneration.world;
        Body b = PlayerCamera.main.body;
        var body = new Dictionary<string, object>
        {
            { "hunger", b.hunger }, { "thirst", b.thirst }, { "happiness", b.happiness }, { "caffeinated", b.caffeinated },
            { "hearingLoss", b.hearingLoss }, { "temperature", b.temperature },
        };
        var d = new Dictionary<string, object>
        {
            { "biome", w.biomeDepth + 1 }, { "runTime", RunState.runTime }, { "character", RunState.character },
            { "seed", RunState.seed }, { "mercRun", w.isMercRun }, { "body", body },
            { "runSettings", WorldGeneration.runSettings ?? new Dictionary<string, object>() }, { "cheatedSave", cheated },
        };
        File.WriteAllBytes(SavePath, Zip(JsonSerializer.Serialize(d)));
    }

    public static Dictionary<string, object> Read()
    {
        if (!File.Exists(SavePath)) return null;
        using (var doc = JsonDocument.Parse(Unzip(File.ReadAllBytes(SavePath))))
            return (Dictionary<string, object>)Value(doc.RootElement);
    }

    static object Value(JsonElement e)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.Object:
                var d = new Dictionary<string, object>();
                foreach (JsonProperty p in e.EnumerateObject()) d[p.Name] = Value(p.Value);
                return d;
            case JsonValueKind.String: return e.GetString();
            case JsonValueKind.Number: int i; return e.TryGetInt32(out i) ? (object)i : e.GetDouble();
            case JsonValueKind.True: return true;
            case JsonValueKind.False: return false;
            default: return null;
        }
    }

    // Loads the run from save.sv and uses the save up.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void TryLoadGame()
    {
        var d = Read();
        if (d == null) return;
        RunState.depth = Convert.ToInt32(d["biome"]);
        RunState.runTime = Convert.ToSingle(d["runTime"]);
        RunState.character = Convert.ToInt32(d["character"]);
        RunState.seed = Convert.ToInt32(d["seed"]);
        RunState.mercRun = (bool)d["mercRun"];
        RunState.body = (Dictionary<string, object>)d["body"];
        WorldGeneration.runSettings = (Dictionary<string, object>)d["runSettings"];
        cheated = (bool)d["cheatedSave"];
        File.Delete(SavePath);
    }
}

public static class Locale
{
    static readonly Dictionary<string, string> table = new Dictionary<string, string>
    {
        { "layertitle1", "The Surface" }, { "layertitle2", "Shallow Caves" }, { "layertitle3", "Mossy Depths" },
        { "layertitle4", "Fungal Hollows" }, { "layertitle5", "Sand Tunnels" }, { "layertitle6", "Crystal Caverns" },
        { "layertitle7", "Frozen Deep" }, { "layertitle8", "Magma Rift" }, { "layertitle9", "Old Laboratory" },
        { "layertitle10", "The Core" },
        { "char0name", "Scavenger" }, { "char1name", "Medic" }, { "char2name", "Engineer" }, { "char3name", "Drifter" },
        { "presetnormal", "Normal" }, { "presethardcore", "Hardcore" }, { "presetrelaxed", "Relaxed" },
        { "layermodifier0", "Foggy" }, { "layermodifier0dsc", "A thick fog hangs in the air." },
        { "layermodifier1", "Rainy" }, { "layermodifier1dsc", "Water drips from every crack." },
        { "layermodifier2", "Spore drizzle" }, { "layermodifier2dsc", "Fungal spores drift down from above." },
        { "gencreatingcolliders", "Creating colliders..." }, { "genpreprocess", "Preparing..." },
        { "genbackground", "Painting the background..." }, { "genterrain", "Carving terrain..." },
        { "genobjects", "Placing objects..." }, { "genfinishing", "Landing..." },
        { "menunewgame", "New Game" }, { "menunewgamedsc", "Start a new run." },
        { "menucontinue", "Continue" }, { "menucontinuedsc", "Continue your run." },
        { "pauseresume", "Resume" }, { "pauseresumedsc", "Back to the game." },
        { "pausesettings", "Settings" }, { "pausesettingsdsc", "Change the game's settings." },
        { "pausequit", "Quit" }, { "pausequitdsc", "Press four times to give up this run." },
    };

    public static string GetOther(string key)
    {
        string v;
        return key != null && table.TryGetValue(key, out v) ? v : key;
    }
}

public class RunSettingsPreset
{
    public string presetName;
    public Dictionary<string, object> presetValues;
}

public static class RunSettings
{
    // Other presets are laid over "normal". Some values are text, as the game keeps them.
    public static List<RunSettingsPreset> presets = new List<RunSettingsPreset>
    {
        new RunSettingsPreset { presetName = "normal", presetValues = new Dictionary<string, object>
        {
            { "startItems", "10" }, { "lootMultiplier", 1 }, { "enemyDamage", 1.0 }, { "permanentaddiction", false },
            { "mindwiped", false }, { "zeroskills", false }, { "blind", false }, { "amputee", false },
        } },
        new RunSettingsPreset { presetName = "hardcore", presetValues = new Dictionary<string, object>
            { { "startItems", 5 }, { "enemyDamage", 1.5 }, { "amputee", true } } },
        new RunSettingsPreset { presetName = "relaxed", presetValues = new Dictionary<string, object>
            { { "startItems", "15" }, { "lootMultiplier", 2 }, { "enemyDamage", 0.5 } } },
    };

    public static RunSettingsPreset GetPreset(string name) { return presets.Find(p => p.presetName == name); }
}

public static class Utils
{
    public static GameObject Create(string resPath, Transform parent)
    {
        var prefab = Resources.Load<GameObject>(resPath);
        return parent == null ? UnityEngine.Object.Instantiate(prefab) : UnityEngine.Object.Instantiate(prefab, parent);
    }

    public static float OutCubic(float t) { float u = 1f - t; return 1f - u * u * u; }

    public static float InOutCubic(float t)
    {
        if (t < 0.5f) return 4f * t * t * t;
        float u = -2f * t + 2f;
        return 1f - u * u * u / 2f;
    }
}

public static class Sound
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Play(string clip, Vector2 position, bool global, bool loop, Transform parent, float volume, float pitch, bool randomPitch, bool ignorePause)
    {
        Debug.Log("Sound: " + clip);
    }
}

public class AdaptiveButton : MonoBehaviour
{
    // Set while one of the game's overlays covers the menus.
    public static bool overlayOpen;

    public static bool overlayActive
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return overlayOpen; }
    }
}

public class UITooltip : MonoBehaviour
{
    public bool skipLocale;
    public string localeName = "", localeDesc = "", tipName = "", tipDesc = "";

    void Start()
    {
        if (skipLocale) return;
        tipName = Locale.GetOther(localeName);
        tipDesc = Locale.GetOther(localeDesc);
    }
}

public class PreRunScript : MonoBehaviour
{
    int savedCharacter;
    public int character;
    public string preset = "normal";

    void Awake()
    {
        var d = SaveSystem.Read();
        if (d != null) savedCharacter = Convert.ToInt32(d["character"]);
    }

    public void NewRun()
    {
        SaveSystem.loadedRun = false;
        SaveSystem.cheated = false;
        var s = new Dictionary<string, object>(RunSettings.GetPreset("normal").presetValues);
        foreach (var kv in RunSettings.GetPreset(preset).presetValues) s[kv.Key] = kv.Value;
        WorldGeneration.runSettings = s;
        RunState.New(character);
        SceneManager.LoadScene("Game");
    }

    // The menu's Continue.
    public void LoadRun()
    {
        SaveSystem.loadedRun = true;
        RunState.character = savedCharacter;
        SceneManager.LoadScene("Game");
    }
}

public class PauseHandler : MonoBehaviour
{
    public static bool paused;
    public List<RectTransform> buttons = new List<RectTransform>();
    List<Vector2> buttonPos = new List<Vector2>();
    int timesQuitPressed;
    GameObject settingsPanel;

    // The pause menu: an inactive canvas with a ring of buttons in its lower half.
    public static PauseHandler Make()
    {
        var g = new GameObject("PauseMenu", typeof(RectTransform));
        g.SetActive(false);
        var c = g.AddComponent<Canvas>();
        c.renderMode = RenderMode.ScreenSpaceOverlay;
        c.sortingOrder = 10;
        g.AddComponent<GraphicRaycaster>();
        var ph = g.AddComponent<PauseHandler>();
        ph.Ring("Resume", 270f, ph.Unpause);
        ph.Ring("Settings", 215f, ph.Settings);
        ph.Ring("Quit", 325f, ph.TryQuit);
        ph.settingsPanel = new GameObject("SettingsPanel", typeof(RectTransform));
        ph.settingsPanel.transform.SetParent(g.transform, false);
        ph.settingsPanel.SetActive(false);
        return ph;
    }

    void Ring(string name, float deg, UnityAction act)
    {
        Button b = GameBoot.UIButton(transform, name, "pause" + name.ToLower(), Vector2.zero, act);
        float a = deg * Mathf.Deg2Rad;
        buttons.Add((RectTransform)b.transform);
        buttonPos.Add(new Vector2(Mathf.Round(Mathf.Cos(a) * 300f), Mathf.Round(Mathf.Sin(a) * 300f)));
    }

    // Lines the ring up, each button pushed out a little more than the one before.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        for (int i = 0; i < buttons.Count; i++)
        {
            float t = 1f + i * 0.1f;
            Vector2 p = buttonPos[i];
            buttons[i].localPosition = new Vector3(p.x * (0.5f + Utils.OutCubic(t) * 0.5f), p.y * (0.5f + Utils.InOutCubic(t) * 0.5f), 0f);
        }
    }

    public void Pause()
    {
        if (paused) return;
        gameObject.SetActive(true);
        paused = true;
        Time.timeScale = 0f;
    }

    public void Unpause()
    {
        settingsPanel.SetActive(false);
        gameObject.SetActive(false);
        paused = false;
        Time.timeScale = 1f;
    }

    void Settings() { settingsPanel.SetActive(!settingsPanel.activeSelf); }

    // Quitting four times gives the run up.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryQuit()
    {
        timesQuitPressed++;
        if (timesQuitPressed < 4)
        {
            Debug.Log("Press quit " + (4 - timesQuitPressed) + " more time(s) to give up this run.");
            return;
        }
        Debug.Log("You gave up this run.");
        PlayerCamera.main.selfDestructActive = true;
        Unpause();
        PlayerCamera.main.Invoke("ToMainMenu", 1f);
    }
}
