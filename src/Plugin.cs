/*
 * Adds a charge-and-release area ability with its own client-side presentation, set up when the
 * plugin loads. Awake binds the config entries, hands the same config to GardenSystem, applies
 * Harmony patches and initializes the projectile registry; OnDestroy undoes this. On the server,
 * RexDomain turns dealt damage into a charge fraction stored on the character's master. When the
 * charge is full, a key press sends a request, and ActivateServer builds a GardenState that is
 * broadcast every half second. Every receiver applies that state in Show, which creates a
 * GardenVisual; the visual builds its geometry through RealmMesh, redraws at a throttled rate,
 * collapses and then destroys itself.
 */
namespace GardenOfSacrifice
{
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// The soft dependency only affects load order if that plugin is present, while the incompatibility
/// stops BepInEx from loading this plugin next to the named one.
/// </summary>
[BepInPlugin("obdeza.gardenofsacrifice", "Garden of Sacrifice", "1.0.0")]
[BepInDependency("local.alienskies", BepInDependency.DependencyFlags.SoftDependency)]
[BepInIncompatibility("local.survivordomains")]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Assigned in Awake, so code that logs before Awake runs would find it null.
    /// </summary>
    internal static ManualLogSource Log;
    /// <summary>
    /// The ranges given in the descriptions are not enforced by Bind, because no acceptable-value
    /// range is passed; the values are read as stored.
    /// </summary>
    internal static ConfigEntry<float> BlackOpacity, InnerOpacity, CrystalIntensity, ScreenDarkness, VisualIntensity, SoundVolume;
    internal static ConfigEntry<bool> SoundEnabled;
    /// <summary>
    /// Kept so OnDestroy can remove exactly the patches this instance applied.
    /// </summary>
    Harmony patches;
    void Awake()
    {
        Log = Logger;
        BlackOpacity = Config.Bind("Formation", "ExteriorOpacity", 1f, "Black exterior opacity, 0 to 1.");
        InnerOpacity = Config.Bind("Formation", "InteriorOpacity", .18f, "Inner shell opacity, capped at .45.");
        CrystalIntensity = Config.Bind("Formation", "CrystalIntensity", 1f, "Formation brightness, 0 to 1.5.");
        ScreenDarkness = Config.Bind("Visuals", "ScreenDarkness", .18f, "Local opening dimming.");
        VisualIntensity = Config.Bind("Visuals", "Intensity", 1f, "Local illumination intensity, 0 to 1.5.");
        SoundEnabled = Config.Bind("Audio", "Enabled", true, "Play native positional garden sounds.");
        SoundVolume = Config.Bind("Audio", "Volume", .7f, "Domain sound gain relative to game SFX volume, 0 to 1.");
        // Runs before PatchAll, so GardenSystem is initialized before any patched method can run.
        GardenSystem.Initialize(Config);
        patches = new Harmony("obdeza.gardenofsacrifice");
        // PatchAll scans this assembly for Harmony patch classes and applies all of them under the
        // id above.
        patches.PatchAll(typeof(Plugin).Assembly);
        GardenProjectileRegistry.Initialize();
        Log.LogInfo("Garden of Sacrifice 1.0.0 ready: REX only. Deal damage to charge, then press T.");
    }
    void Update() { GardenSystem.Update(); }
    /// <summary>
    /// Shuts down the system and scenery first, then removes patches, then clears the projectile
    /// list and shared visual resources.
    /// </summary>
    void OnDestroy()
    {
        GardenSystem.Shutdown();
        GardenScenery.Clear();
        if (patches != null) patches.UnpatchSelf();
        GardenProjectileRegistry.Projectiles.Clear();
        DomainVisual.Clear();
    }
    internal static float Clamp(float value, float min, float max) { return Mathf.Clamp(value, min, max); }
}

