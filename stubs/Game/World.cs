// Stand-in for the game's own assembly: the run scene's world (block grid, fluid, generation, layer modifiers).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

public class ChunkScript
{
    public int x, y;
}

public class FluidManager : MonoBehaviour
{
    public static FluidManager main;
    public byte[,] fluid;

    void Awake() { main = this; }
}

public class LayerModifier
{
    // 0 fog, 1 rain, 2 spore drizzle.
    public static List<LayerModifier> availableModifiers = new List<LayerModifier>
        { new LayerModifier { modifierIndex = 0 }, new LayerModifier { modifierIndex = 1 }, new LayerModifier { modifierIndex = 2 } };
    public int modifierIndex;
    public bool active;

    public void Initialize(WorldGeneration w)
    {
        if (modifierIndex == 0) w.SetFog(0.6f);
        else if (modifierIndex == 1) w.skyMaterial.SetFloat("_RainIntensity", 0.5f);
        else w.fungusRainIntensity = 0.1f;
    }
}

public class WorldGeneration : MonoBehaviour
{
    public enum OverrideSceneType { none, tutorial, ending }
    public const int CHUNKSIZE = 16, Width = 96, Height = 64, SpawnX = 48, Surface = 32;
    public static WorldGeneration world;
    public static Dictionary<string, object> runSettings;
    static int generations;

    ushort[,] worldBlocks;
    public int biomeDepth;
    public OverrideSceneType biomeOverride;
    public bool worldExists, isMercRun, canStartMercRun, generatingWorld;
    bool spawnedMercBall;
    Transform chip;
    public Sprite[] layerGenerationImages;
    public float earthquakeTime, earthquakeIntensity, fungusRainIntensity, fogAmount, layerTimeSpent;
    public GameObject worldGrid, loadingObject;
    public Material skyMaterial;
    public UnityEvent[,] ChunkUpdated;
    public PauseHandler pauseMenu;
    public string loadingText = "";
    string layerPrefix = "", layerDescription = "";
    internal System.Random rng;
    ChunkScript[,] chunks;

