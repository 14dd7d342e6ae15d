// J4 charge, J5 activation, J14 network sync.
using System;
using System.Collections.Generic;
using System.Linq;
using GardenOfSacrifice;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

public class ChargeTests
{
    /// <summary>
    /// Message types used here: RequestId carries a DomainMessage asking the server to start a
    /// cast, and StateId carries the GardenState sent to clients.
    /// </summary>
    const short RequestId = 28260, StateId = 28261;

    [Fact]
    public void DamageFillsTheMeterAndTheKeyStartsTheGarden()
    {
        using var host = new Host();
        // A victim with 60 health gives 5% below, so 1200 damage fills the meter: each 300 hit
        // adds 25%, and the fourth shows READY.
        foreach (var text in new[] { "25% charged", "50% charged", "75% charged", "READY [T]" })
        {
            host.Hit(300);
            Assert.Equal("GARDEN OF SACRIFICE\n" + text, host.Hud);
        }
        host.Press(KeyCode.T);
        Assert.Equal("GARDEN OF SACRIFICE\nTHE GARDEN AWAKENS", host.Hud);
        // The first 3.5 s are the opening; after that the countdown reads 34 s, and two more
        // seconds bring it to 32 s.
        host.Wait(3.5f);
        Assert.Equal("GARDEN OF SACRIFICE\n34s | REGEN + ROOTS + PHOTOSYNTHESIS", host.Hud);
        host.Wait(2);
        Assert.Equal("GARDEN OF SACRIFICE\n32s | REGEN + ROOTS + PHOTOSYNTHESIS", host.Hud);
        // Activation used up the charge, and a hit while the garden runs leaves it at 0.
        host.Hit(300);
        Assert.Equal(0, host.Domain.State.Charge);
    }

    [Fact]
    public void OnlyUnrejectedEnemyDamageUpToTheVictimsHealthCharges()
    {
        using var host = new Host();
        // Damage to the ally adds nothing, and neither does a hit that HiddenInvincibility
        // rejects.
        host.Hit(300, host.Ally);
        host.Enemy.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
        host.Hit(300);
        Assert.Equal("GARDEN OF SACRIFICE\n0% charged", host.Hud);
        host.Enemy.RemoveBuff(RoR2Content.Buffs.HiddenInvincibility);
        // Only damage up to the victim's health counts: 60 of the 300 counts, and 60 / 1200 = 5%.
        host.Enemy.healthComponent.health = 60;
        host.Hit(300);
        Assert.Equal("GARDEN OF SACRIFICE\n5% charged", host.Hud);
    }

    [Fact]
    public void ChargeRulesIgnoreBadInputAndSnapToFull()
    {
        // 0 + 50 / (100 × 2) = .25.
        Assert.Equal(.25f, ChargeRules.Add(0, 50, 100, 2));
        // Non-finite, negative or zero damage and a zero basis or multiplier all leave the charge
        // at .5.
        foreach (var (dealt, basis, multiplier) in new[] { (float.NaN, 12f, 100f), (float.PositiveInfinity, 12, 100), (-5, 12, 100), (0, 12, 100), (50, 0, 100), (50, 12, 0) })
            Assert.Equal(.5f, ChargeRules.Add(.5f, dealt, basis, multiplier));
        // .99 + 11.9999 / 1200 lands just under 1 and snaps to full; 5000 damage overshoots and is
        // capped at 1.
        Assert.Equal(1f, ChargeRules.Add(.99f, 11.9999f, 12, 100));
        Assert.Equal(1f, ChargeRules.Add(.9f, 5000, 12, 100));
    }

    [Fact]
    public void KeyDoesNothingUntilChargedWhileBlockedOrDuringACast()
    {
        using var host = new Host();
        host.Press(KeyCode.T);
        Assert.Null(host.Domain.State);
        for (int i = 0; i < 4; i++) host.Hit(300);
        // Each block is on only for its own press: a paused game, the open console, an active chat
        // or a visible cursor must each stop the key.
        foreach (var block in new Action<bool>[] { b => Time.timeScale = b ? 0 : 1, b => RoR2.UI.ConsoleWindow.shown = b, b => RoR2.UI.ChatBox.IsActive = b, b => Cursor.visible = b })
        {
            block(true); host.Press(KeyCode.T); block(false);
            Assert.Null(host.Domain.State);
        }
        host.Press(KeyCode.T);
        Assert.Equal(1u, host.Domain.State.Cast.CastId);
        // A second press during the cast keeps cast 1 and adds no second visual.
        host.Wait(1); host.Press(KeyCode.T);
        Assert.Equal(1u, host.Domain.State.Cast.CastId);
        Assert.Single(GardenVisual.Instances);
    }

