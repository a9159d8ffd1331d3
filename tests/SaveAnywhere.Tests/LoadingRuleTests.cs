/*
 * In-process tests, run against the game's engine, of the rules that restoring a save rests on:
 * resolving object templates, copying saved component fields, rebuilding crystals and climbables,
 * matching lights, restoring merc-run state, importing and using slots, checking a pending
 * restore, and reading the cheat flag. Each test starts with Statics.NewData to reset shared
 * state. The "statics" collection keeps these tests from running in parallel with others in that
 * collection, because they share static game state. Private fields are read and reset through
 * HarmonyLib's AccessTools reflection, and Engine.Frame advances the game by one frame where an
 * effect needs a frame to land.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using Xunit;

namespace SaveAnywhere.Tests
{
    /// <summary>The rules loading rests on: templates, saved components, crystals, veins, lights, merc run, slots.</summary>
    [Collection("statics")]
    public class LoadingRuleTests
    {
        // The run scene as a new run on layer 1; generated unless told otherwise.
        static WorldGeneration Run(bool generate = true)
        {
            // Clearing loadedRun and calling RunState.New make the Game scene start as a new run.
            // Generation is then pumped for up to 200 frames. With generate false no frame runs,
            // and the assertion requires that no world exists yet.
            SaveSystem.loadedRun = false;
            RunState.New(0);
            SceneManager.LoadScene("Game");
            WorldGeneration w = WorldGeneration.world;
            for (int i = 0; generate && i < 200 && !w.worldExists; i++) Engine.Frame();
            Assert.Equal(generate, w.worldExists);
            return w;
        }

        static T Live<T>(string name) where T : Component
        {
            // Returns the first live component whose object name starts with the prefix. First
            // throws when there is none.
            return Object.FindObjectsOfType<T>().First(c => c.name.StartsWith(name));
        }

        static GameObject Make(string res, float x, float y, Transform parent = null)
        {
            GameObject g = Utils.Create(res, parent);
            g.transform.position = new Vector3(x, y, 0f);
            return g;
        }

        [Fact]
        public void PrefabsNameEachTemplateAndLoadItBack()
        {
            Statics.NewData();
            // BaseName drops every "(Clone)" suffix and the space before them: "Door
            // (Clone)(Clone)" becomes "Door".
            Assert.Equal("Door", Prefabs.BaseName("Door (Clone)(Clone)"));
            GameObject crate = Utils.Create("Structures/crate", null);
            // The keys tried here take three forms: "R:" plus a Resources path, "C:" plus a
            // container prefab and a child index path after "|", and "N:" plus a building id.
            Assert.Equal("R:Structures/crate", Prefabs.ForBuilding(crate));
            // A crate with a lid: only the camp's crate has one, so that template wins over the direct one.
            GameObject spawns = Resources.Load<GameObject>("Special/Spawns");
            // The camp crate is child 0, then 0, then 0 under Spawns, which is exactly the
            // "|0/0/0" path expected below.
            Transform campCrate = spawns.transform.GetChild(0).GetChild(0).GetChild(0);
            var roots = AccessTools.Field(typeof(Prefabs), "roots");
            roots.SetValue(null, null);   // built once per process; this boot's templates are wanted
            // The lid is attached to the camp template only for this check. It makes that template
            // the only crate template with a lid child.
            Transform lid = new GameObject("lid").transform;
            lid.SetParent(campCrate, false);
            try
            {
                GameObject lidded = Utils.Create("Structures/crate", null);
                new GameObject("lid").transform.SetParent(lidded.transform, false);
                // An instance with the same lid child resolves to the camp template rather than to
                // R:Structures/crate.
                Assert.Equal("C:Special/Spawns|0/0/0", Prefabs.ForBuilding(lidded));
            }
            finally
            {
                // The finally block detaches the lid and clears the cache, so later lookups
                // rebuild from the unmodified templates.
                lid.SetParent(null, false);
                roots.SetValue(null, null);
            }
            // An object that matches no template falls back to "N:" plus its BuildingEntity id.
            GameObject odd = new GameObject("mystery(Clone)");
            odd.AddComponent<BuildingEntity>().id = "mystery";
            Assert.Equal("N:mystery", Prefabs.ForBuilding(odd));

            Assert.Same(Resources.Load<GameObject>("Structures/crate"), Prefabs.Load("R:Structures/crate"));
            Assert.Same(campCrate.gameObject, Prefabs.Load("C:Special/Spawns|0/0/0"));
            // An empty child path after "|" resolves to the container prefab itself.
            Assert.Same(spawns, Prefabs.Load("C:Special/Spawns|"));
            GameObject byName = Prefabs.Load("N:crate");
            Assert.Equal("crate", byName.name);
            Assert.Equal("crate", byName.GetComponent<BuildingEntity>().id);
            // Each bad key must give null rather than throw. The cases cover null and empty keys,
            // an empty name, a missing resource, an out-of-range child index, an unknown
            // container, an id with no template, and an unknown prefix.
            foreach (string bad in new[] { null, "", "N:", "R:Structures/nothing", "C:Special/Spawns|0/2", "C:Nowhere|0", "N:mystery", "X:crate" })
                Assert.Null(Prefabs.Load(bad));
        }

        [Fact]
        public void CompsKeepSaveableFieldsAndPutThemBack()
        {
            Statics.NewData();
            GameObject bat = Utils.Create("battery", null);
            bat.GetComponent<Battery>().charge = 42f;
            bat.GetComponent<Battery>().cycles = 3;
            string json = Comps.Capture(bat);
            Assert.StartsWith("Battery,", Assert.Single(JObject.Parse(json).Properties()).Name);   // the type's full name
            // An object with nothing saveable captures as null rather than as an empty object.
            Assert.Null(Comps.Capture(Utils.Create("bandage", null)));

            GameObject bare = new GameObject("bare");
            // Apply adds the component when the object lacks it.
            Comps.Apply(bare, json);
            Battery b = bare.GetComponent<Battery>();
            Assert.Equal((42f, 3), (b.charge, b.cycles));
            // The unknown type and the unknown field are ignored. The string "lots" cannot become
            // cycles, so cycles keeps 3 while charge still updates to 7.5.
            Comps.Apply(bare, "{\"NoSuchType\":{\"x\":1},\"Battery\":{\"cycles\":\"lots\",\"nosuch\":1,\"charge\":7.5}}");
            Assert.Equal((7.5f, 3), (b.charge, b.cycles));
            // Apply writes into the existing Battery instead of adding a second one.
            Assert.Single(bare.GetComponents<Battery>());
        }

        [Fact]
        public void CrystalsComeBackWithTheirEffectsOrDead()
        {
            Statics.NewData();
            Run();
            const string res = "R:Structures/crystal";
            var effects = AccessTools.Field(typeof(CrystalBehaviour), "effects");
            var examined = AccessTools.Field(typeof(CrystalBehaviour), "hasBeenExamined");
            BuildingEntity be = Live<CrystalBehaviour>("crystal").GetComponent<BuildingEntity>();
            GameObject g = be.gameObject;
            // Examining sets the private hasBeenExamined flag, which must survive the round trip.
            g.GetComponent<CrystalBehaviour>().Examine();
            Light2D li = g.GetComponent<Light2D>();
            // The light is set to non-default values so the test can show they are restored over
            // what the glow sets up on start.
            li.intensity = 3f; li.falloffIntensity = 0.25f; li.volumeIntensityEnabled = true; li.volumeIntensity = 0.5f; li.pointLightOuterRadius = 9f;
            Color col = g.GetComponent<SpriteRenderer>().color;
            JObject alive = Crystals.Capture(be, res);
            // An object without crystal behaviour captures as null.
            Assert.Null(Crystals.Capture(Live<BuildingEntity>("crate"), "R:Structures/crate"));

            GameObject copy = Utils.Create("Structures/crystal", null);
            Crystals.Apply(copy, alive);
            CrystalBehaviour cb = copy.GetComponent<CrystalBehaviour>();
            var fx = (List<CrystalEffect>)effects.GetValue(cb);
            Assert.Contains("CrystalUnstable", alive["fx"].Select(t => (string)t));
            // The effects are rebuilt in the saved order, by full type name.
            Assert.Equal(alive["fx"].Select(t => (string)t), fx.Select(e => e.GetType().FullName));
            Assert.All(fx, e => Assert.Same(cb, e.crystal));
            Assert.True((bool)examined.GetValue(cb));
            Assert.NotNull(cb.currentChunk);
            Assert.Equal("CrystalDistort(Clone)", copy.transform.GetChild(0).name);   // two effects distort it
            Assert.Equal(col, copy.GetComponent<SpriteRenderer>().color);
            Light2D cl = copy.GetComponent<Light2D>();   // over what CrystalGlow.Start set
            Assert.Equal((col, 3f, 0.25f, true, 0.5f, 9f), (cl.color, cl.intensity, cl.falloffIntensity, cl.volumeIntensityEnabled, cl.volumeIntensity, cl.pointLightOuterRadius));
            Assert.Equal("A crystal with 2 effects.", copy.GetComponent<BuildingEntity>().description);

            // Saved as not a crystal: it loses its behaviour and turns magenta or cyan.
            Crystals.Apply(g, null);
            Color dead = g.GetComponent<SpriteRenderer>().color;
            Assert.True(dead == Color.magenta || dead == Color.cyan);
            // Removing the components takes effect only after a frame, so they are checked after
            // Engine.Frame.
            Engine.Frame();
            Assert.Null(g.GetComponent<CrystalBehaviour>());
            Assert.Null(g.GetComponent<UsableObject>());
            // A dead crystal is still captured, and a fresh copy loses what the prefab gave it.
            JObject gone = Crystals.Capture(be, res);
            // The dead crystal is recorded as not alive, not usable and with an empty effect list.
            Assert.Equal((false, false), ((bool)gone["alive"], (bool)gone["usable"]));
            Assert.Empty((JArray)gone["fx"]);
            GameObject copy2 = Utils.Create("Structures/crystal", null);
            Crystals.Apply(copy2, gone);
            // A fresh prefab copy takes on the dead colour and then drops its behaviour and its
            // UsableObject after a frame.
            Assert.Equal(dead, copy2.GetComponent<SpriteRenderer>().color);
            Engine.Frame();
            Assert.Null(copy2.GetComponent<CrystalBehaviour>());
            Assert.Null(copy2.GetComponent<UsableObject>());
        }

        [Fact]
        public void VeinsKeepTheirShapeAndOldOnesAreRebuiltFromTheGround()
        {
            Statics.NewData();
            Run();
            GameObject vein = Live<Climbable>("vein").gameObject;
            vein.GetComponent<SpriteRenderer>().color = new Color(0.1f, 0.2f, 0.3f, 0.4f);
            vein.GetComponent<SpriteRenderer>().size = new Vector2(2f, 9f);
            var o = new JObject();
            // Capture writes into a JObject supplied by the caller rather than returning one.
            Veins.Capture(vein, o);
            GameObject copy = Utils.Create("Structures/vein", null);
            Veins.Apply(copy, o);
            Climbable c = copy.GetComponent<Climbable>();
            Assert.Equal(new Color(0.1f, 0.2f, 0.3f, 0.4f), copy.GetComponent<SpriteRenderer>().color);
            Assert.Equal(new Vector2(2f, 9f), copy.GetComponent<SpriteRenderer>().size);
            Assert.Equal(vein.GetComponent<Climbable>().points, c.points);
            // The copy's climbable speed and length come back as 2 and 9.
            Assert.Equal((2f, 9f), (c.downwardsVelocity, c.totalLength));
            var ro = new JObject();
            Veins.Capture(Live<Climbable>("climbingrope").gameObject, ro);
            GameObject rope = Utils.Create("Structures/climbingrope", null);
            Veins.Apply(rope, ro);
            // A rope's child is scaled to its length out of 25 units; here 9/25 = 0.36, and Apply
            // carries that scale over.
            Assert.Equal(9f / 25f, rope.transform.GetChild(0).localScale.y, 4);

            // Without points: a vein spans the cave (floor below y 12, ceiling at 21); a rope hangs
            // to the cave floor, or its full 25 units from the sky; a vein with no ceiling stays as it is.
            GameObject old = Make("Structures/vein", 30.5f, 16f);
            old.transform.localScale = new Vector3(0.5f, 1f, 1f);
            GameObject sky = Make("Structures/vein", 48.5f, 50f);
            GameObject caveRope = Make("Structures/climbingrope", 22.5f, 20.5f);
            GameObject skyRope = Make("Structures/climbingrope", 48.5f, 62f);
            // Repair rebuilds points only for climbables that have none.
            Veins.Repair();
            Climbable v = old.GetComponent<Climbable>();
            Assert.Equal(2, v.points.Count);
            Assert.Equal((30.5f, 30.5f), (v.points[0].x, v.points[1].x));
            // The lower point lands just under the cave floor, about 11.95, and the upper point at
            // the ceiling, 21.
            Assert.Equal(11.95f, v.points[0].y, 1);
            Assert.Equal(21f, v.points[1].y, 1);
            // The vein is re-centred between its ends: (11.95 + 21) / 2 ≈ 16.48.
            Assert.Equal((v.points[0].y + v.points[1].y) / 2f, old.transform.position.y, 3);
            // The sprite height is one unit shorter than the span: 21 - 11.95 - 1 ≈ 8.05.
            Assert.Equal(v.points[1].y - v.points[0].y - 1f, old.GetComponent<SpriteRenderer>().size.y, 3);
            Assert.Equal(5f, v.downwardsVelocity, 3);
            // The length is the full span, about 9.05, and the speed is reset to 5.
            Assert.Equal(v.points[1].y - v.points[0].y, v.totalLength, 3);
            Assert.Empty(sky.GetComponent<Climbable>().points);
            List<Vector2> cp = caveRope.GetComponent<Climbable>().points;
            Assert.Equal(11.95f, cp[0].y, 1);
            Assert.Equal(new Vector2(22.5f, 20.5f), cp[1]);
            // The cave rope spans from about 11.95 up to 20.5, so its child scale is (20.5 -
            // 11.95) / 25 ≈ 0.34.
            Assert.Equal((20.5f - cp[0].y) / 25f, caveRope.transform.GetChild(0).localScale.y, 3);
            // With no floor within reach, the sky rope hangs its full 25 units from 62 down to 37,
            // giving a child scale of 1.
            Assert.Equal(new List<Vector2> { new Vector2(48.5f, 37f), new Vector2(48.5f, 62f) }, skyRope.GetComponent<Climbable>().points);
            Assert.Equal(1f, skyRope.transform.GetChild(0).localScale.y, 3);
        }

        [Fact]
        public void LightsMatchByHolderFirstThenById()
        {
            Statics.NewData();
            Body body = new GameObject("Player").AddComponent<Body>();
            Transform belt = new GameObject("Belt").transform, pack = new GameObject("Pack").transform;
            belt.SetParent(body.transform, false);
            pack.SetParent(body.transform, false);
            CustomItemBehaviour beltLight = Utils.Create("flashlight", belt).GetComponent<CustomItemBehaviour>();
            CustomItemBehaviour packLight = Utils.Create("flashlight", pack).GetComponent<CustomItemBehaviour>();
            CustomItemBehaviour lamp = Utils.Create("emergencylight", pack).GetComponent<CustomItemBehaviour>();
            CustomItemBehaviour fuse = Utils.Create("dynamite", pack).GetComponent<CustomItemBehaviour>();
            Utils.Create("bandage", pack);
            fuse.state = 1;
            // The pack is inactive, yet the lamp inside it is still captured below.
            pack.gameObject.SetActive(false);
            var m = new JObject();
            Lights.CaptureBody(body, m);
            Assert.Null(m["lights"]);   // a lit fuse isn't a light
            lamp.state = 2;
            Lights.CaptureBody(body, m);
            JToken e = Assert.Single((JArray)m["lights"]);
            // The key joins the item id and the holder's name with "|".
            Assert.Equal(("emergencylight", "emergencylight|Pack", 2), ((string)e["id"], (string)e["key"], (int)e["st"]));

            // The belt's entry takes the belt light even though a stray flashlight entry comes first;
            // that one falls back to the pack's, and the third finds none left.
            lamp.state = 0;
            Snapshot s = SavingRuleTests.Snap("r");
            s.Meta["lights"] = JArray.Parse("[{id:'flashlight',key:'flashlight|Pocket',st:3},{id:'flashlight',key:'flashlight|Belt',st:1}," +
                "{id:'flashlight',key:'flashlight|Hand',st:4},{id:'dynamite',key:'dynamite|Pack',st:5}]");
            Lights.ApplyBody(body, s);
            // The lamp stays 0 because no entry names it. The fuse stays 1 even though a dynamite
            // entry with state 5 targets the pack.
            Assert.Equal((1, 3, 0, 1), (beltLight.state, packLight.state, lamp.state, fuse.state));
        }

        [Fact]
        public void MercRunComesBackWithItsFlagsAndChip()
        {
            Statics.NewData();
            WorldGeneration w = Run();
            // The ball flag and the chip are private fields of WorldGeneration, reached by
            // reflection.
            var ball = AccessTools.Field(typeof(WorldGeneration), "spawnedMercBall");
            var chip = AccessTools.Field(typeof(WorldGeneration), "chip");
            PlayerCamera cam = PlayerCamera.main;
            w.biomeDepth = 1;
            Item far = Make("regenerationchip", 70f, 40f).GetComponent<Item>();
            Item near = Make("regenerationchip", 20f, 40f).GetComponent<Item>();
            // This chip is parented to the player's body and so counts as carried.
            Make("regenerationchip", 22f, 40f, cam.body.transform);   // carried, so never the chip
            Make("capacitorchip", 22f, 40f);                           // another layer's chip

            w.canStartMercRun = true;
            Snapshot s = SavingRuleTests.Snap("r", 1);
            // The saved flags and chip position are applied as stored.
            s.Meta["canmerc"] = false; s.Meta["mercball"] = true; s.Meta["chipx"] = 22f; s.Meta["chipy"] = 40f;
            Merc.Apply(w, s);
            Assert.False(w.canStartMercRun);
            Assert.True((bool)ball.GetValue(w));
            // The chip chosen is the loose regenerationchip nearest the saved 22,40: the one at
            // 20,40, not the carried one at 22,40 or the capacitor chip.
            Assert.Same(near.transform, chip.GetValue(w));
            Assert.Equal(new Vector2(22f, 40f), cam.chipHeight.Value);

            // An older save without the flags: the world decides.
            ball.SetValue(w, false);
            chip.SetValue(w, null);
            cam.chipHeight = null;
            w.canStartMercRun = true;
            Snapshot old = SavingRuleTests.Snap("r", 1);
            // With no flags saved and nothing else set up, Apply changes nothing.
            Merc.Apply(w, old);
            Assert.True(w.canStartMercRun);
            Assert.False((bool)ball.GetValue(w));
            Assert.Null(chip.GetValue(w));
            Assert.Null(cam.chipHeight);
            // Once a nanotechscanner exists, Apply sets the ball flag.
            Utils.Create("nanotechscanner", null);
            Merc.Apply(w, old);
            Assert.True((bool)ball.GetValue(w));
            ball.SetValue(w, false);
            w.isMercRun = true;
            Merc.Apply(w, old);
            Assert.False(w.canStartMercRun);
            Assert.True((bool)ball.GetValue(w));
            // During a merc run, merc start is blocked and the chip becomes the first loose
            // regenerationchip, which is the one at 70,40 because it was made first.
            Assert.Same(far.transform, chip.GetValue(w));   // the first loose one
            Assert.Equal(new Vector2(70f, 40f), cam.chipHeight.Value);
        }

        [Fact]
        public void ImportTakesOnlyOurSavesAndUseMakesOneCurrent()
        {
            string data = Statics.NewData();
            Slots.CurrentRun = "mine";
            Slots.Store(SavingRuleTests.Snap("mine"), 1, false, 1, 0f, 0, "Normal", 0);
            SlotInfo before = Assert.Single(Slots.LoadIndex());
            // The game's own save isn't one of ours.
            Assert.False(Slots.Import(1, SaveSystem.Zip("{\"cheatedSave\":false}"), "{\"runId\":\"x\",\"layer\":3}"));
            Assert.False(Slots.Import(1, new byte[] { 1, 2, 3 }, null));
            SlotInfo after = Assert.Single(Slots.LoadIndex());
            Assert.Equal((before.Run, before.Hash, before.Layer), (after.Run, after.Hash, after.Layer));
            Assert.False(File.Exists(Slots.PathOf(1) + ".cloud"));

            // The snapshot is written to a file and read back so Import gets real snapshot bytes.
            Snapshot cloud = SavingRuleTests.Snap("theirs", 4);
            Directory.CreateDirectory(data);
            cloud.Write(Path.Combine(data, "cloud.sav"));
            byte[] bytes = File.ReadAllBytes(Path.Combine(data, "cloud.sav"));
            // Meta fields override the snapshot: layer 3, character 2, a run time of 125 and the
            // Hardcore run type.
            Assert.True(Slots.Import(2, bytes, "{\"runId\":\"theirs\",\"layer\":3,\"character\":2,\"runTime\":125,\"runType\":\"Hardcore\",\"savedAt\":\"2024-05-01T10:00:00Z\"}"));
            SlotInfo two = Slots.LoadIndex().Single(x => x.Slot == 2);
            Assert.Equal(("theirs", 3, 2, 125f, "Hardcore", 2, cloud.Hash, false), (two.Run, two.Layer, two.Character, two.RunTime, two.RunType, two.Art, two.Hash, two.Auto));
            // savedAt is read as UTC and kept in local time.
            Assert.Equal(new System.DateTime(2024, 5, 1, 10, 0, 0, System.DateTimeKind.Utc).ToLocalTime().Ticks, two.SavedAt.Ticks);
            // Without meta the snapshot's own run and layer are used.
            Assert.True(Slots.Import(Slots.AutoSlot, bytes, null));
            SlotInfo auto = Slots.LoadIndex().Single(x => x.Slot == Slots.AutoSlot);
            // Without meta, the layer comes from the snapshot: Snap with 4 gives layer 5. The run
            // time is 0, and the auto slot is marked Auto.
            Assert.Equal(("theirs", 5, true, 0f), (auto.Run, auto.Layer, auto.Auto, auto.RunTime));

            // Using the auto-save picks the run's newest manual slot as the current one.
            Assert.True(Slots.Use(auto));
            // Use copies the snapshot's game save bytes to Paths.Save and the slot file to
            // Paths.Snap.
            Assert.Equal(cloud.SaveBytes, File.ReadAllBytes(Paths.Save));
            Assert.Equal(File.ReadAllBytes(Slots.PathOf(Slots.AutoSlot)), File.ReadAllBytes(Paths.Snap));
            Assert.Equal(("theirs", 2), (Slots.CurrentRun, Slots.CurrentSlot));
            // An unknown slot returns false and leaves the current run and slot unchanged.
            Assert.False(Slots.Use(new SlotInfo { Slot = 7, Run = "gone" }));
            Assert.Equal(("theirs", 2), (Slots.CurrentRun, Slots.CurrentSlot));
        }

        [Fact]
        public void PendingRestoreNeedsTheSameGridAndLayer()
        {
            Statics.NewData();
            WorldGeneration w = Run(generate: false);
            Snapshot s = SavingRuleTests.Snap("r", 0);
            // The pending snapshot is given the world's own size so only one field differs in each
            // check below.
            s.W = WorldGeneration.Width;
            s.H = WorldGeneration.Height;
            Loader.Pending = s;
            try
            {
                Assert.False(Loader.Matches(w));   // no grid before generation
                for (int i = 0; i < 200 && !w.worldExists; i++) Engine.Frame();
                Assert.True(Loader.Matches(w));
                // A different saved depth, a width off by one, or a height off by one each make
                // Matches false.
                s.Meta["depth"] = 1;
                Assert.False(Loader.Matches(w));
                s.Meta["depth"] = 0;
                s.W--;
                Assert.False(Loader.Matches(w));
                s.W++;
                s.H++;
                Assert.False(Loader.Matches(w));
            }
            finally { Loader.Pending = null; }
        }

        [Fact]
        public void CheatFlagReadsTheGamesSave()
        {
            // OfBytes reads cheatedSave from the zipped game save and gives "TRUE" or "FALSE". It
            // gives "?" when the bytes are not a readable save or the field is missing.
            Assert.Equal("TRUE", CheatFlag.OfBytes(SaveSystem.Zip("{\"biome\":2,\"cheatedSave\":true}")));
            Assert.Equal("FALSE", CheatFlag.OfBytes(SaveSystem.Zip("{\"biome\":2,\"cheatedSave\":false}")));
            Assert.Equal("?", CheatFlag.OfBytes(new byte[] { 1, 2, 3 }));
            Assert.Equal("?", CheatFlag.OfBytes(SaveSystem.Zip("{\"biome\":2}")));
        }
    }
}
