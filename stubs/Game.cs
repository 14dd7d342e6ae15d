// Stand-in for the game (RoR2): bodies, masters, health and damage, teams, buffs, the run on a
// flat stage, the director's spawning, projectiles, the scene camera and the trackers the plug-in
// reads. Plain rules written from the plug-in's calls; stat values are stand-in values.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using EntityStates;
using EntityStates.Treebot.TreebotFlower;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering.PostProcessing;

namespace RoR2
{
    public enum TeamIndex { None = -1, Neutral, Player, Monster }
    public static class TeamManager { public static bool IsTeamEnemy(TeamIndex teamA, TeamIndex teamB) => teamA != teamB; }
    public sealed class TeamComponent : MonoBehaviour { public TeamIndex teamIndex; }

    public struct LayerIndex
    {
        public int intVal; public LayerMask mask => 1 << intVal;
        public static readonly LayerIndex world = new LayerIndex { intVal = 11 }, postProcess = new LayerIndex { intVal = 20 };
    }

    public sealed class BuffDef : ScriptableObject { }
    public static class RoR2Content
    {
        public static class Buffs
        {
            public static readonly BuffDef HiddenInvincibility = new BuffDef { name = "HiddenInvincibility" }, Entangle = new BuffDef { name = "Entangle" };
        }
    }

    public struct ProcChainMask { }

    public sealed class DamageInfo
    {
        public float damage; public bool crit, rejected; public GameObject attacker; public Vector3 position;
    }

    public sealed class DamageReport
    {
        public DamageInfo damageInfo; public CharacterBody attackerBody, victimBody;
        public TeamIndex attackerTeamIndex = TeamIndex.None, victimTeamIndex;
        public float damageDealt, combinedHealthBeforeDamage;
    }

    public static class GlobalEventManager { public static event Action<DamageReport> onServerDamageDealt; internal static void DamageDealt(DamageReport r) => onServerDamageDealt?.Invoke(r); }