/// <summary>
/// Owns one child GameObject that holds a dynamic mesh and its own glow material. Geometry is
/// collected in CPU-side lists between Clear and Upload, and each primitive uses the current vertex
/// count as the base index for its new triangles.
/// </summary>
internal sealed class RealmMesh
{
    internal readonly Mesh Mesh;
    internal readonly Material Material;
    internal readonly MeshRenderer Renderer;
    internal readonly Transform Transform;
    /// <summary>
    /// Vertices and Colors are exposed so callers can recolor in place and call RefreshColors. V is
    /// the only writer, and it keeps all three vertex lists the same length.
    /// </summary>
    internal readonly List<Vector3> Vertices = new List<Vector3>(12000);
    internal readonly List<Color> Colors = new List<Color>(12000);
    readonly List<Vector2> uv = new List<Vector2>(12000);
    readonly List<int> indices = new List<int>(18000);
    internal RealmMesh(Transform parent, string name, bool additive, int queue)
    {
        var owner = new GameObject(name);
        owner.transform.SetParent(parent, false);
        Transform = owner.transform;
        Material = DomainVisual.CreateGlowMaterial();
        Material.name = name;
        // Additive meshes use a destination factor of One, so their colors add onto the scene as
        // glow; the others use OneMinusSrcAlpha for ordinary alpha blending.
        Material.SetInt("_DstBlend", additive ? (int)UnityEngine.Rendering.BlendMode.One : (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        // The render queue chosen by the caller sets the draw order between overlapping layers.
        Material.renderQueue = queue;
        Mesh = new Mesh { name = name };
        // Marks the mesh for frequent rewrites, since Upload replaces its contents on each redraw.
        Mesh.MarkDynamic();
        owner.AddComponent<MeshFilter>().sharedMesh = Mesh;
        Renderer = owner.AddComponent<MeshRenderer>();
        Renderer.sharedMaterial = Material;
        // Shadows and probes are switched off because the material draws its vertex colors without
        // scene lighting.
        Renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        Renderer.receiveShadows = false;
        Renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        Renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
    }
    internal void Clear() { Vertices.Clear(); Colors.Clear(); uv.Clear(); indices.Clear(); }
    /// <summary>
    /// Returns the new vertex's index so later Face calls can share it; its UV is the texture
    /// center.
    /// </summary>
    internal int Point(Vector3 p, Color c) { int i = Vertices.Count; V(p, c, Vector2.one * .5f); return i; }
    /// <summary>
    /// Indices must come from Point or from the same list; the winding order is a, b, c.
    /// </summary>
    internal void Face(int a, int b, int c) { indices.Add(a); indices.Add(b); indices.Add(c); }
    /// <summary>
    /// Sends only the colors, so Colors must still match the vertex count from the last Upload;
    /// call it after editing colors, never after appending geometry.
    /// </summary>
    internal void RefreshColors() { Mesh.SetColors(Colors); }
    void V(Vector3 p, Color c, Vector2 tex) { Vertices.Add(p); Colors.Add(c); uv.Add(tex); }
    internal void Triangle(Vector3 a, Vector3 b, Vector3 c, Color color)
    {
        // Each triangle gets three fresh vertices, so nothing is shared with neighbours and every
        // triangle keeps a flat color.
        int i = Vertices.Count; V(a, color, Vector2.one * .5f); V(b, color, Vector2.one * .5f); V(c, color, Vector2.one * .5f);
        indices.Add(i); indices.Add(i + 1); indices.Add(i + 2);
    }
    internal void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color color)
    {
        int i = Vertices.Count;
        // Points must go around the edge in order, because the quad is split along the a–c
        // diagonal into (a,b,c) and (a,c,d).
        V(a, color, new Vector2(0, 0)); V(b, color, new Vector2(1, 0)); V(c, color, new Vector2(1, 1)); V(d, color, new Vector2(0, 1));
        indices.Add(i); indices.Add(i + 1); indices.Add(i + 2); indices.Add(i); indices.Add(i + 2); indices.Add(i + 3);
    }
    internal void Line(Vector3 a, Vector3 b, float width, Color color, Vector3 facing)
    {
        // The side offset is at right angles to both the segment and the facing vector, so the
        // total width equals width. Example: a at the origin, b at (0,0,2), facing up, width 1
        // gives side (-.5,0,0).
        Vector3 side = Vector3.Cross(b - a, facing).normalized * width * .5f;
        // A zero-length segment, or one parallel to facing, gives a zero cross product, so world
        // right is used instead to keep the quad from collapsing.
        if (side.sqrMagnitude < .000001f) side = Vector3.right * width * .5f;
        Quad(a - side, a + side, b + side, b - side, color);
    }
    internal void GradientQuad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color ca, Color cb, Color cc, Color cd)
    {
        int i = Vertices.Count;
        V(a, ca, new Vector2(0, 0)); V(b, cb, new Vector2(1, 0)); V(c, cc, new Vector2(1, 1)); V(d, cd, new Vector2(0, 1));
        // Colors are set per corner, so the GPU blends them across the two triangles.
        Face(i, i + 1, i + 2); Face(i, i + 2, i + 3);
    }
    internal void Trail(Vector3 tip, Vector3 tail, float width, Color color, Vector3 facing)
    {
        // The tip keeps the full width and color, while the tail narrows to 30% with zero alpha,
        // so the strip fades out. With width 1, the edges sit .5 from the center at the tip and
        // .15 at the tail.
        Vector3 side = Vector3.Cross(tail - tip, facing).normalized * width * .5f;
        if (side.sqrMagnitude < .000001f) side = Vector3.right * width * .5f;
        Color soft = color; soft.a = 0f;
        GradientQuad(tip - side, tip + side, tail + side * .3f, tail - side * .3f, color, color, soft, soft);
    }
    internal void Box(Vector3 p, Vector3 size, Quaternion rotation, Color color)
    {
        // Half-extents run along the rotated axes. Every face gets its own tint to imitate
        // shading: the +z, -x and +x sides are darkened, the top is brightened above 1, and the -z
        // and bottom faces keep the base color. An alpha factor of 1 leaves transparency
        // unchanged.
        var x = rotation * Vector3.right * size.x * .5f; var y = rotation * Vector3.up * size.y * .5f; var z = rotation * Vector3.forward * size.z * .5f;
        Quad(p - x - y - z, p + x - y - z, p + x + y - z, p - x + y - z, color);
        Quad(p + x - y + z, p - x - y + z, p - x + y + z, p + x + y + z, color * new Color(.65f, .65f, .8f, 1));
        Quad(p - x - y + z, p - x - y - z, p - x + y - z, p - x + y + z, color * new Color(.55f, .55f, .7f, 1));
        Quad(p + x - y - z, p + x - y + z, p + x + y + z, p + x + y - z, color * new Color(.85f, .65f, .75f, 1));
        Quad(p - x + y - z, p + x + y - z, p + x + y + z, p - x + y + z, color * new Color(1.6f, 1.2f, 1.4f, 1));
        Quad(p - x - y + z, p + x - y + z, p + x - y - z, p - x - y - z, color);
    }
    internal void Upload(float radius)
    {
        // Clearing first lets the new vertex count differ from the old one. Bounds are not
        // computed here because the next line sets them.
        Mesh.Clear(); Mesh.SetVertices(Vertices); Mesh.SetColors(Colors); Mesh.SetUVs(0, uv); Mesh.SetTriangles(indices, 0, false);
        // A fixed cube, 2.1 times the radius wide and centered on the local origin, covers a
        // sphere of that radius with a margin. Radius 10 gives a 21-unit box, and the transform's
        // scale applies on top of it.
        Mesh.bounds = new Bounds(Vector3.zero, Vector3.one * radius * 2.1f);
    }
    internal void Alpha(float alpha, bool depth)
    {
        // Near-zero alpha disables the renderer entirely instead of drawing invisible geometry.
        Renderer.enabled = alpha > .001f;
        Color color = new Color(1, 1, 1, alpha);
        // Both color property names are checked because the glow shader may expose either one.
        if (Material.HasProperty("_Color")) Material.SetColor("_Color", color);
        if (Material.HasProperty("_TintColor")) Material.SetColor("_TintColor", color);
        // Depth is written only when the caller asks for it and the mesh is opaque (alpha at least
        // .999); translucent passes never write depth.
        Material.SetInt("_ZWrite", depth && alpha >= .999f ? 1 : 0);
    }
    /// <summary>
    /// Destroys only the mesh and material; the GameObject goes with its parent.
    /// </summary>
    internal void Dispose() { Object.Destroy(Mesh); Object.Destroy(Material); }
}

