/*
 * Server-side combat helpers for a domain: healing nearby allies, summoning and removing an AI
 * copy of the owner, and charging the owner health for abilities. Summon builds a master copy
 * spawn card whose setup callback attaches GardenClone and hooks body start. It then spawns the
 * copy at an anchor beside the owner and stores it in d.Clone, which RemoveClone clears. A
 * transpiler sends the single native TakeDamage call in three REX skill methods to PayAbilityCost.
 * A RecalculateStats postfix overrides each copy's damage with the owner's scaled damage.
 */
using EntityStates.Treebot.Weapon;
using HarmonyLib;
using RoR2;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.Networking;
namespace GardenOfSacrifice
{
    internal static class GardenCombat
    {
        internal static void Heal(RexDomain d, float fraction, Vector3 center, float radius)
        {
            if (!NetworkServer.active || !d.Body || !d.Body.teamComponent || fraction <= 0f) return;
            // Iterates over a snapshot, so bodies added or removed while healing or pulsing cannot
            // break the enumeration.
            List<CharacterBody> bodies = new List<CharacterBody>(CharacterBody.readOnlyInstancesList);
            foreach (CharacterBody b in bodies)
            {
                // Heals only living bodies on the owner's team, inside the domain and within
                // radius. The squared distance is compared with radius squared, so a radius of 10
                // allows 100. A body must also be player-controlled or be this domain's copy.
                if (!b || !b.healthComponent || !b.healthComponent.alive || !b.teamComponent || b.teamComponent.teamIndex != d.Body.teamComponent.teamIndex || !d.Inside(b) || (b.corePosition - center).sqrMagnitude > radius * radius || !b.isPlayerControlled && (!d.Clone || b.master != d.Clone)) continue;
                // Heals a fraction of full health, so 0.1 on a 500 full-health body asks for 50. A
                // pulse plays only when some health was actually restored.
                float healed = b.healthComponent.Heal(b.healthComponent.fullHealth * fraction, default, true);
                if (healed > 0f) GardenSystem.Pulse(b.footPosition, 2);
            }
        }
        internal static void Summon(RexDomain d)
        {
            if (!NetworkServer.active || !d.Active || !d.Body.master || !DirectorCore.instance) return;
            // The callback configures the spawned master: it cannot revive, it is destroyed with
            // its body, and it gets a GardenClone bound to this domain that runs on body start.
            MasterCopySpawnCard card = MasterCopySpawnCard.FromMaster(d.Body.master, false, false, m =>
            {
                m.cannotRevive = true;
                m.destroyOnBodyDeath = true;
                GardenClone clone = m.gameObject.AddComponent<GardenClone>();
                clone.Owner = d;
                m.onBodyStart += clone.BodyStarted;
            });
            // Destroys a card that was created but has no prefab before giving up.
            if (!card || !card.prefab) { if (card) Object.Destroy(card); Plugin.Log.LogWarning("Garden: native REX AI copy unavailable."); return; }
            GameObject anchor = new GameObject("Garden clone spawn anchor");
            // Tries a spot 4 units to the owner's right. A ray cast from 12 units above, reaching
            // 30 units down, must hit ground with normal.y above 0.5. Otherwise the owner's feet
            // are used.
            Vector3 point = d.Body.footPosition + d.Body.transform.right * 4f;
            if (Physics.Raycast(point + Vector3.up * 12f, Vector3.down, out RaycastHit hit, 30f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) && hit.normal.y > .5f) point = hit.point;
            else point = d.Body.footPosition;
            // Lifts the anchor one unit above the chosen ground point.
            anchor.transform.position = point + Vector3.up;
            try
            {
                // Places the copy directly at the anchor on the owner's team, with the owner as
                // summoner, ignoring the team member limit. A new RNG is seeded from the run RNG.
                DirectorSpawnRequest request = new DirectorSpawnRequest(card, new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Direct, spawnOnTarget = anchor.transform }, new Xoroshiro128Plus(Run.instance.runRNG.nextUlong)) { teamIndexOverride = d.Body.teamComponent.teamIndex, summonerBodyObject = d.Body.gameObject, ignoreTeamMemberLimit = true };
                GameObject spawned = DirectorCore.instance.TrySpawnObject(request);
                if (spawned)
                {
                    d.Clone = spawned.GetComponent<CharacterMaster>();
                    // Applies BodyStarted to a body that already exists. BodyStarted checks for
                    // the buff before adding it, so running it again through onBodyStart does not
                    // stack it.
                    if (d.Clone)
                    { CharacterBody b = d.Clone.GetBody(); if (b) d.Clone.GetComponent<GardenClone>().BodyStarted(b); GardenSystem.Pulse(point, 1); }
                }
                else Plugin.Log.LogWarning("Garden: clone placement failed.");
            }
            finally { Object.Destroy(card); Object.Destroy(anchor); }
        }
        /// <summary>
        /// Clears the domain's reference first, then destroys the previous master.
        /// </summary>
        internal static void RemoveClone(RexDomain d) { CharacterMaster m = d.Clone; d.Clone = null; Remove(m); }
        /// <summary>
        /// Server-only. Destroys the body, if any, and then the master. Null input does nothing.
        /// </summary>
        internal static void Remove(CharacterMaster m)
        {
            if (!NetworkServer.active || !m) return;
            m.cannotRevive = true;
            CharacterBody b = m.GetBody();
            if (b) NetworkServer.Destroy(b.gameObject);
            NetworkServer.Destroy(m.gameObject);
        }
        /// <summary>
        /// Takes the place of HealthComponent.TakeDamage(DamageInfo) in patched skills. Its first
        /// parameter receives the instance that was already on the stack.
        /// </summary>
        internal static void PayAbilityCost(HealthComponent health, DamageInfo damage)
        {
            RexDomain d = health && health.body ? health.body.GetComponent<RexDomain>() : null;
            // Without an active domain, the native damage is applied unchanged.
            if (!NetworkServer.active || !d || !d.Active) { health.TakeDamage(damage); return; }
            damage.damage = GardenRules.Cost(damage.damage, GardenSettings.Cost.Value);
            // Records the health actually lost, clamped at zero. Dropping from 300 to 260 reports
            // 40. Rejected damage reports nothing.
            float before = health.health; health.TakeDamage(damage);
            if (!damage.rejected) d.SpentHealth(Mathf.Max(0f, before - health.health));
        }
        [HarmonyPatch]
        private static class AbilityCosts
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(AimMortar2), "OnProjectileFiredLocal");
                yield return AccessTools.Method(typeof(AimFlower), "OnProjectileFiredLocal");
                yield return AccessTools.Method(typeof(FirePlantSonicBoom), "OnEnter");
            }
            /// <summary>
            /// Swaps the callvirt for a static call. The stack already holds the HealthComponent
            /// and the DamageInfo in the order PayAbilityCost expects.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> input)
            {
                MethodInfo takeDamage = AccessTools.Method(typeof(HealthComponent), nameof(HealthComponent.TakeDamage), new[] { typeof(DamageInfo) });
                int replaced = 0;
                foreach (CodeInstruction instruction in input)
                {
                    if (instruction.Calls(takeDamage))
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = AccessTools.Method(typeof(GardenCombat), nameof(PayAbilityCost));
                        replaced++;
                    }
                    yield return instruction;
                }
                // Runs once per target method, so each of the three methods must contain exactly
                // one TakeDamage call or patching fails.
                if (replaced != 1) throw new System.InvalidOperationException("REX health-cost call changed; expected one native expenditure.");
            }
        }
        [HarmonyPatch(typeof(CharacterBody), nameof(CharacterBody.RecalculateStats))]
        private static class CloneStats
        {
            /// <summary>
            /// damage is written through its property by reflection.
            /// </summary>
            private static readonly PropertyInfo Damage = AccessTools.Property(typeof(CharacterBody), nameof(CharacterBody.damage));
            /// <summary>
            /// Runs after RecalculateStats, so the owner-based damage replaces whatever the game
            /// computed for a copy.
            /// </summary>
            private static void Postfix(CharacterBody __instance)
            {
                if (!NetworkServer.active || !__instance.master) return;
                GardenClone gardenClone = __instance.master.GetComponent<GardenClone>();
                if (gardenClone && gardenClone.Owner && gardenClone.Owner.Body) Damage.SetValue(__instance, gardenClone.Owner.Body.damage * GardenSettings.CloneDamage.Value, null);
            }
        }
    }
}
