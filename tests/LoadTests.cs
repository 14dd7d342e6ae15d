// J1 load, J2 settings, J3 who gets the domain, J15 unload.
using System.IO;
using System.Linq;
using EntityStates.Treebot.Weapon;
using GardenOfSacrifice;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

/// <summary>
/// Tests the plugin's load, settings, targeting and unload through a `Host` harness. Loading must
/// apply exactly the expected Harmony patches and log a ready line. Default settings are written to
/// a config file, and edited values are read back clamped with the key rebound. Only the player's
/// REX receives a `RexDomain`. Destroying the loader must remove the patches, domains, visuals and
/// command buffers. Each test owns a `Host` in a `using` so it is disposed when the test ends.
/// </summary>
public class LoadTests
{
    [Fact]
    public void LoadAppliesEveryPatchAndSaysReady()
    {
        using var host = new Host();
        Assert.Contains("[Info   :Garden of Sacrifice] Garden of Sacrifice 1.0.0 ready: REX only. Deal damage to charge, then press T.", host.Log);
        // Sorted `Type.Method` names are compared as a whole sequence, so one extra or missing
        // patch fails the test.
        Assert.Equal(new[] { "AimFlower.OnProjectileFiredLocal", "AimMortar2.OnProjectileFiredLocal", "CharacterBody.RecalculateStats", "FirePlantSonicBoom.OnEnter",
            "PostProcessLayer.OnPreCull", "ProjectileController.Awake", "ProjectileController.OnDestroy", "TreebotFlower2Projectile.OnExit" },
            Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n));
    }

    [Fact]
    public void SettingsAreWrittenThenEditedValuesAreReadBackClamped()
    {
        string file;
        // The first host only writes the defaults; the `using` block disposes it before the edited
        // text is fed to a second host.
        using (var first = new Host()) file = File.ReadAllText(Path.Combine(first.ConfigFolder, "obdeza.gardenofsacrifice.cfg"));
        foreach (var line in new[] { "[Formation]", "ExteriorOpacity = 1", "InteriorOpacity = 0.18", "CrystalIntensity = 1", "[Visuals]", "ScreenDarkness = 0.18", "Intensity = 1",
            "[Audio]", "Enabled = True", "Volume = 0.7", "[REX]", "Radius = 62.5", "ExpansionDuration = 3.5", "ActiveDuration = 34", "CollapseDuration = 2", "DamageToCharge = 100",
            "HealingPerSecond = 0.02", "HealthCostReduction = 0.5", "TanglingGrowthInterval = 0.75", "MaxTanglingGrowthFlowers = 8", "SacrificialBloomHeal = 0.01",
            "SacrificialBloomCooldown = 1", "SacrificialBloomRadius = 14", "FinalBloomHeal = 0.1", "CloneDamageMultiplier = 0.5", "EnvironmentalIntensity = 1", "VisualQuality = 1", "ActivationKey = T" })
            Assert.Contains("\n" + line + "\n", "\n" + file);
        using var host = new Host(file.Replace("ActivationKey = T", "ActivationKey = G").Replace("Radius = 62.5", "Radius = 500").Replace("DamageToCharge = 100", "DamageToCharge = 50"));
        // With the charge threshold lowered to 50, two hits of 300 are expected to fill the
        // charge.
        host.Hit(300); host.Hit(300);
        Assert.Equal("GARDEN OF SACRIFICE\nREADY [G]", host.Hud);
        host.Press(KeyCode.T);
        // The old key T no longer casts after the rebind to G.
        Assert.Null(host.Domain.State);
        host.Press(KeyCode.G);
        // The edited radius of 500 is expected to come back clamped to 150.
        Assert.Equal(150, host.Domain.State.Cast.Radius);
    }

    [Fact]
    public void OnlyThePlayersRexGetsTheDomain()
    {
        using var host = new Host();
        var aiRex = host.Run.SpawnMonster("TreebotBody", new Vector3(-4, 0, 0));
        host.Wait(.1f);
        Assert.Equal("GARDEN OF SACRIFICE\n0% charged", host.Hud);
        Assert.NotNull(host.Domain);
        // The ally, the enemy and the AI-controlled REX must all be without a domain.
        Assert.All(new[] { host.Ally, host.Enemy, aiRex }, b => Assert.Null(b.GetComponent<RexDomain>()));
    }

    [Fact]
    public void UnloadRemovesHooksPatchesDomainsAndVisuals()
    {
        using var host = new Host();
        host.Cast(); host.Wait(4);
        // Destroying the loader object is what triggers the unload.
        Object.Destroy(host.Loader); host.Wait(.1f);
        Assert.Null(host.Domain);
        Assert.Empty(GardenVisual.Instances);
        Assert.Empty(host.Buffers);
        Assert.False(Harmony.HasAnyPatches("obdeza.gardenofsacrifice"));
        // A REX spawned after unload must not be given a domain.
        var late = host.Run.SpawnSurvivor("TreebotBody", NetworkServer.Connect(), new Vector3(-4, 0, 0));
        host.Wait(.1f);
        Assert.Null(late.GetComponent<RexDomain>());
        float before = host.Rex.healthComponent.health;
        host.Use(new FirePlantSonicBoom());
        // A drop of the full 40 health shows the skill's health cost is no longer changed after
        // unload.
        Assert.Equal(before - 40, host.Rex.healthComponent.health);
    }
}