/// <summary>
/// Client-side presentation of one cast, rooted at its center. Its clock is backdated by the
/// message's Age, so a late receiver joins mid-timeline. It stays registered in Instances and on
/// the camera callback until OnDestroy.
/// </summary>
public sealed class GardenVisual : MonoBehaviour
{
    internal static readonly List<GardenVisual> Instances = new List<GardenVisual>();
    /// <summary>
    /// closing is -1 until collapse begins, and then holds the backdated start time of the
    /// collapse.
    /// </summary>
    DomainMessage data; float start, nextFrame, closing = -1f;
    CrystalBarrier barrier; DomainAtmosphere atmosphere; Transform shell; GardenVegetation plants; GardenAudio sound; UnityEngine.SceneManagement.Scene scene;
    internal float RealmAge { get { return Time.time - start; } }
    internal float RealmOpening { get { return data.Expansion; } }
    internal float RealmRadius { get { return data.Radius; } }
    /// <summary>
    /// Rises from 0 to 1 over data.Collapse seconds once collapse has begun.
    /// </summary>
    internal float CollapseProgress { get { return closing < 0 ? 0 : Mathf.Clamp01((Time.time - closing) / data.Collapse); } }
    /// <summary>
    /// The argument passed to CastTimeline.Expansion stays negative until 30% of the collapse has
    /// passed, and the remaining 70% is given as its span.
    /// </summary>
    internal float Envelope { get { return 1 - CastTimeline.Expansion(CollapseProgress - .3f, .7f); } }
    internal static GardenVisual Create(DomainMessage data)
    {
        var root = new GameObject("Garden of Sacrifice - living sanctuary");
        root.transform.position = data.Center;
        var visual = root.AddComponent<GardenVisual>();
        // A message with Age 3 received at time 100 gives start 97, so RealmAge reads 3 at once.
        visual.data = data; visual.start = Time.time - data.Age;
        // Remembered so that Update can detect a stage change.
        visual.scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
        try
        {
            var shellObject = new GameObject("Garden expanding sphere"); shellObject.transform.SetParent(root.transform, false);
            visual.shell = shellObject.transform;
            visual.barrier = CrystalBarrier.Create(visual.shell, data.Radius, false, false, false, true, false);
            visual.atmosphere = DomainAtmosphere.Create(visual.shell, data.Radius, false);
            visual.atmosphere.ConfigureGarden();
            visual.plants = new GardenVegetation(root.transform, data.Radius, data.CastId, true);
            visual.sound = GardenAudio.Create(root.transform, data.Age, data.Expansion, data.Collapse);
            // Registration comes last in the try block, so a failure during construction leaves
            // nothing registered.
            Instances.Add(visual); Camera.onPreCull += visual.BeforeCamera;
        }
        catch { Object.Destroy(root); throw; }
        return visual;
    }
    /// <summary>
    /// Picks the nearest visual whose current expanded radius contains the camera, comparing
    /// squared distances. Example: radius 20 at expansion .5 reaches 10, so a camera 8 away
    /// (squared 64) qualifies.
    /// </summary>
    internal static GardenVisual ForCamera(Camera c)
    {
        GardenVisual best = null; float bestDistance = float.MaxValue;
        foreach (var visual in Instances)
        {
            // Unity's bool conversion skips destroyed entries, and fully faded visuals are skipped
            // too.
            if (!visual || visual.Envelope <= 0) continue;
            float sqr = (c.transform.position - visual.transform.position).sqrMagnitude;
            float radius = visual.RealmRadius * CastTimeline.Expansion(visual.RealmAge, visual.RealmOpening);
            if (sqr < radius * radius && sqr < bestDistance) { best = visual; bestDistance = sqr; }
        }
        return best;
    }
    internal void BeginCollapse(float elapsed = 0)
    {
        // Only the first call counts; elapsed backdates the start so a late receiver resumes
        // partway through the collapse.
        if (closing >= 0) return;
        closing = Time.time - elapsed;
        if (sound) sound.Collapse(elapsed);
    }
    internal void Pulse(Vector3 point, int kind)
    {
        // The world point is turned into an offset from the root before it reaches the vegetation.
        if (plants != null) plants.Pulse(point - transform.position, RealmAge, kind);
    }
    void BeforeCamera(Camera c)
    {
        // Only the camera named "Scene Camera" is handled. The last argument, sin(progress·π),
        // rises from 0 to 1 and back across the collapse, peaking halfway.
        if (c && c.name == "Scene Camera" && atmosphere)
            atmosphere.BeforeCamera(c, Envelope * GardenSettings.Intensity.Value, false,
                CastTimeline.Expansion(RealmAge, RealmOpening), Mathf.Sin(CollapseProgress * Mathf.PI));
    }
    void Update()
    {
        // The visual removes itself when the run ends or the active scene differs from the one it
        // was built in.
        if (!RoR2.Run.instance || scene != UnityEngine.SceneManagement.SceneManager.GetActiveScene()) { Destroy(gameObject); return; }
        // The overshoot is passed on, so collapse timing does not depend on which frame notices
        // the end. Opening 2, duration 10 and age 12.3 give elapsed .3.
        if (RealmAge >= RealmOpening + data.Duration) BeginCollapse(RealmAge - RealmOpening - data.Duration);
        if (CollapseProgress >= 1) { Destroy(gameObject); return; }
        if (Time.time < nextFrame) return;
        // Redraws are throttled to 15 per second at quality 0 and 25 otherwise.
        nextFrame = Time.time + 1f / (GardenSettings.Quality.Value == 0 ? 15 : 25);
        float expansion = CastTimeline.Expansion(RealmAge, RealmOpening);
        // The floor of .025 keeps the shell from scaling to zero, and collapse shrinks it by up to
        // 20%. Expansion .5 at progress .5 gives .45.
        shell.localScale = Vector3.one * Mathf.Max(.025f, expansion) * (1 - CollapseProgress * .2f);
        barrier.DrawIce(RealmAge, RealmOpening, Envelope, CollapseProgress, 0);
        if (plants != null) plants.Draw(RealmAge, RealmOpening, expansion, Envelope, CollapseProgress);
    }
    void OnDestroy()
    {
        // Unregisters both hooks and releases projection ownership, so destroyed visuals are not
        // used again.
        Camera.onPreCull -= BeforeCamera; Instances.Remove(this);
        GardenProjection.ReleaseOwner(this);
        if (plants != null) plants.Dispose();
    }
}