    public sealed class HealthComponent : NetworkBehaviour
    {
        public CharacterBody body; public float health;
        public float fullHealth => body.maxHealth;
        /// <summary>
        /// Shield and barrier are left out here, so combined health is plain health; the game adds
        /// both.
        /// </summary>
        public float fullCombinedHealth => fullHealth;
        public float combinedHealth => health;
        public bool alive => health > 0;
        /// <summary>Server only: a body with hidden invincibility rejects the hit; a body at 0 dies.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (!NetworkServer.active || !alive) return;
            if (body.HasBuff(RoR2Content.Buffs.HiddenInvincibility)) { damageInfo.rejected = true; return; }
            float before = combinedHealth;
            // Damage is taken as given: armor, crit doubling and shields play no part here, unlike
            // the game.
            health = Mathf.Max(0, health - damageInfo.damage);
            var attacker = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            GlobalEventManager.DamageDealt(new DamageReport { damageInfo = damageInfo, attackerBody = attacker, victimBody = body, damageDealt = damageInfo.damage, combinedHealthBeforeDamage = before,
                attackerTeamIndex = attacker && attacker.teamComponent ? attacker.teamComponent.teamIndex : TeamIndex.None, victimTeamIndex = body.teamComponent.teamIndex });
            if (!alive) body.Die();
        }
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            if (!NetworkServer.active || !alive || amount <= 0) return 0;
            float healed = Mathf.Min(amount, fullHealth - health);
            health += healed;
            return healed;
        }
    }

    public sealed class ModelLocator : MonoBehaviour { public Transform modelTransform; }
    public sealed class CharacterMotor : MonoBehaviour
    {
        public bool isGrounded => Physics.Raycast(transform.position + Vector3.up * .1f, Vector3.down, out _, .3f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
    }
    public sealed class DeathRewards : MonoBehaviour { public uint goldReward, expReward; }

    public sealed class CharacterBody : NetworkBehaviour
    {
        static readonly List<CharacterBody> instances = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instances.AsReadOnly();
        public static event Action<CharacterBody> onBodyStartGlobal;
        readonly List<BuffDef> buffs = new List<BuffDef>();
        bool statsDirty;
        public CharacterMaster master;
        public HealthComponent healthComponent; public TeamComponent teamComponent; public ModelLocator modelLocator; public CharacterMotor characterMotor;
        public float baseMaxHealth, levelMaxHealth, baseDamage, levelDamage, baseCrit = 1, level = 1;
        public float maxHealth { get; private set; }
        public float damage { get; private set; }
        public float crit { get; private set; }
        public bool isPlayerControlled => master && master.playerControlled;
        public bool hasEffectiveAuthority => master && (master.owner == null ? NetworkServer.active : master.owner == Run.instance?.localClient.connection);
        public Vector3 footPosition => transform.position;
        public Vector3 corePosition => transform.position + Vector3.up;
        void Awake()
        {
            healthComponent = GetComponent<HealthComponent>(); healthComponent.body = this; teamComponent = GetComponent<TeamComponent>();
            modelLocator = GetComponent<ModelLocator>(); characterMotor = GetComponent<CharacterMotor>();
        }
        void OnEnable() => instances.Add(this);
        void OnDisable() => instances.Remove(this);
        void Start() { RecalculateStats(); onBodyStartGlobal?.Invoke(this); if (master) master.BodyStarted(this); }
        void FixedUpdate() { if (statsDirty) RecalculateStats(); }
        public bool HasBuff(BuffDef buff) => buffs.Contains(buff);
        public void AddBuff(BuffDef buff) { buffs.Add(buff); MarkAllStatsDirty(); }
        public void RemoveBuff(BuffDef buff) { buffs.Remove(buff); MarkAllStatsDirty(); }
        public IEnumerable<BuffDef> Buffs => buffs;
        public void MarkAllStatsDirty() => statsDirty = true;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecalculateStats()
        {
            statsDirty = false;
            // Only base and level growth count; items and buffs, which the game folds into these
            // stats, change nothing here.
            maxHealth = baseMaxHealth + levelMaxHealth * (level - 1);
            damage = baseDamage + levelDamage * (level - 1);
            crit = baseCrit;
        }
        static readonly System.Random dice = new System.Random();
        public bool RollCrit() => dice.NextDouble() * 100 < crit;
        internal void Die()
        {
            if (master) master.BodyDied();
            NetworkServer.Destroy(gameObject);
        }
    }

    public sealed class CharacterMaster : NetworkBehaviour
    {
        public bool cannotRevive, destroyOnBodyDeath;
        public event Action<CharacterBody> onBodyStart;
        internal string bodyName; internal TeamIndex teamIndex; internal bool playerControlled; internal NetworkConnection owner;
        CharacterBody body;
        public CharacterBody GetBody() => body;
        internal void BodyStarted(CharacterBody b) => onBodyStart?.Invoke(b);
        internal void BodyDied() { if (destroyOnBodyDeath) NetworkServer.Destroy(gameObject); }
        /// <summary>Spawns this master's body on the server: the body prefab's components, its model, its stats at level 1.</summary>
        public CharacterBody SpawnBody(Vector3 position)
        {
            var stats = Run.Bodies[bodyName];
            var go = new GameObject(bodyName + "(Clone)"); go.transform.position = position;
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<TeamComponent>().teamIndex = teamIndex;
            go.AddComponent<HealthComponent>(); go.AddComponent<CharacterMotor>();
            go.AddComponent<EntityStateMachine>().customName = "Weapon";
            // Rewards are fixed here, where the game sets them for each spawn.
            if (!playerControlled) { var rewards = go.AddComponent<DeathRewards>(); rewards.goldReward = 20; rewards.expReward = 10; }
            var model = new GameObject("mdl" + bodyName.Replace("Body", "")); model.transform.SetParent(go.transform, false); model.AddComponent<MeshRenderer>();
            go.AddComponent<ModelLocator>().modelTransform = model.transform;
            body = go.AddComponent<CharacterBody>();
            body.master = this; body.baseMaxHealth = stats[0]; body.levelMaxHealth = stats[0] * .3f; body.baseDamage = stats[1]; body.levelDamage = stats[1] * .2f;
            body.RecalculateStats(); body.healthComponent.health = body.maxHealth;
            NetworkServer.Spawn(go);
            return body;
        }
    }

    public sealed class NetworkUser : NetworkBehaviour
    {
        static readonly List<NetworkUser> instances = new List<NetworkUser>();
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyInstancesList = instances.AsReadOnly();
        public NetworkConnection connectionToClient; public CharacterMaster master;
        void OnEnable() => instances.Add(this);
        void OnDisable() => instances.Remove(this);
    }

    public sealed class Xoroshiro128Plus
    {
        ulong s0, s1;
        public Xoroshiro128Plus(ulong seed) { s0 = Mix(ref seed); s1 = Mix(ref seed); }
        static ulong Mix(ref ulong x) { ulong z = x += 0x9E3779B97F4A7C15; z = (z ^ z >> 30) * 0xBF58476D1CE4E5B9; z = (z ^ z >> 27) * 0x94D049BB133111EB; return z ^ z >> 31; }
        public ulong nextUlong
        {
            get
            {
                ulong a = s0, b = s1, result = a + b;
                b ^= a; s0 = (a << 24 | a >> 40) ^ b ^ b << 16; s1 = b << 37 | b >> 27;
                return result;
            }
        }
    }

    /// <summary>A hosted run: the server with its local client, on a flat stage.</summary>
    public sealed class Run : NetworkBehaviour
    {
        /// <summary>Stand-in body stats: base health and base damage.</summary>
        internal static readonly Dictionary<string, float[]> Bodies = new Dictionary<string, float[]>
        { ["TreebotBody"] = new[] { 200f, 12f }, ["CommandoBody"] = new[] { 110f, 12f }, ["GolemBody"] = new[] { 1500f, 20f } };
        public static Run instance { get; private set; }
        public Xoroshiro128Plus runRNG;
        public NetworkClient localClient;
        void Awake() => instance = this;
        void OnDestroy() { if (instance == this) instance = null; }
        /// <summary>Starts the server and its local client, the stage ground (world layer, top at y = 0), the
        /// director, the projectile catalog and manager, and the sound engine.</summary>
        public static Run StartHosted(ulong seed = 1)
        {
            NetworkServer.Listen();
            var network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            network.client = NetworkServer.Connect();
            var ground = new GameObject("Stage ground") { layer = LayerIndex.world.intVal }.AddComponent<BoxCollider>();
            ground.size = new Vector3(2000, 10, 2000); ground.center = new Vector3(0, -5, 0);
            new GameObject("DirectorCore").AddComponent<DirectorCore>();
            new GameObject("ProjectileManager").AddComponent<Projectile.ProjectileManager>();
            Projectile.ProjectileCatalog.Load();
            AkSoundEngine.Init();
            var run = new GameObject("Run").AddComponent<Run>();
            run.runRNG = new Xoroshiro128Plus(seed); run.localClient = network.client;
            return run;
        }
        /// <summary>Destroys every object of the run and stops the server and the sound engine.</summary>
        public static void End()
        {
            foreach (var go in Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.transform.parent == null).ToList())
                UnityEngine.Object.DestroyImmediate(go);
            NetworkServer.Shutdown(); AkSoundEngine.Term();
        }
        internal CharacterMaster SpawnMaster(string bodyName, TeamIndex team, NetworkConnection owner)
        {
            var go = new GameObject(bodyName.Replace("Body", "Master") + "(Clone)");
            go.AddComponent<NetworkIdentity>();
            var master = go.AddComponent<CharacterMaster>();
            master.bodyName = bodyName; master.teamIndex = team; master.playerControlled = owner != null; master.owner = owner;
            NetworkServer.Spawn(go);
            return master;
        }
        /// <summary>A player's survivor: the client's network user, a player master, its body.</summary>
        public CharacterBody SpawnSurvivor(string bodyName, NetworkClient client, Vector3 position)
        {
            var master = SpawnMaster(bodyName, TeamIndex.Player, client.connection);
            var user = new GameObject("NetworkUser").AddComponent<NetworkUser>();
            user.gameObject.AddComponent<NetworkIdentity>(); NetworkServer.Spawn(user.gameObject);
            user.connectionToClient = client.connection; user.master = master;
            return master.SpawnBody(position);
        }
        public CharacterBody SpawnMonster(string bodyName, Vector3 position) => SpawnMaster(bodyName, TeamIndex.Monster, null).SpawnBody(position);
        /// <summary>The camera rig: a Scene Camera with a post-process layer and the default listener, following the body.</summary>
        public Camera CreateSceneCamera(CharacterBody target)
        {
            var rig = new GameObject("Camera Rig").AddComponent<CameraRigController>();
            rig.targetBody = target;
            var go = new GameObject("Scene Camera"); go.transform.SetParent(rig.transform, false);
            var camera = go.AddComponent<Camera>();
            go.AddComponent<PostProcessLayer>().volumeLayer = LayerIndex.postProcess.mask;
            go.AddComponent<SceneCamera>().cameraRigController = rig;
            go.AddComponent<AkAudioListener>();
            rig.Update();
            return camera;
        }
    }

    public sealed class CameraRigController : MonoBehaviour
    {
        public CharacterBody targetBody;
        /// <summary>
        /// A fixed offset above and behind the body's core; the game's rig turns with the player's
        /// view.
        /// </summary>
        internal void Update() { if (targetBody) transform.position = targetBody.corePosition + new Vector3(0, 2, -6); }
    }
    public sealed class SceneCamera : MonoBehaviour { public CameraRigController cameraRigController; }

    public sealed class DirectorPlacementRule
    {
        public enum PlacementMode { Direct }
        public PlacementMode placementMode; public Transform spawnOnTarget;
    }
    public sealed class DirectorSpawnRequest
    {
        public SpawnCard spawnCard; public DirectorPlacementRule placementRule; public Xoroshiro128Plus rng;
        public TeamIndex? teamIndexOverride; public GameObject summonerBodyObject; public bool ignoreTeamMemberLimit;
        public DirectorSpawnRequest(SpawnCard spawnCard, DirectorPlacementRule placementRule, Xoroshiro128Plus rng) { this.spawnCard = spawnCard; this.placementRule = placementRule; this.rng = rng; }
    }
    public abstract class SpawnCard : ScriptableObject
    {
        public GameObject prefab;
        internal abstract GameObject Spawn(Vector3 position, DirectorSpawnRequest request);
    }
    /// <summary>Spawns an AI copy of a master: same body, not player-controlled.</summary>
    public sealed class MasterCopySpawnCard : SpawnCard
    {
        CharacterMaster source; Action<CharacterMaster> onPreSpawnSetup;
        /// <summary>
        /// copyItems and copyEquipment are ignored here, so the copy gets no items or equipment,
        /// unlike the game, which copies them when asked.
        /// </summary>
        public static MasterCopySpawnCard FromMaster(CharacterMaster srcCharacterMaster, bool copyItems, bool copyEquipment, Action<CharacterMaster> onPreSpawnSetup = null)
        {
            var card = CreateInstance<MasterCopySpawnCard>();
            card.source = srcCharacterMaster; card.prefab = srcCharacterMaster.gameObject; card.onPreSpawnSetup = onPreSpawnSetup;
            return card;
        }
        internal override GameObject Spawn(Vector3 position, DirectorSpawnRequest request)
        {
            var master = Run.instance.SpawnMaster(source.bodyName, request.teamIndexOverride ?? source.teamIndex, null);
            onPreSpawnSetup?.Invoke(master);
            master.SpawnBody(position);
            return master.gameObject;
        }
    }
    public sealed class DirectorCore : MonoBehaviour
    {
        public static DirectorCore instance { get; private set; }
        void Awake() => instance = this;
        public GameObject TrySpawnObject(DirectorSpawnRequest request) =>
            request.placementRule.spawnOnTarget ? request.spawnCard.Spawn(request.placementRule.spawnOnTarget.position, request) : null;
    }

    public interface IInteractable { }
    public sealed class ShopTerminalBehavior : MonoBehaviour, IInteractable { }
    public sealed class Highlight : MonoBehaviour { public Renderer targetRenderer; }
    public sealed class PickupDropletController : MonoBehaviour { }
    public sealed class SceneExitController : MonoBehaviour { }
    public sealed class DebrisController : MonoBehaviour { }
    public static class InstanceTracker { public static List<T> GetInstancesList<T>() where T : MonoBehaviour => UnityEngine.Object.FindObjectsOfType<T>().Where(t => t.enabled).ToList(); }
    public static class InterfaceInstanceTracker<T> { public static List<T> GetInstancesList() => UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().Where(m => m.enabled).OfType<T>().ToList(); }

    public sealed class RampFog : PostProcessEffectSettings { public FloatParameter fogIntensity = new FloatParameter(), fogHeightIntensity = new FloatParameter(); }

    public static class Util { public static uint PlaySound(string soundString, GameObject gameObject) => AkSoundEngine.PostEvent(soundString, gameObject); }

    public sealed class EntityStateMachine : MonoBehaviour
    {
        public string customName; public Type initialStateType = typeof(Idle);
        public EntityState state { get; private set; }
        EntityState next;
        public void SetNextState(EntityState newState) => next = newState;
        /// <summary>
        /// Always Idle here; the game enters the machine's main state type.
        /// </summary>
        public void SetNextStateToMain() => next = new Idle();
        void Enter(EntityState s) { state?.OnExit(); state = s; s.outer = this; s.OnEnter(); }
        void Start() { if (state == null) Enter((EntityState)Activator.CreateInstance(initialStateType)); }
        void FixedUpdate() { if (next != null) { var s = next; next = null; Enter(s); } state?.FixedUpdate(); }
        void OnDestroy() => state?.OnExit();
    }
}

