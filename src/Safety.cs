/*
 * Decides whether the player may save right now, returning null when allowed or a short reason
 * string. Check runs its tests in a fixed order: run and world state, then the player's body, then
 * environmental and attached-hazard tests in Danger, then an optional scan for enemies within a
 * configured radius. The first failing test decides the message, so earlier tests win when several
 * apply. Private fields and types used by the hazard tests are resolved once by reflection, and a
 * test is skipped when its field or type cannot be found. The enemy type list is built lazily on
 * the first scan and kept afterwards.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SaveAnywhere
{
    // saving in the middle of danger would just mean loading straight back into it.
    internal static class Safety
    {
        /// <summary>
        /// Distance used for mines, lit dynamite and unstable crystals.
        /// </summary>
        private const float BlastRadius = 20f;

        /// <summary>
        /// These are resolved by name, so a name that matches no loaded type is dropped instead of
        /// failing.
        /// </summary>
        private static readonly string[] EnemyNames = {
            "GuardScript", "TurretScript", "CeilingTurret", "LaserDroneScript", "CrystalEnemy",
            "SpiderHandler", "ElderThornbackBehaviour", "ScrapEaterScript", "BloodSuckerScript" };
        /// <summary>
        /// Stays null until the first check with a positive enemy radius, then is cached even if
        /// empty.
        /// </summary>
        private static List<Type> enemyTypes;

        private static readonly FieldInfo GrabBody = AccessTools.Field(typeof(GrabberPlant), "grabBody");
        private static readonly FieldInfo SuckLimb = AccessTools.Field(typeof(BloodSuckerScript), "limb");
        private static readonly FieldInfo MinePressed = AccessTools.Field(typeof(MineScript), "pressed");
        private static readonly FieldInfo MineExploded = AccessTools.Field(typeof(MineScript), "exploded");
        private static readonly FieldInfo CrystalEffects = AccessTools.Field(typeof(CrystalBehaviour), "effects");
        private static readonly Type UnstableType = AccessTools.TypeByName("CrystalUnstable");
        private static readonly FieldInfo UnstableTimer = UnstableType == null ? null : AccessTools.Field(UnstableType, "timerStarted");

        // null when it's safe to save, otherwise a short reason for the message
        public static string Check()
        {
            WorldGeneration world = WorldGeneration.world;
            // This must run before anything touches the body, since later lines dereference
            // PlayerCamera.main.body.
            if (world == null || PlayerCamera.main == null || PlayerCamera.main.body == null) return "you're not in a run";
            if (RunEnd.Ended) return "the run is over";
            Body body = PlayerCamera.main.body;

            if (world.generatingWorld || Loader.Restoring) return "the layer is still loading";
            if (world.biomeOverride != WorldGeneration.OverrideSceneType.none) return "you can't save here";
            // Layer 9 (biomeDepth 8, since depth is zero-based) and every deeper layer are refused.
            if (world.biomeDepth >= 8) return "you can't save on the final layers";
            if (!body.alive) return "you're dead";
            if (PlayerCamera.main.selfDestructActive) return "you gave up on this run";
            if (body.isDying || body.isCriticallyDying) return "you're in critical condition, treat your wounds first";
            if (body.sleeping) return "you're asleep";
            if (body.consciousness < 50f) return "you're unconscious";
            if (!body.standing) return "you're knocked down";
            if (body.currentClimbable != null) return "you're climbing";
            // A grounded body still counts as falling when its vertical speed exceeds 2.5 in
            // either direction, for example a y velocity of -3.
            if (!body.grounded || (body.rb != null && Mathf.Abs(body.rb.velocity.y) > 2.5f)) return "you're falling";

            string condition = Danger(world, body);
            if (condition != null) return condition;

            // A radius of zero or less turns off both the enemy and the hostile trader scans.
            if (Plugin.EnemyRadius.Value > 0f)
            {
                if (enemyTypes == null)
                {
                    enemyTypes = new List<Type>();
                    foreach (string n in EnemyNames) { Type t = AccessTools.TypeByName(n); if (t != null) enemyTypes.Add(t); }
                }
                Vector2 p = body.transform.position;
                foreach (Type t in enemyTypes)
                    foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(t))
                    {
                        Component c = o as Component;
                        if (c == null) continue;
                        BuildingEntity be = c.GetComponent<BuildingEntity>();
                        // Enemies with a BuildingEntity below 0.5 health are ignored; enemies
                        // without one are always counted.
                        if (be != null && be.health < 0.5f) continue;
                        if (Vector2.Distance(p, c.transform.position) < Plugin.EnemyRadius.Value) return "an enemy is nearby";
                    }
                foreach (TraderScript ts in UnityEngine.Object.FindObjectsOfType<TraderScript>())
                    if (ts != null && ts.hostile && Vector2.Distance(p, ts.transform.position) < Plugin.EnemyRadius.Value) return "a hostile survivor is nearby";
            }
            return null;
        }

        private static string Danger(WorldGeneration world, Body body)
        {
            // Either a remaining earthquake timer or leftover intensity above 0.02 refuses saving.
            if (world.earthquakeTime > 0f || world.earthquakeIntensity > 0.02f) return "an earthquake is happening";
            RadiationLine line = RadiationLine.line;
            // The player is refused anywhere above a point 30 units below an active line, so with
            // the line at y 100 any y above 70 fails.
            if (line != null && line.active && body.transform.position.y > line.transform.position.y - 30f) return "the radiation line is too close";
            if (world.fungusRainIntensity > 0.15f) return "fungal rain is falling";

            EndLabScript end = UnityEngine.Object.FindObjectOfType<EndLabScript>();
            if (end != null && end.doTimer) return "the escape countdown is running";

            if (body.bloodOxygen < 80f) return "you can't breathe properly";
            if (body.temperature < 34f) return "you're freezing";
            if (body.temperature > 40f) return "you're overheating";
            if (body.limbs != null)
                foreach (Limb l in body.limbs)
                    if (l != null && !l.dismembered && l.totalBleedAmount > 25f) return "you're bleeding badly, treat your wounds first";

            Vector2 p = body.transform.position;
            foreach (BearTrap bt in UnityEngine.Object.FindObjectsOfType<BearTrap>())
                if (bt != null && bt.caughtLimb != null && bt.caughtLimb.body == body) return "you're caught in a bear trap";
            if (GrabBody != null)
                foreach (GrabberPlant gp in UnityEngine.Object.FindObjectsOfType<GrabberPlant>())
                {
                    Rigidbody2D rb = gp == null ? null : GrabBody.GetValue(gp) as Rigidbody2D;
                    // The grabbed rigidbody may belong to a limb, so the owning Body is found by
                    // searching its parents.
                    if (rb != null && rb.GetComponentInParent<Body>() == body) return "a grabber plant has you";
                }
            if (SuckLimb != null)
                foreach (BloodSuckerScript bs in UnityEngine.Object.FindObjectsOfType<BloodSuckerScript>())
                {
                    Limb l = bs == null ? null : SuckLimb.GetValue(bs) as Limb;
                    if (l != null && l.body == body) return "a bloodsucker is attached to you";
                }
            if (MinePressed != null && MineExploded != null)
                foreach (MineScript mine in UnityEngine.Object.FindObjectsOfType<MineScript>())
                    if (mine != null && (bool)MinePressed.GetValue(mine) && !(bool)MineExploded.GetValue(mine)
                        && Vector2.Distance(p, mine.transform.position) < BlastRadius) return "a mine is about to go off";
            foreach (CustomItemBehaviour cib in UnityEngine.Object.FindObjectsOfType<CustomItemBehaviour>())
                if (cib != null && cib.IsInvoking("DynamiteExplode") && Vector2.Distance(p, cib.transform.position) < BlastRadius)
                    return "lit dynamite is nearby";
            if (CrystalEffects != null && UnstableTimer != null)
                foreach (CrystalBehaviour cb in UnityEngine.Object.FindObjectsOfType<CrystalBehaviour>())
                {
                    // Distance is tested first so the reflected effect list is read only for
                    // nearby crystals.
                    if (cb == null || Vector2.Distance(p, cb.transform.position) >= BlastRadius) continue;
                    System.Collections.IList fx = CrystalEffects.GetValue(cb) as System.Collections.IList;
                    if (fx == null) continue;
                    foreach (object ef in fx)
                        if (ef != null && ef.GetType() == UnstableType && (bool)UnstableTimer.GetValue(ef)) return "a crystal is about to explode";
                }
            return null;
        }
    }
}
