/*
 * Periodically plants REX flower projectiles inside a domain's cast area on the server and keeps
 * their count under a limit. Tick prunes destroyed flowers, fires a TreebotFlower2 owned by the
 * domain's body at a spot FindGround picks, and tags it with GardenGrowthFlower. FindGround
 * spreads candidates in a golden-angle spiral, and it needs flat ground away from existing
 * flowers. Clear destroys the flowers and resets the schedule. A separate registry tracks live
 * projectile controllers.
 */
using EntityStates.Treebot.TreebotFlower;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;
namespace GardenOfSacrifice
{
    internal sealed class GardenGrowth
    {
        private static GameObject prefab;
        private readonly List<GameObject> flowers = new List<GameObject>(8);
        /// <summary>
        /// sequence keeps advancing across calls, so each attempt takes a new spiral slot until
        /// Clear resets it.
        /// </summary>
        private float nextCast; private int sequence;
        [HarmonyPatch(typeof(TreebotFlower2Projectile), "OnExit")]
        private static class SafeOwnedFlowerExit
        {
            /// <summary>
            /// Acts only on tagged flowers and removes destroyed rooted bodies back to front, so
            /// the remaining indices stay valid.
            /// </summary>
            private static void Prefix(TreebotFlower2Projectile __instance, List<CharacterBody> ___rootedBodies)
            {
                if (___rootedBodies == null || !__instance.outer || !__instance.outer.GetComponent<GardenGrowthFlower>()) return;
                for (int i = ___rootedBodies.Count - 1; i >= 0; i--) if (!___rootedBodies[i]) ___rootedBodies.RemoveAt(i);
            }
        }
        internal void Tick(RexDomain domain)
        {
            if (!NetworkServer.active || !domain.Active || Time.time < nextCast) return;
            // The next cast time is set before any check can fail, so a failed attempt still waits
            // a full interval.
            nextCast = Time.time + GardenSettings.GrowthInterval.Value;
            for (int i = flowers.Count - 1; i >= 0; i--) if (!flowers[i]) flowers.RemoveAt(i);
            if (flowers.Count >= GardenSettings.GrowthLimit.Value || !ProjectileManager.instance) return;
            // Looks up the prefab once and caches it statically.
            if (!prefab) prefab = ProjectileCatalog.GetProjectilePrefab(ProjectileCatalog.FindProjectileIndex("TreebotFlower2"));
            if (!prefab || !FindGround(domain, out Vector3 point)) return;
            // Each flower deals twice the owner's damage and rolls its own crit.
            GameObject flower = ProjectileManager.instance.FireProjectileImmediateServer(new FireProjectileInfo { projectilePrefab = prefab, owner = domain.Body.gameObject, position = point, rotation = Quaternion.identity, damage = domain.Body.damage * 2f, crit = domain.Body.RollCrit(), force = 0f }, null, 0);
            if (flower) { flower.AddComponent<GardenGrowthFlower>(); flowers.Add(flower); }
        }
        private bool FindGround(RexDomain domain, out Vector3 point)
        {
            float radius = domain.State.Cast.Radius; Vector3 center = domain.State.Cast.Center;
            for (int t = 0; t < 6; t++)
            {
                // Uses the golden angle in radians; CastId rotates the pattern for each cast. The
                // square root of a golden-ratio sequence spreads points evenly by area. Slot 0
                // gives sqrt(0.309) ≈ 0.556, so r ≈ 0.49 × radius.
                int slot = sequence++; float angle = slot * 2.399963f + domain.State.Cast.CastId * .73f;
                float r = radius * .88f * Mathf.Sqrt(Mathf.Repeat((slot + .5f) * .618034f, 1f));
                Vector3 c = center + new Vector3(Mathf.Cos(angle) * r, 0, Mathf.Sin(angle) * r);
                // On the first try of an even slot, snaps to the living enemy inside the domain
                // that is nearest the spiral point.
                if (t == 0 && slot % 2 == 0)
                {
                    ReadOnlyCollection<CharacterBody> bodies = CharacterBody.readOnlyInstancesList;
                    float best = float.PositiveInfinity; Vector3 target = c;
                    for (int i = 0; i < bodies.Count; i++) { CharacterBody b = bodies[i]; if (!b || !b.healthComponent || !b.healthComponent.alive || !b.teamComponent || !domain.Inside(b) || !TeamManager.IsTeamEnemy(domain.Body.teamComponent.teamIndex, b.teamComponent.teamIndex)) continue; float d = (b.footPosition - target).sqrMagnitude; if (d < best) { best = d; c = b.footPosition; } }
                }
                // The ray starts one radius above the point and travels two radii. It needs ground
                // with normal.y of at least 0.55.
                if (Physics.Raycast(c + Vector3.up * radius, Vector3.down, out RaycastHit hit, radius * 2f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) && hit.normal.y >= .55f)
                {
                    // Lifts the point slightly. It rejects points more than about 0.97 radius from
                    // the center.
                    point = hit.point + Vector3.up * .08f; Vector3 offset = point - center; if (offset.sqrMagnitude > radius * radius * .94f) continue;
                    // Separation is the smaller of 10 and a quarter of the radius: 5 for radius
                    // 20, 10 for radius 60.
                    float separation = Mathf.Min(10f, radius * .25f); bool used = false; foreach (GameObject flower in flowers) if (flower && (flower.transform.position - point).sqrMagnitude < separation * separation) { used = true; break; }
                    if (!used) return true;
                }
            }
            // After six failed candidates, nothing is planted this cast.
            point = Vector3.zero; return false;
        }
        internal void Clear()
        {
            foreach (GameObject flower in flowers) if (flower) NetworkServer.Destroy(flower);
            flowers.Clear(); nextCast = 0; sequence = 0;
        }
    }
    public sealed class GardenGrowthFlower : MonoBehaviour { }
    internal static class GardenProjectileRegistry
    {
        internal static readonly HashSet<ProjectileController> Projectiles = new HashSet<ProjectileController>();
        /// <summary>
        /// Adds controllers that already exist, since the Awake postfix only sees ones created
        /// later.
        /// </summary>
        internal static void Initialize() { foreach (ProjectileController controller in Object.FindObjectsOfType<ProjectileController>()) Projectiles.Add(controller); }
        [HarmonyPatch(typeof(ProjectileController), "Awake")]
        private static class Register { private static void Postfix(ProjectileController __instance) { Projectiles.Add(__instance); } }
        [HarmonyPatch(typeof(ProjectileController), "OnDestroy")]
        private static class Remove { private static void Prefix(ProjectileController __instance) { Projectiles.Remove(__instance); } }
    }
}