/// <summary>
/// Field order in Serialize and Deserialize must match exactly, including Collapse coming after the
/// two bools; any new field has to go into both at the same position.
/// </summary>
public sealed class DomainMessage : MessageBase
{
    public NetworkInstanceId Body;
    public Vector3 Center;
    public float Radius, Duration, Freeze, Expansion, AttackMultiplier, MoveMultiplier;
    public uint CastId;
    /// <summary>
    /// Age is the sender's seconds since the cast began; receivers use it to backdate their clocks.
    /// </summary>
    public float Age, EnemyMove, EnemyAttack, TickInterval;
    public bool Ended, DestroyProjectiles;
    public float Collapse;
    public override void Serialize(NetworkWriter writer)
    {
        writer.Write(Body); writer.Write(Center);
        writer.Write(Radius); writer.Write(Duration); writer.Write(Freeze); writer.Write(Expansion); writer.Write(AttackMultiplier); writer.Write(MoveMultiplier); writer.Write(CastId);
        writer.Write(Age); writer.Write(EnemyMove); writer.Write(EnemyAttack); writer.Write(TickInterval);
        writer.Write(Ended); writer.Write(DestroyProjectiles); writer.Write(Collapse);
    }
    public override void Deserialize(NetworkReader reader)
    {
        Body = reader.ReadNetworkId(); Center = reader.ReadVector3();
        Radius = reader.ReadSingle(); Duration = reader.ReadSingle(); Freeze = reader.ReadSingle(); Expansion = reader.ReadSingle(); AttackMultiplier = reader.ReadSingle(); MoveMultiplier = reader.ReadSingle(); CastId = reader.ReadUInt32();
        Age = reader.ReadSingle(); EnemyMove = reader.ReadSingle(); EnemyAttack = reader.ReadSingle(); TickInterval = reader.ReadSingle();
        Ended = reader.ReadBoolean(); DestroyProjectiles = reader.ReadBoolean(); Collapse = reader.ReadSingle();
    }
}

