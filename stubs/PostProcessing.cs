// Stand-in for the engine's post-processing stack (UnityEngine.Rendering.PostProcessing): volumes,
// profiles and overridable settings keep their values; the layer counts settings changes.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering.PostProcessing
{
    public class ParameterOverride<T>
    {
        public T value; public bool overrideState;
        public void Override(T x) { overrideState = true; value = x; }
    }
    public sealed class FloatParameter : ParameterOverride<float> { }
    public sealed class ColorParameter : ParameterOverride<Color> { }
    public sealed class BoolParameter : ParameterOverride<bool> { }

    public class PostProcessEffectSettings : ScriptableObject { public BoolParameter enabled = new BoolParameter(); }
    public sealed class ColorGrading : PostProcessEffectSettings
    {
        public FloatParameter postExposure = new FloatParameter(), saturation = new FloatParameter(), contrast = new FloatParameter();
        public ColorParameter colorFilter = new ColorParameter();
    }

    public sealed class PostProcessProfile : ScriptableObject
    {
        public List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();
        public T AddSettings<T>() where T : PostProcessEffectSettings, new() { var s = CreateInstance<T>(); settings.Add(s); return s; }
        public T GetSetting<T>() where T : PostProcessEffectSettings => settings.OfType<T>().FirstOrDefault();
    }

    public sealed class PostProcessVolume : MonoBehaviour
    {
        public bool isGlobal; public float priority, blendDistance, weight = 1;
        public PostProcessProfile sharedProfile;
    }

    public sealed class PostProcessLayer : MonoBehaviour
    {
        public LayerMask volumeLayer;
        public int SettingsChanges;
        /// <summary>
        /// Empty body here, while the real layer sets up the camera and builds its command buffers
        /// before culling.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] void OnPreCull() { }
        public void OnVolumeSettingsChanged() => SettingsChanges++;
    }

    public sealed class PropertySheet { public Shader shader; }
    public sealed class PropertySheetFactory
    {
        readonly Dictionary<Shader, PropertySheet> sheets = new Dictionary<Shader, PropertySheet>();
        public PropertySheet Get(Shader shader) { if (!sheets.TryGetValue(shader, out var s)) sheets[shader] = s = new PropertySheet { shader = shader }; return s; }
        public void Release() => sheets.Clear();
    }

    public static class RuntimeUtilities
    {
        /// <summary>
        /// Records a text line in cmd.Commands instead of drawing a fullscreen triangle, as the
        /// real method does.
        /// </summary>
        public static void BlitFullscreenTriangle(this CommandBuffer cmd, RenderTargetIdentifier source, RenderTargetIdentifier destination, RenderTargetIdentifier depth, PropertySheet sheet, int pass)
            => cmd.Commands.Add($"BlitFullscreenTriangle {source} -> {destination} depth {depth} with {sheet.shader.name} pass {pass}");
    }
}
