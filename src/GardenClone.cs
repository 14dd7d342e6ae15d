/*
 * Marks a spawned copy's master so the copy gives no gold or experience and carries hidden
 * invincibility. On the server it keeps the copy's damage in step with its owner's and removes the
 * copy once the owner is missing or inactive.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
namespace GardenOfSacrifice
{
    public sealed class GardenClone : MonoBehaviour
    {
        internal RexDomain Owner;
        /// <summary>
        /// lastDamage starts at -1 so the first damage value computed counts as a change and
        /// triggers a stats refresh.
        /// </summary>
        private float nextStats, lastDamage = -1f;
        private CharacterMaster master; private CharacterBody body;
        internal void BodyStarted(CharacterBody b)
        {
            if (!b) return;
            body = b;
            DeathRewards rewards = b.GetComponent<DeathRewards>();
            if (rewards) { rewards.goldReward = 0u; rewards.expReward = 0u; }
            if (!b.HasBuff(RoR2Content.Buffs.HiddenInvincibility)) b.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
            b.MarkAllStatsDirty();
        }
        private void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            if (!master) master = GetComponent<CharacterMaster>();
            if (!Owner || !Owner.Active) { GardenCombat.Remove(master); return; }
            // Checks at most once per second. MarkAllStatsDirty leads to RecalculateStats, where
            // the CloneStats postfix writes the owner-scaled damage.
            if (Time.time < nextStats) return; nextStats = Time.time + 1f;
            float damage = Owner.Body.damage * GardenSettings.CloneDamage.Value;
            if (body && damage != lastDamage) { lastDamage = damage; body.MarkAllStatsDirty(); }
        }
        /// <summary>
        /// Unsubscribes the handler that Summon attached to onBodyStart.
        /// </summary>
        private void OnDestroy() { CharacterMaster m = GetComponent<CharacterMaster>(); if (m) m.onBodyStart -= BodyStarted; }
    }
}