public sealed class GardenState : MessageBase
{
    /// <summary>
    /// Created up front so that Deserialize has an instance to fill.
    /// </summary>
    public DomainMessage Cast = new DomainMessage();
    public float Charge, EndAge;
    public bool FinalBloom;
    /// <summary>
    /// The nested cast is written first and its extra fields after it, so the reader follows the
    /// same order.
    /// </summary>
    public override void Serialize(NetworkWriter w) { Cast.Serialize(w); w.Write(Charge); w.Write(EndAge); w.Write(FinalBloom); }
    public override void Deserialize(NetworkReader r) { Cast.Deserialize(r); Charge = r.ReadSingle(); EndAge = r.ReadSingle(); FinalBloom = r.ReadBoolean(); }
}

/// <summary>
/// Lives on the CharacterMaster rather than on the body; see Account.
/// </summary>
public sealed class GardenCharge : MonoBehaviour { internal float Fraction; }

/// <summary>
/// Per-body controller. On the server it accrues charge, activates casts, ticks clones, heals and
/// growth, and broadcasts state. On every receiver Show turns that state into visuals, and on the
/// body's authority it reads the key and draws the HUD.
/// </summary>
public sealed class RexDomain : MonoBehaviour
{
    readonly GardenGrowth growth = new GardenGrowth();
    internal RoR2.CharacterBody Body;
    internal RoR2.CharacterMaster Clone;
    internal GardenState State;
    GardenState shown;
    GardenCharge account;
    UnityEngine.SceneManagement.Scene scene;
    GardenVisual visual;
    /// <summary>
    /// requestAfter and serverAfter use unscaled time, so the debounce still runs when the game is
    /// slowed; the other timers follow Time.time.
    /// </summary>
    float began, shownAt, nextSync, requestAfter, serverAfter, nextHeal, nextClone, nextBloom;
    /// <summary>
    /// sequence issues CastIds on the server; shownSequence is the highest id this receiver has
    /// applied.
    /// </summary>
    uint sequence, shownSequence;
    bool ending;
    /// <summary>
    /// Set once an Ended state for shownSequence has been applied, so a live message for the same
    /// id that arrives late is ignored.
    /// </summary>
    bool terminal;
    internal float Age { get { return Time.time - began; } }
    internal bool Alive
    {
        // Requires a living, player-controlled body, a running run and the scene from Awake.
        get { return Body && Body.isPlayerControlled && Body.healthComponent && Body.healthComponent.alive && RoR2.Run.instance && scene == UnityEngine.SceneManagement.SceneManager.GetActiveScene(); }
    }
    internal bool Active
    {
        get { return isActiveAndEnabled && Alive && State != null && GardenRules.Active(Age, State.Cast.Expansion, State.Cast.Duration, State.Cast.Ended); }
    }
    void Awake() { Body = GetComponent<RoR2.CharacterBody>(); scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene(); }
    /// <summary>
    /// Lazily finds or adds the charge holder on the master and caches it; this stays null while
    /// there is no master.
    /// </summary>
    GardenCharge Account()
    {
        if (!account && Body && Body.master)
        {
            account = Body.master.GetComponent<GardenCharge>();
            if (!account) account = Body.master.gameObject.AddComponent<GardenCharge>();
        }
        return account;
    }
    internal bool Inside(RoR2.CharacterBody target)
    {
        return target && State != null && (target.corePosition - State.Cast.Center).sqrMagnitude <= State.Cast.Radius * State.Cast.Radius;
    }
    internal void AddCharge(float damage)
    {
        // Charge accrues only on the server, only while alive and only when no cast is running.
        if (!NetworkServer.active || !Alive || (State != null && !State.Cast.Ended) || !Account()) return;
        // Base 12, level damage 2.4 and level 5 give a basis of 21.6; Max keeps levels below 1
        // from lowering it.
        float basis = Body.baseDamage + Body.levelDamage * Mathf.Max(0, Body.level - 1);
        account.Fraction = ChargeRules.Add(account.Fraction, damage, basis, GardenSettings.Charge.Value);
    }
    internal void ActivateServer()
    {
        if (ending || !NetworkServer.active || !Alive || !Account() || !Body.teamComponent || Time.unscaledTime < serverAfter ||
            (State != null && !State.Cast.Ended) || account.Fraction < 1) return;
        serverAfter = Time.unscaledTime + .5f;
        // The guard leaves State null or ended here, so this only clears growth, removes any clone
        // and clears the visual.
        EndServer(false);
        ClearVisual();
        // Zeroing the timers lets the first FixedUpdate summon a clone straight away and allows an
        // immediate bloom.
        account.Fraction = 0; began = Time.time; nextClone = 0; nextBloom = 0;
        State = new GardenState { Cast = new DomainMessage {
            Body = Body.netId, Center = Body.footPosition,
            Radius = GardenSettings.Radius.Value, Expansion = GardenSettings.Opening.Value, Duration = GardenSettings.Duration.Value, Collapse = GardenSettings.Collapse.Value,
            CastId = ++sequence } };
        // Healing starts once the opening phase is over.
        nextHeal = Time.time + State.Cast.Expansion;
        Send();
        nextSync = Time.time + .5f;
    }
    void Update()
    {
        // If the body is not alive, the server ends the cast without a bloom and every receiver
        // drops its visual.
        if (!Alive)
        {
            if (NetworkServer.active) EndServer(false);
            ClearVisual();
            return;
        }
        // Input is read only on the body's authority, while unpaused, with no console, chat or
        // cursor, and after the debounce.
        if (!Body.hasEffectiveAuthority || Time.timeScale <= 0 ||
            RoR2.UI.ConsoleWindow.IsShown() || RoR2.UI.ChatBox.IsActive || Cursor.visible || Time.unscaledTime < requestAfter) return;
        // Uses the last broadcast state, not server values; ActivateServer checks the charge and
        // cast state again on its own.
        if (shown != null && shown.Cast.Ended && shown.Charge >= 1 && Input.GetKeyDown(GardenSettings.Key.Value))
        {
            requestAfter = Time.unscaledTime + .5f;
            GardenSystem.Request(Body);
        }
    }
    void FixedUpdate()
    {
        if (!NetworkServer.active) return;
        if (!Alive) { EndServer(false); return; }
        if (State != null && !State.Cast.Ended)
        {
            // Natural expiry passes true, which grants the final heal and the collapse bloom.
            if (Age >= State.Cast.Expansion + State.Cast.Duration) EndServer(true);
            else if (Active)
            {
                if (Time.time >= nextClone)
                {
                    nextClone = Time.time + 1f;
                    // Checked once per second; a missing or dead clone is removed and summoned
                    // again.
                    if (!Clone || !Clone.GetBody() || !Clone.GetBody().healthComponent.alive)
                    {
                        GardenCombat.RemoveClone(this);
                        GardenCombat.Summon(this);
                    }
                }
                if (Time.time >= nextHeal) { nextHeal = Time.time + 1; GardenCombat.Heal(this, GardenSettings.Heal.Value, State.Cast.Center, State.Cast.Radius); }
                growth.Tick(this);
            }
        }
        // Syncs every half second even without a cast, so receivers keep seeing the charge.
        if (Time.time >= nextSync && Account()) { nextSync = Time.time + .5f; Send(); }
    }
    internal void SpentHealth(float spent)
    {
        // Needs a running cast, positive spent health and an expired cooldown.
        if (!NetworkServer.active || !Active || spent <= 0 || Time.time < nextBloom) return;
        nextBloom = Time.time + GardenSettings.BloomCooldown.Value;
        GardenCombat.Heal(this, GardenSettings.BloomHeal.Value, Body.corePosition, GardenSettings.BloomRadius.Value);
        GardenSystem.Pulse(Body.footPosition, 1);
    }
    void Send()
    {
        // With no cast, an Ended placeholder is sent under the current sequence, so a receiver
        // that has already shown that id creates no new visual.
        var message = State ?? new GardenState { Cast = new DomainMessage { Body = Body.netId, CastId = sequence, Ended = true } };
        // When State exists the message is State itself, so this updates its Charge field.
        message.Charge = Account() ? account.Fraction : 0;
        if (State != null) message.Cast.Age = Age;
        GardenSystem.Broadcast(this, message);
    }
    internal void Show(GardenState data)
    {
        // Older casts are dropped, as are live messages for an id already shown as ended.
        if (data.Cast.CastId < shownSequence || (data.Cast.CastId == shownSequence && terminal && !data.Cast.Ended)) return;
        if (data.Cast.CastId > shownSequence)
        {
            ClearVisual(); shownSequence = data.Cast.CastId; terminal = false;
            // A visual is created only for a live cast or one that ended less than Collapse
            // seconds ago. EndAge 12, Age 12.5 and Collapse 1.5 create one; Age 20 does not.
            if (!data.Cast.Ended || data.Cast.Age - data.EndAge < data.Cast.Collapse)
            {
                // Headless batch-mode processes skip presentation.
                if (!Application.isBatchMode)
                {
                    try { visual = GardenVisual.Create(data.Cast); }
                    catch (System.Exception ex) { Plugin.Log.LogError("Garden presentation: " + ex); }
                }
            }
        }
        // Backdated so the HUD's age matches the server's.
        shown = data; shownAt = Time.time - data.Cast.Age;
        if (data.Cast.Ended)
        {
            terminal = true;
            if (visual)
            {
                // A final bloom collapses from the time elapsed since the end; any other ending
                // removes the visual at once.
                if (data.FinalBloom) visual.BeginCollapse(Mathf.Max(0, data.Cast.Age - data.EndAge));
                else ClearVisual();
            }
        }
    }
    void EndServer(bool expiry)
    {
        // Blocks reentry while the ending runs; finally clears the flag even if a step throws.
        if (ending) return; ending = true;
        try
        {
            growth.Clear();
            if (State != null && !State.Cast.Ended)
            {
                if (expiry && Alive) GardenCombat.Heal(this, GardenSettings.FinalHeal.Value, State.Cast.Center, State.Cast.Radius);
                // Ended, EndAge and FinalBloom are set before Send, so receivers get what they
                // need for the collapse.
                State.EndAge = Age; State.FinalBloom = expiry; State.Cast.Ended = true;
                GardenCombat.RemoveClone(this);
                Send();
            }
            else GardenCombat.RemoveClone(this);
            // On expiry the visual is kept so it can play its collapse.
            if (!expiry) ClearVisual();
        }
        finally { ending = false; }
    }
    void ClearVisual() { if (visual) Destroy(visual.gameObject); visual = null; }
    void OnDisable()
    {
        if (NetworkServer.active) EndServer(false);
        ClearVisual();
    }
    void OnGUI()
    {
        if (!Alive || !Body.hasEffectiveAuthority) return;
        float age = Time.time - shownAt;
        bool casting = shown != null && !shown.Cast.Ended;
        // Opening 2, duration 10 and age 5.2 show ceil(6.8) = 7s. A charge of .996 floors to 99%,
        // and READY appears only at 1.
        string text = casting
            ? (age < shown.Cast.Expansion ? "THE GARDEN AWAKENS" : Mathf.Max(0, Mathf.CeilToInt(shown.Cast.Expansion + shown.Cast.Duration - age)) + "s | REGEN + ROOTS + PHOTOSYNTHESIS")
            : (shown != null && shown.Charge >= 1 ? "READY [" + GardenSettings.Key.Value + "]" : Mathf.FloorToInt((shown == null ? 0 : shown.Charge) * 100) + "% charged");
        // The box is 520 pixels wide, centered horizontally, and sits 184 pixels above the bottom
        // edge.
        float x = Screen.width * .5f - 260, y = Screen.height - 184;
        GUI.Box(new Rect(x, y, 520, 48), "GARDEN OF SACRIFICE\n" + text);
    }
}
}