    [Fact]
    public void RemoteRequestActivatesOnlyThatConnectionsRex()
    {
        using var host = new Host();
        NetworkClient remote = NetworkServer.Connect(), other = NetworkServer.Connect();
        var remoteRex = host.Run.SpawnSurvivor("TreebotBody", remote, new Vector3(-4, 0, 0));
        host.Wait(.1f);
        // The last monster body listed; the remote REX fills its own meter by hitting it while the
        // host's Rex hits the enemy.
        var second = CharacterBody.readOnlyInstancesList.Last(b => b.teamComponent.teamIndex == TeamIndex.Monster);
        for (int i = 0; i < 4; i++) { host.Hit(300); second.healthComponent.TakeDamage(new DamageInfo { damage = 300, attacker = remoteRex.gameObject }); }
        host.Wait(.5f);
        // Requests naming another player's body are ignored whichever connection sends them; only
        // the owner's request for its own REX starts a cast, centred on its feet.
        other.Send(RequestId, new DomainMessage { Body = remoteRex.netId });
        remote.Send(RequestId, new DomainMessage { Body = host.Rex.netId });
        Assert.Null(remoteRex.GetComponent<RexDomain>().State);
        Assert.Null(host.Domain.State);
        remote.Send(RequestId, new DomainMessage { Body = remoteRex.netId });
        Assert.Equal(remoteRex.footPosition, remoteRex.GetComponent<RexDomain>().State.Cast.Center);
        Assert.Null(host.Domain.State);
    }

    [Fact]
    public void StateWithChargeReachesEveryClientTwiceASecond()
    {
        using var host = new Host();
        var states = new List<GardenState>();
        NetworkServer.Connect().RegisterHandler(StateId, m => states.Add(m.ReadMessage<GardenState>()));
        host.Hit(300); host.Wait(1.5f);
        // Hit already waits 0.6 s, so about 2.1 s pass; at two states a second that is about four,
        // with one either side allowed.
        Assert.InRange(states.Count, 3, 5);
        Assert.All(states, s => Assert.Equal(host.Rex.netId, s.Cast.Body));
        Assert.Equal(.25f, states.Last().Charge, 4);
        for (int i = 0; i < 3; i++) host.Hit(300);
        host.Press(KeyCode.T);
        var cast = states.Last().Cast;
        // After the press's 0.1 s wait, the latest state carries cast 1 with its radius and its
        // phase timings.
        Assert.Equal((1u, false, 62.5f, 3.5f, 34f, 2f), (cast.CastId, cast.Ended, cast.Radius, cast.Expansion, cast.Duration, cast.Collapse));
    }

    [Fact]
    public void ShowDropsOlderAndRevivingPacketsButALateClientSeesTheCollapse()
    {
        using var host = new Host();
        GardenState State(uint id, bool ended, float age = 0, float endAge = 0) => new GardenState
        { Cast = new DomainMessage { Body = host.Rex.netId, CastId = id, Ended = ended, Age = age, Radius = 20, Expansion = 1, Duration = 5, Collapse = 2 }, EndAge = endAge, FinalBloom = ended };
        host.Domain.Show(State(2, false)); host.Wait(.02f);
        var visual = host.Visual;
        // The older cast id is dropped, so the HUD and the visual of cast 2 stay.
        host.Domain.Show(State(1, true)); host.Wait(.02f);
        Assert.Equal("GARDEN OF SACRIFICE\nTHE GARDEN AWAKENS", host.Hud);
        Assert.True(visual);
        host.Domain.Show(State(2, true, 6, 6));
        // Once cast 2 has ended, a later packet saying it runs again is dropped and the collapse
        // continues.
        host.Domain.Show(State(2, false, 6.5f)); host.Wait(.02f);
        Assert.Equal("GARDEN OF SACRIFICE\n0% charged", host.Hud);
        Assert.True(visual.CollapseProgress > 0);
        // A client that first hears of cast 3 after it ended gets a visual that is already
        // collapsing: (7 − 6) / 2, plus one 0.02 s frame of the 2 s collapse, is about .51.
        host.Domain.Show(State(3, true, 7, 6)); host.Wait(.02f);
        Assert.False(visual);
        Assert.InRange(host.Visual.CollapseProgress, .5f, .6f);
        // Three seconds past the end outlasts the two-second collapse, so cast 4 gets no visual.
        host.Domain.Show(State(4, true, 9, 6)); host.Wait(.02f);
        Assert.Null(host.Visual);
    }
}
