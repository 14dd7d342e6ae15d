/*
 * Connects the garden feature to the game and its networking. It attaches a RexDomain to player
 * REX bodies, turns server damage against enemies into charge, and routes client activation
 * requests to the server. The server broadcasts state and pulse messages, and the host shows them
 * locally. Update must be called regularly to keep handlers registered, and Shutdown undoes all of
 * it.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GardenOfSacrifice
{
    /// <summary>
    /// Kind is written as a single byte, so only values 0–255 survive the round trip; a Kind of 300
    /// reads back as 44.
    /// </summary>
    public sealed class GardenPulse : MessageBase
    { public Vector3 Point; public int Kind; public override void Serialize(NetworkWriter w){w.Write(Point);w.Write((byte)Kind);} public override void Deserialize(NetworkReader r){Point=r.ReadVector3();Kind=r.ReadByte();} }

    internal static class GardenSystem
    {
        /// <summary>
        /// Message ids shared by server and client; both ends must use the same values.
        /// </summary>
        private const short RequestId = 28260, StateId = 28261, AbsorbId = 28262;
        private static bool registered;
        private static NetworkClient client;
        internal static void Initialize(BepInEx.Configuration.ConfigFile config) { GardenSettings.Bind(config); CharacterBody.onBodyStartGlobal += Attach; GlobalEventManager.onServerDamageDealt += Damage; }
        private static void Attach(CharacterBody body) { if (body && body.isPlayerControlled && body.name.StartsWith("TreebotBody", System.StringComparison.Ordinal) && !body.GetComponent<RexDomain>()) body.gameObject.AddComponent<RexDomain>(); }
        private static void Damage(DamageReport r)
        {
            if (!NetworkServer.active || r == null || !r.attackerBody || r.damageInfo == null || r.damageInfo.rejected || !TeamManager.IsTeamEnemy(r.attackerTeamIndex, r.victimTeamIndex)) return;
            // Charge is capped by the victim's health before the hit, so overkill adds nothing:
            // 500 damage to an enemy with 120 health adds 120.
            RexDomain domain = r.attackerBody.GetComponent<RexDomain>(); if (domain) domain.AddCharge(Mathf.Min(r.damageDealt,r.combinedHealthBeforeDamage));
        }
        internal static void Update()
        {
            // The server handler is registered once per server session, and the flag is cleared
            // whenever no server is active so a later host registers again. Client handlers move
            // to whichever client NetworkManager currently holds.
            if (NetworkServer.active && !registered) { NetworkServer.RegisterHandler(RequestId,ReceiveRequest); registered=true; }
            if (!NetworkServer.active) registered=false;
            NetworkClient current = NetworkManager.singleton ? NetworkManager.singleton.client : null;
            if (current == client) return;
            if (client != null) { client.UnregisterHandler(StateId); client.UnregisterHandler(AbsorbId); }
            client = current;
            if (client != null) { client.RegisterHandler(StateId,ReceiveState); client.RegisterHandler(AbsorbId,ReceiveAbsorb); }
        }
        /// <summary>
        /// On the host the domain activates directly; a remote client sends its body's netId for
        /// the server to check.
        /// </summary>
        internal static void Request(CharacterBody body) { if (NetworkServer.active) body.GetComponent<RexDomain>().ActivateServer(); else if (client != null) client.Send(RequestId,new DomainMessage{Body=body.netId}); }
        private static void ReceiveRequest(NetworkMessage message)
        {
            var request=message.ReadMessage<DomainMessage>();
            // Only the body of the master that belongs to the sending connection can be activated,
            // and only when its netId matches the request.
            foreach(var user in NetworkUser.readOnlyInstancesList)
                if(user && user.connectionToClient==message.conn && user.master)
                {
                    var body=user.master.GetBody(); if(!body || body.netId!=request.Body)continue;
                    var domain=body.GetComponent<RexDomain>(); if(domain)domain.ActivateServer(); return;
                }
        }
        private static void ReceiveState(NetworkMessage message)
        {
            GardenState state=message.ReadMessage<GardenState>();
            GameObject body=ClientScene.FindLocalObject(state.Cast.Body);
            // Attach adds a RexDomain if none is present, so a state for a body that lacks one can
            // still be shown.
            if(!body)return;Attach(body.GetComponent<CharacterBody>());
            RexDomain domain=body.GetComponent<RexDomain>();
            if(domain)domain.Show(state);
        }
        internal static void Broadcast(RexDomain owner,GardenState data){NetworkServer.SendToAll(StateId,data);owner.Show(data);}
        internal static void Pulse(Vector3 point,int kind){NetworkServer.SendToAll(AbsorbId,new GardenPulse(){Point=point,Kind=kind});if(NetworkClient.active)ShowPulse(point,kind);}
        /// <summary>
        /// Servers ignore their own pulse message, because Pulse has already shown it locally.
        /// </summary>
        private static void ReceiveAbsorb(NetworkMessage message){var pulse=message.ReadMessage<GardenPulse>();if(!NetworkServer.active)ShowPulse(pulse.Point,pulse.Kind);}
        /// <summary>
        /// Compares the squared distance with the squared radius; a 62.5 m radius gives a threshold
        /// of 3906.25.
        /// </summary>
        private static void ShowPulse(Vector3 point,int kind){foreach(var visual in GardenVisual.Instances)if(visual&&(visual.transform.position-point).sqrMagnitude<visual.RealmRadius*visual.RealmRadius)visual.Pulse(point,kind);}
        internal static void Shutdown()
        {
            CharacterBody.onBodyStartGlobal -= Attach; GlobalEventManager.onServerDamageDealt -= Damage;
            foreach(RexDomain owner in UnityEngine.Object.FindObjectsOfType<RexDomain>()) UnityEngine.Object.DestroyImmediate(owner);
            // Iterates an array copy, so destroying visuals during the loop never walks the live
            // collection.
            foreach(GardenVisual visual in GardenVisual.Instances.ToArray()) if(visual) UnityEngine.Object.DestroyImmediate(visual.gameObject);
            GardenProjection.Release();
            if(registered)NetworkServer.UnregisterHandler(RequestId); registered=false;
            if(client!=null) { client.UnregisterHandler(StateId); client.UnregisterHandler(AbsorbId); }
            client=null;
        }
    }
}
