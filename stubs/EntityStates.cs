// Stand-in for the game's entity states (EntityStates): the base state, REX's three health-cost
// skills and its Tangling Growth flower. Each skill pays its cost fraction of full health through
// one HealthComponent.TakeDamage call; the fractions, reach and lifetime are stand-in values.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge;
        protected GameObject gameObject => outer.gameObject;
        protected CharacterBody characterBody => outer.GetComponent<CharacterBody>();
        protected HealthComponent healthComponent => outer.GetComponent<HealthComponent>();
        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;
    }
    public sealed class Idle : EntityState { }
}

namespace EntityStates.Treebot.Weapon
{
    /// <summary>An aim state: it fires when the aim is released, here on its first fixed update.</summary>
    public abstract class AimThrowableBase : EntityState
    {
        public override void FixedUpdate() { base.FixedUpdate(); OnProjectileFiredLocal(); outer.SetNextStateToMain(); }
        protected abstract void OnProjectileFiredLocal();
    }
    /// <summary>Seed Barrage.</summary>
    public class AimMortar2 : AimThrowableBase
    {
        public static float healthCostFraction = .15f;
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnProjectileFiredLocal() { if (NetworkServer.active) healthComponent.TakeDamage(new DamageInfo { damage = healthComponent.fullCombinedHealth * healthCostFraction, position = characterBody.corePosition }); }
    }
    /// <summary>Tangling Growth.</summary>
    public class AimFlower : AimThrowableBase
    {
        public static float healthCostFraction = .25f;
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnProjectileFiredLocal() { if (NetworkServer.active) healthComponent.TakeDamage(new DamageInfo { damage = healthComponent.fullCombinedHealth * healthCostFraction, position = characterBody.corePosition }); }
    }
    /// <summary>Bramble Volley.</summary>
    public class FirePlantSonicBoom : EntityState
    {
        public static float healthCostFraction = .2f;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter() { base.OnEnter(); if (NetworkServer.active) healthComponent.TakeDamage(new DamageInfo { damage = healthComponent.fullCombinedHealth * healthCostFraction, position = characterBody.corePosition }); }
        public override void FixedUpdate() { base.FixedUpdate(); if (fixedAge >= .5f) outer.SetNextStateToMain(); }
    }
}

namespace EntityStates.Treebot.TreebotFlower
{
    /// <summary>The planted flower: roots the owner's enemies within reach, releases them on exit, and
    /// is destroyed when its lifetime ends.</summary>
    public class TreebotFlower2Projectile : EntityState
    {
        public static float radius = 10f, duration = 8f;
        private List<CharacterBody> rootedBodies;
        public override void OnEnter() { base.OnEnter(); rootedBodies = new List<CharacterBody>(); }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!NetworkServer.active) return;
            var owner = outer.GetComponent<ProjectileController>().owner;
            var team = owner ? owner.GetComponent<TeamComponent>() : null;
            foreach (var body in CharacterBody.readOnlyInstancesList)
                if (team && body.healthComponent.alive && TeamManager.IsTeamEnemy(team.teamIndex, body.teamComponent.teamIndex) && !rootedBodies.Contains(body)
                    && (body.footPosition - outer.transform.position).sqrMagnitude <= radius * radius)
                { rootedBodies.Add(body); body.AddBuff(RoR2Content.Buffs.Entangle); }
            if (fixedAge >= duration) Object.Destroy(gameObject);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnExit()
        {
            foreach (var body in rootedBodies) body.RemoveBuff(RoR2Content.Buffs.Entangle);
            rootedBodies.Clear();
            base.OnExit();
        }
    }
}
