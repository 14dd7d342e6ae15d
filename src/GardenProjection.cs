/*
 * Draws a camera-local garden over the main scene view on Direct3D 11. For each camera named
 * "Scene Camera" whose GardenVisual has opened far enough, a Frame holds a hidden probe camera, a
 * normals render texture and a command buffer that runs before forward transparent rendering. Each
 * pre-cull, a Harmony prefix on PostProcessLayer calls Prepare. Prepare renders the probe into the
 * texture through GardenScenery, then re-records the buffer to copy the opaque image and blit it
 * back through the projection shader with this frame's globals. Shaders load lazily once,
 * ReleaseOwner and Release tear frames down, and a camera failure disables the effect for the
 * session.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;

namespace GardenOfSacrifice
{
    internal static class GardenProjection
    {
        /// <summary>
        /// One Frame per rendering camera; an entry is removed when its visual disappears, its
        /// owner is released or its camera is destroyed.
        /// </summary>
        private static readonly Dictionary<Camera, Frame> frames = new Dictionary<Camera, Frame>();
        private static Shader projection;
        private static Shader worldNormals;
        /// <summary>
        /// Reading this triggers the one-time shader load, and it is true only when both shaders
        /// loaded.
        /// </summary>
        internal static bool Supported { get { Ensure(); return projection && worldNormals; } }
        /// <summary>
        /// Reads an embedded asset bundle resource, takes one shader from it and unloads the bundle
        /// with false so the returned shader stays alive. It throws on a missing resource, a short
        /// read, a failed bundle, or a shader that is absent or unsupported on this GPU.
        /// </summary>
        private static Shader Load(string resource, string path)
        {
            AssetBundle bundle = null;
            try
            {
                using (var stream = typeof(Plugin).Assembly.GetManifestResourceStream(resource))
                {
                    if (stream == null) throw new InvalidOperationException("Missing shader resource " + resource);
                    // Stream.Read may return fewer bytes than requested, so the loop keeps reading
                    // until the buffer is full or Read returns zero, and a short total is treated
                    // as an error.
                    var bytes = new byte[stream.Length]; int offset = 0, read;
                    while (offset < bytes.Length && (read = stream.Read(bytes, offset, bytes.Length - offset)) > 0) offset += read;
                    if (offset != bytes.Length) throw new System.IO.EndOfStreamException();
                    bundle = AssetBundle.LoadFromMemory(bytes);
                }
                if (!bundle) throw new InvalidOperationException("Shader bundle did not load.");
                Shader shader = bundle.LoadAsset<Shader>(path);
                if (!shader || !shader.isSupported)
                {
                    // A shader that loaded but is unsupported is destroyed before throwing, so no
                    // unused copy stays loaded after the bundle is unloaded.
                    if (shader) UnityEngine.Object.Destroy(shader);
                    throw new InvalidOperationException("Shader unsupported: " + path);
                }
                return shader;
            }
            finally { if (bundle) bundle.Unload(false); }
        }

        /// <summary>
        /// The body runs once until Release clears attempted. On a non-D3D11 device, or on any load
        /// failure, the projection shader stays or becomes null, so Supported reports false.
        /// </summary>
        private static void Ensure()
        {
            if (attempted) return; attempted = true;
            if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Direct3D11)
            {
                Plugin.Log.LogWarning("Domain projection requires D3D11; using botanical mesh fallback."); return;
            }
            try
            {
                projection = Load("GardenOfSacrifice.GardenProjection", "assets/survivordomains/gardenprojection.shader");
                worldNormals = Load("GardenOfSacrifice.GardenNormals", "assets/survivordomains/gardennormals.shader");
                Plugin.Log.LogInfo("Garden of Sacrifice: camera-local botanical paradise before transparent effects; gameplay-excluded scenery probe.");
            }
            catch (Exception e) { if (projection) UnityEngine.Object.Destroy(projection); projection = null; Plugin.Log.LogError("Domain projection unavailable: " + e); }
        }

        /// <summary>
        /// Runs at each pre-cull for one camera. It decides whether the garden applies, creates or
        /// refreshes that camera's Frame, renders the normals probe and re-records the composite
        /// buffer. The PostProcessLayer is notified whenever the frame is created, removed, changes
        /// owner or gets a new texture.
        /// </summary>
        internal static void Prepare(Camera camera, PostProcessLayer layer)
        {
            if (!camera || camera.name != "Scene Camera") return;
            var visual = camera.stereoEnabled || camera.orthographic ? null : GardenVisual.ForCamera(camera);
            // The effect waits until 20% of the opening time has passed: with a 3.5 s opening that
            // is 0.7 s, the same point where the envelope ramp below starts.
            if (visual && visual.RealmAge < visual.RealmOpening * 0.2f) visual = null;
            if (!visual || !Supported)
            {
                // Without a qualifying visual, the camera's existing frame is disposed so its
                // command buffer stops drawing.
                if (frames.TryGetValue(camera, out Frame old)) { layer.OnVolumeSettingsChanged(); Dispose(old); frames.Remove(camera); }
                return;
            }
            if (!frames.TryGetValue(camera, out Frame frame))
            {
                // The probe sits on a hidden, unsaved object and is disabled, so it renders only
                // when GardenScenery calls it explicitly.
                var probeObject = new GameObject("Domain world-only normals probe") { hideFlags = HideFlags.HideAndDontSave };
                frame = new Frame { Probe = probeObject.AddComponent<Camera>(), Layer = layer, Camera = camera,
                    Sheets = new PropertySheetFactory(), Composite = new CommandBuffer { name = "Garden of Sacrifice botanical world projection" } };
                frame.Probe.enabled = false;
                camera.AddCommandBuffer(CameraEvent.BeforeForwardAlpha, frame.Composite);
                frames.Add(camera, frame);
                layer.OnVolumeSettingsChanged();
            }
            if (frame.Owner != visual)
            {
                frame.Owner = visual;
                layer.OnVolumeSettingsChanged();
            }
            // Pixel sizes are clamped to at least 1, so a zero-sized camera still gets a valid
            // texture; the texture is rebuilt only when the size changes.
            int width = Mathf.Max(1, camera.pixelWidth), height = Mathf.Max(1, camera.pixelHeight);
            if (!frame.Normals || frame.Normals.width != width || frame.Normals.height != height)
            {
                if (frame.Normals) { frame.Normals.Release(); UnityEngine.Object.Destroy(frame.Normals); }
                frame.Normals = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear)
                { name = "Domain world depth and normals", filterMode = FilterMode.Point };
                frame.Normals.Create(); layer.OnVolumeSettingsChanged();
            }
            Camera probe = frame.Probe;
            // The probe copies every camera setting each frame, then overrides them to a plain
            // forward render with no HDR or MSAA into the normals texture, cleared to a fixed
            // colour where nothing is drawn.
            probe.CopyFrom(camera); probe.enabled = false;
            probe.transform.SetPositionAndRotation(camera.transform.position, camera.transform.rotation);
            probe.cullingMask = camera.cullingMask; probe.renderingPath = RenderingPath.Forward; probe.allowHDR = false;
            probe.allowMSAA = false; probe.depthTextureMode = DepthTextureMode.None; probe.clearFlags = CameraClearFlags.SolidColor;
            probe.backgroundColor = new Color(.5f, .5f, 1f, 1f); probe.targetTexture = frame.Normals; probe.rect = new Rect(0, 0, 1, 1);
            GardenScenery.Render(probe, worldNormals);
            // The buffer is cleared and rebuilt on every call, so all globals below are snapshots
            // of this frame's camera and garden state.
            CommandBuffer command = frame.Composite; command.Clear();
            int copy = Shader.PropertyToID("_GardenOpaqueCopy");
            // The opaque image is first copied to a temporary texture, so the projection shader
            // samples a snapshot instead of the target it is writing.
            command.GetTemporaryRT(copy, width, height, 0, FilterMode.Bilinear, camera.allowHDR ? RenderTextureFormat.DefaultHDR : RenderTextureFormat.Default);
            command.Blit(BuiltinRenderTextureType.CameraTarget, copy);
            // Rays through viewport corners (0,0), (1,0) and (0,1) are divided by their component
            // along camera forward, which scales each one to reach depth 1; a ray whose dot is 0.8
            // is scaled by 1.25. Using the differences set below, the shader can form any pixel's
            // ray as origin + u·right + v·up. The 0.0001 floor keeps the division finite.
            Vector3 origin = camera.ViewportPointToRay(new Vector3(0, 0, 0)).direction;
            Vector3 right = camera.ViewportPointToRay(new Vector3(1, 0, 0)).direction;
            Vector3 up = camera.ViewportPointToRay(new Vector3(0, 1, 0)).direction;
            Vector3 forward = camera.transform.forward;
            origin /= Mathf.Max(.0001f, Vector3.Dot(origin, forward));
            right /= Mathf.Max(.0001f, Vector3.Dot(right, forward));
            up /= Mathf.Max(.0001f, Vector3.Dot(up, forward));
            command.SetGlobalVector("_GdnRayOrigin", origin);
            command.SetGlobalVector("_GdnRayRight", right - origin);
            command.SetGlobalVector("_GdnRayUp", up - origin);
            command.SetGlobalVector("_GdnCamera", camera.transform.position);
            Vector3 domain = visual.transform.position;
            command.SetGlobalVector("_GdnDomain", new Vector4(domain.x, domain.y, domain.z, visual.RealmRadius));
            float age = visual.RealmAge, opening = visual.RealmOpening;
            // The camera's distance from the garden centre, as a fraction of RealmRadius minus
            // 0.92, goes through CastTimeline.Expansion with width 0.07 and is subtracted from 1.
            // A camera 60 m from a 62.5 m garden passes in 0.96 − 0.92 = 0.04.
            float distanceOpen = 1 - CastTimeline.Expansion(Vector3.Distance(camera.transform.position, domain) / visual.RealmRadius - .92f, .07f);
            // The envelope multiplies clamped intensity, the visual's own envelope, an opening
            // ramp that starts at 20% of the opening and spans 45% of it, and distanceOpen.
            float envelope = Mathf.Clamp01(GardenSettings.Intensity.Value) * visual.Envelope
                * CastTimeline.Expansion(age - opening * .2f, opening * .45f)
                * distanceOpen;
            var sceneCamera = camera.GetComponent<SceneCamera>();
            CharacterBody observed = sceneCamera && sceneCamera.cameraRigController ? sceneCamera.cameraRigController.targetBody : null;
            // If the camera has no target body, the foot position falls back to the garden centre.
            Vector3 viewerFoot = observed ? observed.footPosition : domain;
            command.SetGlobalVector("_GdnState", new Vector4(age, envelope, visual.CollapseProgress, 0));
            command.SetGlobalVector("_GdnCosmic", new Vector4(GardenSettings.Quality.Value, Plugin.Clamp(GardenSettings.Intensity.Value, 0f, 1.5f), visual.CollapseProgress, 0f));
            // Only z carries data here: 1 when the observed body's motor is grounded, otherwise 0.
            command.SetGlobalVector("_GdnFoot", new Vector4(0, 0, observed && observed.characterMotor && observed.characterMotor.isGrounded ? 1 : 0, 0));
            command.SetGlobalVector("_GdnRight", camera.transform.right);
            command.SetGlobalVector("_GdnUp", camera.transform.up);
            command.SetGlobalVector("_GdnForward", forward);
            command.SetGlobalVector("_GdnParams", new Vector4(camera.farClipPlane, opening, Plugin.Clamp(GardenSettings.Intensity.Value, 0f, 1.5f), 0f));
            command.SetGlobalTexture("_GdnGardenNormals", frame.Normals);
            command.SetGlobalVector("_GdnGrandHit", new Vector4(1f, viewerFoot.x, viewerFoot.y, viewerFoot.z));
            // The final blit writes back to the camera target with the camera depth bound, shaded
            // by pass 0 of the projection shader.
            command.BlitFullscreenTriangle(copy, BuiltinRenderTextureType.CameraTarget,
                BuiltinRenderTextureType.Depth, frame.Sheets.Get(projection), 0);
            command.ReleaseTemporaryRT(copy);
        }
        /// <summary>
        /// Removes the buffer from its camera before disposing it; every step checks for null, so
        /// partly built frames are also released.
        /// </summary>
        private static void Dispose(Frame frame)
        {
            if (frame.Camera && frame.Composite != null) frame.Camera.RemoveCommandBuffer(CameraEvent.BeforeForwardAlpha, frame.Composite);
            if (frame.Composite != null) frame.Composite.Dispose(); if (frame.Sheets != null) frame.Sheets.Release();
            if (frame.Probe) { frame.Probe.targetTexture = null; UnityEngine.Object.Destroy(frame.Probe.gameObject); }
            if (frame.Normals) { frame.Normals.Release(); UnityEngine.Object.Destroy(frame.Normals); }
        }
        /// <summary>
        /// Disposes frames owned by the given visual and any frame whose camera was destroyed. Keys
        /// are gathered first and removed after the loop, because a Dictionary cannot change while
        /// it is being enumerated.
        /// </summary>
        internal static void ReleaseOwner(GardenVisual owner)
        {
            var dead = new List<Camera>();
            foreach (var e in frames) if (e.Value.Owner == owner || !e.Key) { if (e.Value.Layer) e.Value.Layer.OnVolumeSettingsChanged(); Dispose(e.Value); dead.Add(e.Key); }
            foreach (var camera in dead) frames.Remove(camera);
        }
        /// <summary>
        /// Disposes every frame, destroys both shaders and clears attempted, so the next read of
        /// Supported loads the shaders again.
        /// </summary>
        internal static void Release()
        {
            foreach (var frame in frames.Values) { if (frame.Layer) frame.Layer.OnVolumeSettingsChanged(); Dispose(frame); }
            frames.Clear(); if (projection) UnityEngine.Object.Destroy(projection);
            if (worldNormals) UnityEngine.Object.Destroy(worldNormals);
            worldNormals = null;
            projection = null; attempted = false;
        }
        [HarmonyLib.HarmonyPatch(typeof(PostProcessLayer), "OnPreCull")]
        private static class PrepareDomainCamera
        {
            /// <summary>
            /// Last priority makes this prefix run after the other prefixes on OnPreCull.
            /// </summary>
            [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
            private static void Prefix(PostProcessLayer __instance)
            {
                try { Prepare(__instance.GetComponent<Camera>(), __instance); }
                catch (Exception e)
                {
                    // Any exception is logged only once. Everything is then released and attempted
                    // is set again, so Ensure does not reload and Supported stays false for the
                    // rest of the session.
                    if (!reported) { reported = true; Plugin.Log.LogError("Domain projection camera failed; disabled for this session: " + e); }
                    Release(); attempted = true;
                }
            }
        }
        /// <summary>
        /// Per-camera resources: the hidden probe and its target, the visual that owns them, the
        /// layer to notify, and the composite buffer with its sheet cache.
        /// </summary>
        private sealed class Frame
        {
            internal Camera Probe; internal RenderTexture Normals; internal GardenVisual Owner;
            internal PostProcessLayer Layer; internal Camera Camera; internal CommandBuffer Composite; internal PropertySheetFactory Sheets;
        }
        /// <summary>
        /// attempted guards the one-time shader load; reported limits the failure log to a single
        /// message.
        /// </summary>
        private static bool attempted, reported;
    }
}
