// Stand-in for the game's own assembly: the player, items, buildings, crystals, climbables, enemies and hazards.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

/// <summary>
/// Gives the player, items, buildings, crystals, climbables, enemies and hazards simple per-frame
/// behaviour. Most of it reads PlayerCamera.main.body to check distance from the player, and
/// reports what happens through Debug.Log or Talker.Say. Shared state lives in statics that Awake
/// fills: PlayerCamera.main, RadiationLine.line, Item.allItems and Climbable.allClimbables, and
/// Climbable removes itself from its list in OnDestroy. Body falls against the solid blocks of
/// WorldGeneration.world. Buildings that need ground move down onto the next solid block whenever
/// their chunk's ChunkUpdated event fires, and are destroyed if none is left below. Timed events
/// such as dynamite, mines, unstable crystals and EndSequence use Invoke or a per-frame countdown.
/// </summary>
public class Body : MonoBehaviour
{
    public bool alive = true, isDying, isCriticallyDying, sleeping, standing = true, grounded = true, isRight = true;
    public float consciousness = 100f, bloodOxygen = 100f, temperature = 37f;
    public float happiness = 50f, caffeinated, hearingLoss, hunger = 100f, thirst = 100f;
    public Climbable currentClimbable;
    public Rigidbody2D rb;
    public List<Limb> limbs = new List<Limb>();
    public int charType;

    public Limb LimbNamed(string name)
    {
        foreach (Limb l in limbs) if (l.name == name) return l;
        return null;
    }

    // Plain falling: gravity until the feet reach a solid block.
    void Update()
    {
        var w = WorldGeneration.world;
        if (!alive || w == null || w.generatingWorld || currentClimbable != null || rb == null) return;
        Vector3 p = transform.position;
        while (w.Solid(p.x, p.y)) p.y = Mathf.FloorToInt(p.y) + 1f;
        grounded = w.Solid(p.x, p.y - 0.05f);
        Vector2 v = rb.velocity;
        if (grounded) { if (v.y < 0f) v.y = 0f; }
        else
        {
            v.y -= 20f * Time.deltaTime;
            float ny = p.y + v.y * Time.deltaTime;
            for (float y = p.y; y >= ny; y -= 0.5f)
                if (w.Solid(p.x, Mathf.Max(y, ny) - 0.01f)) { ny = Mathf.FloorToInt(Mathf.Max(y, ny) - 0.01f) + 1f; v.y = 0f; grounded = true; break; }
            p.y = ny;
        }
        if (v.x != 0f) isRight = v.x > 0f;
        p.x += v.x * Time.deltaTime;
        rb.velocity = v;
        transform.position = p;
    }
}

public class Limb : MonoBehaviour
{
    public Body body;
    public bool dismembered;
    public float totalBleedAmount;
}

public class Talker : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Talk(string text) { Debug.Log("Talk: " + text); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Talk(string text, float duration) { Debug.Log("Talk: " + text); }

    public static void Say(string text)
    {
        if (PlayerCamera.main != null && PlayerCamera.main.body != null)
            PlayerCamera.main.body.GetComponent<Talker>().Talk(text);
    }
}

public class PlayerCamera : MonoBehaviour
{
    public static PlayerCamera main;
    public Body body;
    public bool selfDestructActive;
    public Vector2? chipHeight;

    void Awake() { main = this; }

    void Update()
    {
        if (body != null) transform.position = new Vector3(body.transform.position.x, body.transform.position.y, -10f);
    }

    public void SetChipIndicatorPos(Vector2? pos) { chipHeight = pos; }

    public void ToMainMenu()
    {
        Time.timeScale = 1f;
        PauseHandler.paused = false;
        SceneManager.LoadScene("PreGen");
    }