    void Awake()
    {
        world = this;
        if (SaveSystem.loadedRun) SaveSystem.TryLoadGame();
        biomeDepth = RunState.depth;
        isMercRun = RunState.mercRun;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        generatingWorld = true;
        loadingObject.SetActive(true);
        canStartMercRun = biomeDepth == 0 && !isMercRun;
        Body body = PlayerCamera.main.body;
        body.charType = RunState.character;
        var st = RunState.body;
        if (st != null)
        {
            body.hunger = Convert.ToSingle(st["hunger"]);
            body.thirst = Convert.ToSingle(st["thirst"]);
            body.happiness = Convert.ToSingle(st["happiness"]);
            body.caffeinated = Convert.ToSingle(st["caffeinated"]);
            body.hearingLoss = Convert.ToSingle(st["hearingLoss"]);
            body.temperature = Convert.ToSingle(st["temperature"]);
        }
        if (GetRunSettingBool("permanentaddiction")) body.caffeinated = 100f;
        if (GetRunSettingBool("mindwiped")) body.happiness -= 25f;
        if (GetRunSettingBool("zeroskills")) body.thirst -= 10f;
        if (GetRunSettingBool("blind")) body.happiness -= 10f;
        if (GetRunSettingBool("amputee")) body.LimbNamed("ArmL").dismembered = true;
        worldBlocks = new ushort[Width, Height];
        FluidManager.main.fluid = new byte[Width, Height];
        int cw = Width / CHUNKSIZE, ch = Height / CHUNKSIZE;
        ChunkUpdated = new UnityEvent[cw, ch];
        chunks = new ChunkScript[cw, ch];
        for (int x = 0; x < cw; x++)
            for (int y = 0; y < ch; y++)
            {
                ChunkUpdated[x, y] = new UnityEvent();
                chunks[x, y] = new ChunkScript { x = x, y = y };
            }
        rng = new System.Random(RunState.seed * 31 + biomeDepth * 997 + ++generations * 7919);
        StartCoroutine(GenerateWorld());
    }

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape) && worldExists && !generatingWorld && pauseMenu != null && PlayerCamera.main.body.alive)
        {
            if (PauseHandler.paused) pauseMenu.Unpause();
            else pauseMenu.Pause();
        }
        if (!worldExists || generatingWorld) return;
        float dt = Time.deltaTime;
        layerTimeSpent += dt;
        RunState.runTime += dt;
        if (earthquakeTime > 0f)
        {
            earthquakeTime = Mathf.Max(0f, earthquakeTime - dt);
            earthquakeIntensity = 0.5f;
        }
        else earthquakeIntensity = Mathf.Max(0f, earthquakeIntensity - dt);
    }

    public ushort GetBlock(int x, int y)
    {
        if (worldBlocks == null || x < 0 || y < 0 || x >= Width || y >= Height) return 0;
        return worldBlocks[x, y];
    }

    // Below the grid counts as solid rock.
    public bool Solid(float x, float y)
    {
        return y < 0f || GetBlock(Mathf.FloorToInt(x), Mathf.FloorToInt(y)) != 0;
    }

    // Mining or placing a block.
    public void SetBlock(int x, int y, ushort id)
    {
        if (worldBlocks == null || x < 0 || y < 0 || x >= Width || y >= Height) return;
        worldBlocks[x, y] = id;
        UpdateWorld();
    }

    public void UpdateWorld()
    {
        if (ChunkUpdated == null) return;
        foreach (UnityEvent e in ChunkUpdated) e.Invoke();
    }

    public void SetLoadingText(string key) { loadingText = Locale.GetOther(key); }

    public void SetFog(float amount) { fogAmount = amount; }

    public ChunkScript GetClosestChunkScript(Vector2 pos)
    {
        int x = Mathf.Clamp(Mathf.FloorToInt(pos.x) / CHUNKSIZE, 0, chunks.GetLength(0) - 1);
        int y = Mathf.Clamp(Mathf.FloorToInt(pos.y) / CHUNKSIZE, 0, chunks.GetLength(1) - 1);
        return chunks[x, y];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool GetRunSettingBool(string name)
    {
        object v;
        if (runSettings == null || !runSettings.TryGetValue(name, out v) || v == null) return false;
        if (v is bool) return (bool)v;
        if (v is string) return (string)v == "1" || ((string)v).Equals("true", StringComparison.OrdinalIgnoreCase);
        return Convert.ToDouble(v) != 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator GenerateWorld()
    {
        yield return WorldPreprocess();
        yield return WorldCreateBackground();
        SetLoadingText("genterrain");
        GenerateTerrain();
        UpdateWorld();
        yield return null;
        SetLoadingText("genobjects");
        SpawnObjects();
        yield return null;
        yield return FinishWorldGeneration();
    }

    IEnumerator WorldPreprocess()
    {
        SetLoadingText("genpreprocess");
        foreach (LayerModifier m in LayerModifier.availableModifiers) m.active = false;
        layerPrefix = layerDescription = "";
        SetFog(0f);
        skyMaterial.SetFloat("_RainIntensity", 0f);
        fungusRainIntensity = 0f;
        ApplyLayerModifiers();
        yield return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void ApplyLayerModifiers()
    {
        if (biomeDepth < 1) return;
        LayerModifier m = LayerModifier.availableModifiers[rng.Next(LayerModifier.availableModifiers.Count)];
        m.Initialize(this);
        m.active = true;
        layerPrefix = Locale.GetOther("layermodifier" + m.modifierIndex);
        layerDescription = Locale.GetOther("layermodifier" + m.modifierIndex + "dsc");
    }

    IEnumerator WorldCreateBackground()
    {
        SetLoadingText("genbackground");
        var bg = new GameObject("Background");
        bg.AddComponent<SpriteRenderer>().sprite = layerGenerationImages[Mathf.Clamp(biomeDepth, 0, layerGenerationImages.Length - 1)];
        bg.transform.position = new Vector3(Width / 2f, Height / 2f, 10f);
        yield return null;
    }

    void GenerateTerrain()
    {
        int phase = rng.Next(100);
        var fluid = FluidManager.main.fluid;
        for (int x = 0; x < Width; x++)
        {
            int h = x >= 36 && x <= 60 ? Surface : Surface + (int)Math.Round(3 * Math.Sin((x + phase) * 0.2)) + rng.Next(-1, 2);
            for (int y = 0; y < h; y++) worldBlocks[x, y] = (ushort)(y < 2 ? 3 : y < h - 4 ? 2 : 1);
        }
        for (int i = 0; i < 20; i++)
        {
            int x = rng.Next(Width), y = rng.Next(2, Surface - 6);
            if (worldBlocks[x, y] == 2) worldBlocks[x, y] = 4;
        }
        // A cave with a pool at its bottom, a vein and a rope.
        for (int x = 18; x <= 34; x++)
            for (int y = 12; y <= 20; y++) worldBlocks[x, y] = 0;
        for (int x = 24; x <= 28; x++) fluid[x, 12] = 200;
    }

    // The height a thing standing in column x stands at.
    public int Top(int x)
    {
        int y = Height - 1;
        while (y >= 0 && GetBlock(x, y) == 0) y--;
        return y + 1;
    }

    GameObject Spawn(string res, float x, float y)
    {
        GameObject g = Utils.Create(res, null);
        g.transform.position = new Vector3(x, y, 0f);
        var be = g.GetComponent<BuildingEntity>();
        if (be != null) be.blockPlacedOn = new Vector2Int(Mathf.FloorToInt(x), Mathf.FloorToInt(y) - 1);
        var it = g.GetComponent<Item>();
        if (it != null) it.condition = 50f + rng.Next(51);
        return g;
    }

    GameObject OnGround(string res, int x) { return Spawn(res, x + 0.5f, Top(x)); }

    void SpawnObjects()
    {
        Body body = PlayerCamera.main.body;
        body.transform.position = new Vector3(SpawnX + 0.5f, Top(SpawnX), 0f);
        OnGround("bandage", 45);
        OnGround("backpack", 51);
        OnGround("battery", 53);
        OnGround("dynamite", 55);
        OnGround("emergencylight", 57).GetComponent<CustomItemBehaviour>().state = 1;
        OnGround("Structures/crate", 43);
        OnGround("Structures/workbench", 59);
        OnGround("Structures/trader", 62).GetComponent<TraderScript>().character = rng.Next(4);
        OnGround("Structures/corpse", 38);
        OnGround("Structures/crystal", 35);
        OnGround("Structures/beartrap", 75);
        OnGround("Structures/mine", 80);
        OnGround("Structures/grabberplant", 84);
        OnGround("Structures/guard", 8);
        OnGround("Structures/turret", 90);
        Spawn("Structures/spider", 19.5f, 12f);

        var vein = Spawn("Structures/vein", 30.5f, 16.5f).GetComponent<Climbable>();
        vein.points = new List<Vector2> { new Vector2(30.5f, 12f), new Vector2(30.5f, 21f) };
        vein.downwardsVelocity = 2f;
        vein.CalculateTotalLength();
        var rope = Spawn("Structures/climbingrope", 22.5f, 21f).GetComponent<Climbable>();
        rope.points = new List<Vector2> { new Vector2(22.5f, 12f), new Vector2(22.5f, 21f) };
        rope.CalculateTotalLength();
        rope.transform.GetChild(0).localScale = new Vector3(1f, 9f / 25f, 1f);

        // A camp from the spawn templates, with a bandage on the ground beside it.
        var camp = Instantiate(Resources.Load<GameObject>("Special/Spawns").transform.GetChild(0).gameObject);
        camp.transform.position = new Vector3(70.5f, Top(70), 0f);
        OnGround("bandage", 69);

        // A few loose things that differ each time a layer is made.
        int extra = 1 + rng.Next(3);
        for (int i = 0; i < extra; i++) OnGround(rng.Next(2) == 0 ? "bandage" : "battery", 64 + rng.Next(24));

        string chipId = ChipFor(biomeDepth);
        if (isMercRun && chipId != null)
        {
            chip = OnGround(chipId, 64 + rng.Next(24)).transform;
            PlayerCamera.main.SetChipIndicatorPos((Vector2)chip.position);
        }
    }

    static string ChipFor(int depth)
    {
        string[] ids = { null, "regenerationchip", "capacitorchip", "swapchip", "rejuvenationchip", null, "aichip", null, "kineticchip" };
        return depth >= 0 && depth < ids.Length ? ids[depth] : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void DistributeMiniBarrels()
    {
        OnGround("minibarrel", 10 + rng.Next(20));
        OnGround("minibarrel", 64 + rng.Next(24));
    }

    IEnumerator FinishWorldGeneration()
    {
        SetLoadingText("genfinishing");
        DistributeMiniBarrels();
        yield return null;
        Body body = PlayerCamera.main.body;
        Vector3 p = body.transform.position;
        var pod = Utils.Create("Lifepod", null);
        pod.transform.position = new Vector3(p.x - 2f, p.y, 0f);
        Sound.Play("lifePodHit", pod.transform.position, false, false, null, 1f, 1f, false, false);
        PlayerCamera.main.LifePodShake();
        new GameObject("ExplosionParticle").transform.position = pod.transform.position;
        Talker.Say("Ugh... layer " + (biomeDepth + 1) + ". " + layerPrefix);
        // Stepping out of the pod, a bit shaken.
        p.x += 0.5f;
        while (Solid(p.x, p.y)) p.y = Mathf.FloorToInt(p.y) + 1f;
        body.transform.position = p;
        body.hunger = Mathf.Max(0f, body.hunger - 5f);
        generatingWorld = false;
        loadingObject.SetActive(false);
        worldExists = true;
    }

    // The way down: the game saves between layers and loads the next one.
    public void Descend()
    {
        if (generatingWorld || biomeDepth >= 9) return;
        SaveSystem.SaveGame();
        SaveSystem.loadedRun = true;
        SceneManager.LoadScene("Game");
    }

    // Using the tech ball on the first layer starts a merc run: the scanner finds a chip on each layer.
    public void StartMercRun()
    {
        if (!canStartMercRun) return;
        isMercRun = RunState.mercRun = true;
        canStartMercRun = false;
        spawnedMercBall = true;
        Vector3 p = PlayerCamera.main.body.transform.position;
        Spawn("nanotechscanner", p.x + 1f, p.y);
    }
}