namespace RoR2.UI
{
    public static class ConsoleWindow { public static bool shown; public static bool IsShown() => shown; }
    public static class ChatBox { public static bool IsActive; }
}

namespace RoR2.Projectile
{
    public sealed class ProjectileController : MonoBehaviour
    {
        public GameObject owner; public float spawnTime;
        [MethodImpl(MethodImplOptions.NoInlining)] void Awake() => spawnTime = Time.time;
        [MethodImpl(MethodImplOptions.NoInlining)] void OnDestroy() => owner = null;
    }
    public sealed class ProjectileDamage : MonoBehaviour { public float damage; public bool crit; }

    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab, owner; public Vector3 position; public Quaternion rotation; public float damage, force; public bool crit;
    }

    public static class ProjectileCatalog
    {
        static readonly List<GameObject> prefabs = new List<GameObject>();
        /// <summary>The game's projectile prefabs (inactive templates): here the TreebotFlower2 flower.</summary>
        internal static void Load()
        {
            prefabs.Clear();
            var flower = new GameObject("TreebotFlower2"); flower.SetActive(false);
            flower.AddComponent<NetworkIdentity>(); flower.AddComponent<ProjectileController>(); flower.AddComponent<ProjectileDamage>(); flower.AddComponent<MeshRenderer>();
            flower.AddComponent<EntityStateMachine>().initialStateType = typeof(TreebotFlower2Projectile);
            prefabs.Add(flower);
        }
        public static int FindProjectileIndex(string projectileName) => prefabs.FindIndex(p => p && p.name == projectileName);
        public static GameObject GetProjectilePrefab(int projectileIndex) => projectileIndex >= 0 && projectileIndex < prefabs.Count ? prefabs[projectileIndex] : null;
    }

    public sealed class ProjectileManager : MonoBehaviour
    {
        public static ProjectileManager instance { get; private set; }
        void Awake() => instance = this;
        public GameObject FireProjectileImmediateServer(FireProjectileInfo fireProjectileInfo, NetworkConnection clientAuthorityOwner = null, ushort predictionId = 0)
        {
            // Only owner, damage and crit reach the projectile here; force, the client authority
            // owner and the prediction id are ignored, unlike the game.
            var go = UnityEngine.Object.Instantiate(fireProjectileInfo.projectilePrefab, fireProjectileInfo.position, fireProjectileInfo.rotation);
            go.GetComponent<ProjectileController>().owner = fireProjectileInfo.owner;
            var damage = go.GetComponent<ProjectileDamage>(); damage.damage = fireProjectileInfo.damage; damage.crit = fireProjectileInfo.crit;
            NetworkServer.Spawn(go);
            return go;
        }
    }
}
