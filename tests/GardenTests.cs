// J6 healing, J7 clone, J8 tangling growth, J9 health costs, J10 expiry.
using System.Collections.Generic;
using System.Linq;
using EntityStates.Treebot.Weapon;
using GardenOfSacrifice;
using RoR2;
using UnityEngine;
using Xunit;

public class GardenTests
{
    [Fact]
    public void PlayersInsideHealEachSecondOnceTheOpeningIsOver()
    {
        using var host = new Host();
        host.Cast();
        host.Rex.healthComponent.health = 100; host.Ally.healthComponent.health = 50;
        float enemy = host.Enemy.healthComponent.health;
        // Cast's press already waited 0.1 s, so this lands 3.4 s in, still inside the 3.5 s
        // opening with no healing.
        host.Wait(3.3f);
        Assert.Equal(50, host.Ally.healthComponent.health);
        // 2.4 s into the active phase, Rex has gained 12 and the ally 6.6, while the enemy inside
        // the circle gains nothing.
        host.Wait(2.5f);
        Assert.Equal(112, host.Rex.healthComponent.health, 3);
        Assert.Equal(56.6f, host.Ally.healthComponent.health, 3);
        Assert.Equal(enemy, host.Enemy.healthComponent.health);
    }

    [Fact]
    public void CloneFightsBesideRexWithoutRewardAndIsSummonedAgainAfterDeath()
    {
        using var host = new Host();
        host.Cast(); host.Wait(3.6f);
        var clone = host.Clone;
        // The clone is a player-team REX that no player controls; it starts invincible, gives no
        // gold or experience, deals half Rex's damage and stands 3 to 5 m from him.
        Assert.Equal(("TreebotBody(Clone)", TeamIndex.Player, false), (clone.name, clone.teamComponent.teamIndex, clone.isPlayerControlled));
        Assert.True(clone.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
        var rewards = clone.GetComponent<DeathRewards>();
        Assert.Equal((0u, 0u), (rewards.goldReward, rewards.expReward));
        Assert.Equal(host.Rex.damage * .5f, clone.damage);
        Assert.InRange((clone.footPosition - host.Rex.footPosition).magnitude, 3, 5);
        // While HiddenInvincibility lasts, 1000 damage does not kill it.
        clone.healthComponent.TakeDamage(new DamageInfo { damage = 1000 });
        Assert.True(clone.healthComponent.alive);
        clone.RemoveBuff(RoR2Content.Buffs.HiddenInvincibility);
        clone.healthComponent.TakeDamage(new DamageInfo { damage = 1000 });
        // About a second after its death, the dead clone is gone and exactly one living
        // replacement exists.
        host.Wait(1.1f);
        Assert.False(clone);
        Assert.Single(Object.FindObjectsOfType<GardenClone>());
        Assert.True(host.Clone.healthComponent.alive);
    }

    [Fact]
    public void FlowersGrowOnGroundInsideNearEnemiesUpToTheLimit()
    {
        using var host = new Host();
        host.Cast(); host.Wait(3.5f);
        var seen = new HashSet<GameObject>(); int most = 0;
        // 600 frames of 0.02 s cover twelve seconds: there are never more than eight flowers at
        // once, but more than eight different ones over that time.
        for (int frame = 0; frame < 600; frame++)
        {
            host.Wait(.02f);
            most = Mathf.Max(most, host.Flowers.Length); seen.UnionWith(host.Flowers);
        }
        Assert.Equal(8, most);
        Assert.True(seen.Count > 8);
        // Each flower sits 0.08 up, inside the 62.5 radius around the cast centre at the origin,
        // and one grows at the enemy's feet and entangles it.
        Assert.All(host.Flowers, f => Assert.True(f.name == "TreebotFlower2(Clone)" && Mathf.Abs(f.transform.position.y - .08f) < .001f && f.transform.position.magnitude < 62.5f));
        Assert.Contains(host.Flowers, f => (f.transform.position - host.Enemy.footPosition).magnitude < .1f);
        Assert.True(host.Enemy.HasBuff(RoR2Content.Buffs.Entangle));
    }

    [Fact]
    public void ExpiryGivesTheFinalBloomAndRemovesCloneAndFlowers()
    {
        using var host = new Host();
        // The 0.1 s press plus 37 s is 37.1, still before 3.5 + 34 = 37.5, so the clone and
        // flowers remain.
        host.Cast(); host.Wait(37);
        Assert.NotNull(host.Clone); Assert.NotEmpty(host.Flowers);
        var ally = host.Ally.healthComponent; ally.health = 50; float before = 0;
        // Steps one frame at a time until the cast ends and keeps the ally's health from before
        // the last step, so the bloom's jump of 11 is measured alone.
        for (int frame = 0; frame < 100 && !host.Domain.State.Cast.Ended; frame++) { before = ally.health; host.Wait(.02f); }
        Assert.Equal(before + 11, ally.health, 3);
        Assert.Null(host.Clone); Assert.Empty(host.Flowers);
        Assert.Equal("GARDEN OF SACRIFICE\n0% charged", host.Hud);
        Assert.False(host.Enemy.HasBuff(RoR2Content.Buffs.Entangle));
    }

    [Fact]
    public void DeathEndsTheGardenAtOnceWithoutTheFinalBloom()
    {
        using var host = new Host();
        host.Cast(); host.Wait(5);
        host.Ally.healthComponent.health = 50;
        // Killing Rex five seconds in ends the cast with no bloom: the ally stays at 50, and the
        // clone, flowers and visuals are gone.
        host.Rex.healthComponent.TakeDamage(new DamageInfo { damage = 1000 });
        host.Wait(.1f);
        Assert.Equal(50, host.Ally.healthComponent.health);
        Assert.Null(host.Clone); Assert.Empty(host.Flowers); Assert.Empty(GardenVisual.Instances);
    }

    [Fact]
    public void SkillsCostLessInsideTheGardenAndSpentHealthBlooms()
    {
        using var host = new Host();
        HealthComponent rex = host.Rex.healthComponent, ally = host.Ally.healthComponent;
        ally.health = 50;
        // Outside the garden this skill costs Rex 40 and heals no one.
        host.Use(new FirePlantSonicBoom());
        Assert.Equal((160f, 50f), (rex.health, ally.health));
        host.Cast(); host.Wait(3.5f);
        float r = rex.health, a = ally.health;
        host.Use(new FirePlantSonicBoom());
        // Inside the garden it costs 20, and the spent health blooms back: 2 to Rex and 1.1 to the
        // ally.
        Assert.Equal((r - 20 + 2, a + 1.1f), (rex.health, ally.health));
        host.Use(new AimMortar2()); host.Use(new AimFlower());
        // The two further skills then take 15 and 25 more, with no further bloom during these
        // steps.
        Assert.Equal((r - 18 - 15 - 25, a + 1.1f), (rex.health, ally.health));
    }

    [Fact]
    public void ARejectedCostRecordsNoSpentHealth()
    {
        using var host = new Host();
        host.Cast(); host.Wait(3.5f);
        host.Ally.healthComponent.health = 50;
        host.Rex.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
        // A cost that HiddenInvincibility rejects leaves Rex at 200 and gives the ally no bloom.
        host.Use(new FirePlantSonicBoom());
        Assert.Equal((200f, 50f), (host.Rex.healthComponent.health, host.Ally.healthComponent.health));
    }

    [Fact]
    public void GardenRulesClampCostsAndBoundTheActivePhase()
    {
        // The cases keep the cost between 0 and the base: 40 at .5 gives 20, a negative base or a
        // reduction of 2 gives 0, and a negative reduction keeps 40.
        Assert.Equal(20, GardenRules.Cost(40, .5f));
        Assert.Equal(0, GardenRules.Cost(-5, .5f));
        Assert.Equal(0, GardenRules.Cost(40, 2));
        Assert.Equal(40, GardenRules.Cost(40, -1));
        // Active runs from the end of the 3.5 s opening up to, but not including, 3.5 + 34 = 37.5,
        // and is false once the cast has ended.
        Assert.Equal(new[] { false, true, true, false }, new[] { 3.4f, 3.5f, 37.4f, 37.5f }.Select(age => GardenRules.Active(age, 3.5f, 34, false)));
        Assert.False(GardenRules.Active(10, 3.5f, 34, true));
    }
}