    // type 0 is death; anything else is one of the endings.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EndSequence(int type)
    {
        if (type == 0)
        {
            body.alive = false;
            Debug.Log("You died.");
        }
        else Debug.Log("Ending " + type + " reached. The run is over.");
        Invoke("ToMainMenu", 3f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LifePodShake() { Debug.Log("Camera shake: life pod landed."); }
}

public class Item : MonoBehaviour
{
    public static List<Item> allItems = new List<Item>();
    public string id;
    public float condition = 100f;
    public bool favourited;
    public string label = "";
    public int colorSwatch;

    void Awake() { allItems.Add(this); }
}

public class ItemLock : MonoBehaviour { }

public class CustomItemBehaviour : MonoBehaviour
{
    public int state;

    // Switches a light on or off.
    public virtual void Use() { state = state == 0 ? 1 : 0; }
}

public class Dynamite : CustomItemBehaviour
{
    public override void Use()
    {
        if (IsInvoking("DynamiteExplode")) return;
        state = 1;
        Invoke("DynamiteExplode", 5f);
    }

    void DynamiteExplode()
    {
        Debug.Log("Dynamite exploded.");
        var w = WorldGeneration.world;
        int cx = Mathf.FloorToInt(transform.position.x), cy = Mathf.FloorToInt(transform.position.y);
        if (w != null)
            for (int x = cx - 2; x <= cx + 2; x++)
                for (int y = cy - 2; y <= cy + 2; y++)
                    if ((x - cx) * (x - cx) + (y - cy) * (y - cy) <= 4 && w.GetBlock(x, y) != 0) w.SetBlock(x, y, 0);
        Destroy(gameObject);
    }
}

public class Container : MonoBehaviour
{
    public string defaultItem;
    bool filled;

    void Start()
    {
        if (filled || string.IsNullOrEmpty(defaultItem)) return;
        filled = true;
        LoadItem(Utils.Create(defaultItem, null).GetComponent<Item>());
    }

    public void LoadItem(Item item)
    {
        item.transform.SetParent(transform, false);
        item.transform.localPosition = Vector3.zero;
        item.gameObject.SetActive(false);
    }
}

[AttributeUsage(AttributeTargets.Class)]
public class Saveable : Attribute { }

[Saveable]
public class Battery : MonoBehaviour
{
    public float charge = 100f;
    public int cycles;
}

public class UsableObject : MonoBehaviour { }

public class BuildingEntity : MonoBehaviour
{
    public string id;
    public string description = "";
    public float maxHealth = 100f;
    float _health;
    public Vector2Int blockPlacedOn;
    public bool requireGround;

    public float health { get { return _health; } }

    void Start()
    {
        if (_health <= 0f) _health = maxHealth;
        var w = WorldGeneration.world;
        if (!requireGround || w == null) return;
        if (blockPlacedOn == Vector2Int.zero)
            blockPlacedOn = new Vector2Int(Mathf.FloorToInt(transform.position.x), Mathf.FloorToInt(transform.position.y) - 1);
        int cx = blockPlacedOn.x / WorldGeneration.CHUNKSIZE, cy = blockPlacedOn.y / WorldGeneration.CHUNKSIZE;
        if (cx >= 0 && cy >= 0 && cx < w.ChunkUpdated.GetLength(0) && cy < w.ChunkUpdated.GetLength(1))
            w.ChunkUpdated[cx, cy].AddListener(CheckSeating);
        CheckSeating();
    }

    public void Damage(float amount)
    {
        _health -= amount;
        if (_health < 0.5f) Destroy(gameObject);
    }

    // Drops a building that needs ground onto the next solid block below, or breaks it when there is none.
    public void CheckSeating()
    {
        var w = WorldGeneration.world;
        if (this == null || !requireGround || w == null) return;
        int x = blockPlacedOn.x, y = blockPlacedOn.y;
        if (w.GetBlock(x, y) != 0) return;
        int ny = y;
        while (ny >= 0 && w.GetBlock(x, ny) == 0) ny--;
        if (ny < 0) { Destroy(gameObject); return; }
        Vector3 p = transform.position;
        transform.position = new Vector3(p.x, p.y - (y - ny), p.z);
        blockPlacedOn = new Vector2Int(x, ny);
    }
}

public class TraderItem
{
    public string id;
    public bool bought;
    public int value;
    public TraderScript.TraderItemPreference preference;
}

public class TraderScript : MonoBehaviour
{
    public enum TraderItemPreference { Neutral, Likes, Dislikes }
    public int character;
    public int valueGiven, totalValueGiven;
    public float reputation, hostility;
    public bool startedConvo;
    public List<TraderItem> items;

    public bool hostile { get { return hostility >= 50f; } }

    void Start()
    {
        if (items != null && items.Count > 0) return;
        items = new List<TraderItem>
        {
            new TraderItem { id = "bandage", value = 10, preference = TraderItemPreference.Likes },
            new TraderItem { id = "battery", value = 25 },
            new TraderItem { id = "dynamite", value = 40, preference = TraderItemPreference.Dislikes },
        };
    }
}

public class CorpseScript : MonoBehaviour
{
    bool didComment;

    void Update()
    {
        var cam = PlayerCamera.main;
        if (didComment || cam == null || cam.body == null) return;
        if (Vector2.Distance(cam.body.transform.position, transform.position) > 4f) return;
        didComment = true;
        Talker.Say("Poor soul. Didn't make it.");
    }
}

public class CrystalEffect
{
    public CrystalBehaviour crystal;
    public virtual void Start() { }
    public virtual void Update() { }
    public virtual void OnHit() { }
}

public class CrystalUnstable : CrystalEffect
{
    bool timerStarted;
    float timer;

    public override void OnHit()
    {
        if (timerStarted) return;
        timerStarted = true;
        timer = 5f;
        Talker.Say("The crystal is humming...");
    }

    public override void Update()
    {
        if (!timerStarted) return;
        timer -= Time.deltaTime;
        if (timer <= 0f) crystal.Explode();
    }
}

public class CrystalGlow : CrystalEffect
{
    public override void Start()
    {
        var l = crystal.GetComponent<Light2D>();
        l.intensity = 2f;
        l.pointLightOuterRadius = 6f;
    }
}

public class CrystalWarmth : CrystalEffect
{
    public override void Update()
    {
        var b = PlayerCamera.main == null ? null : PlayerCamera.main.body;
        if (b != null && Vector2.Distance(b.transform.position, crystal.transform.position) < 3f)
            b.temperature = Mathf.Min(37f, b.temperature + Time.deltaTime);
    }
}

public class CrystalBehaviour : MonoBehaviour
{
    List<CrystalEffect> effects = new List<CrystalEffect>();
    bool hasBeenExamined;
    public ChunkScript currentChunk;

    void Start()
    {
        if (effects.Count > 0) return;
        var rng = WorldGeneration.world != null ? WorldGeneration.world.rng : new System.Random(1);
        effects.Add(new CrystalUnstable());
        effects.Add(rng.Next(2) == 0 ? (CrystalEffect)new CrystalGlow() : new CrystalWarmth());
        foreach (var e in effects) { e.crystal = this; e.Start(); }
        SetColor(new Color((float)rng.NextDouble(), 0.3f, 1f, 1f));
        if (WorldGeneration.world != null) CheckCurrentChunk(WorldGeneration.world.GetClosestChunkScript(transform.position));
    }

    void Update()
    {
        foreach (var e in effects.ToArray()) e.Update();
    }

    public void SetColor(Color c)
    {
        GetComponent<SpriteRenderer>().color = c;
        GetComponent<Light2D>().color = c;
    }

    public void CheckCurrentChunk(ChunkScript chunk) { currentChunk = chunk; }

    // What the player does when they look at it.
    public void Examine()
    {
        hasBeenExamined = true;
        var be = GetComponent<BuildingEntity>();
        be.description = "A crystal with " + effects.Count + " effects.";
        Talker.Say(be.description);
    }

    // Hitting it wakes its effects.
    public void Disturb()
    {
        foreach (var e in effects) e.OnHit();
    }

    public void Explode()
    {
        Debug.Log("A crystal exploded.");
        Destroy(gameObject);
    }
}

public class Climbable : MonoBehaviour
{
    public static List<Climbable> allClimbables;
    public List<Vector2> points = new List<Vector2>();
    public float downwardsVelocity;
    public float totalLength;

    void Awake()
    {
        if (allClimbables == null) allClimbables = new List<Climbable>();
        allClimbables.Add(this);
    }

    void OnDestroy()
    {
        if (allClimbables != null) allClimbables.Remove(this);
    }

    public void CalculateTotalLength()
    {
        totalLength = 0f;
        for (int i = 1; i < points.Count; i++) totalLength += Vector2.Distance(points[i - 1], points[i]);
    }
}

// Enemies keep their health on the BuildingEntity beside them.
public class Enemy : MonoBehaviour
{
    public void Hit(float damage) { GetComponent<BuildingEntity>().Damage(damage); }
}
public class GuardScript : Enemy { }
public class TurretScript : Enemy { }
public class CeilingTurret : Enemy { }
public class LaserDroneScript : Enemy { }
public class CrystalEnemy : Enemy { }
public class SpiderHandler : Enemy { }
public class ElderThornbackBehaviour : Enemy { }
public class ScrapEaterScript : Enemy { }

public class BloodSuckerScript : Enemy
{
    Limb limb;

    void Update()
    {
        var b = PlayerCamera.main == null ? null : PlayerCamera.main.body;
        if (limb == null && b != null && b.alive && Vector2.Distance(b.transform.position, transform.position) < 1f)
            limb = b.LimbNamed("Torso");
        if (limb != null) limb.totalBleedAmount += Time.deltaTime;
    }

    public void Detach() { limb = null; }
}

// Hazards: each catches the player when they step onto it.
public class BearTrap : MonoBehaviour
{
    public Limb caughtLimb;

    void Update()
    {
        var b = PlayerCamera.main == null ? null : PlayerCamera.main.body;
        if (caughtLimb != null || b == null || !b.alive) return;
        if (Mathf.Abs(b.transform.position.x - transform.position.x) < 0.6f && Mathf.Abs(b.transform.position.y - transform.position.y) < 1f)
        {
            caughtLimb = b.LimbNamed("LegL");
            Talker.Say("Argh! A bear trap!");
        }
    }

    public void Release() { caughtLimb = null; }
}

public class GrabberPlant : MonoBehaviour
{
    Rigidbody2D grabBody;

    void Update()
    {
        var b = PlayerCamera.main == null ? null : PlayerCamera.main.body;
        if (grabBody == null && b != null && b.alive && Vector2.Distance(b.transform.position, transform.position) < 1.5f)
            grabBody = b.LimbNamed("ArmL").GetComponent<Rigidbody2D>();
    }

    public void Release() { grabBody = null; }
}

public class MineScript : MonoBehaviour
{
    bool pressed, exploded;

    void Update()
    {
        var b = PlayerCamera.main == null ? null : PlayerCamera.main.body;
        if (!pressed && b != null && Vector2.Distance(b.transform.position, transform.position) < 0.6f) Press();
    }

    public void Press()
    {
        if (pressed) return;
        pressed = true;
        Invoke("Explode", 3f);
    }

    void Explode()
    {
        exploded = true;
        Debug.Log("A mine exploded.");
        Destroy(gameObject);
    }
}

public class RadiationLine : MonoBehaviour
{
    public static RadiationLine line;
    public bool active;
    public float speed = 0.5f;

    void Awake() { line = this; }

    void Update()
    {
        if (active) transform.position += Vector3.down * speed * Time.deltaTime;
    }
}
