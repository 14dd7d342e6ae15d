/*
 * Builds a local post-process volume and a shadowless point light, bounded by a sphere and
 * parented under an owner transform. Create sets a default crimson or cyan grade, and any
 * Configure method called afterwards swaps in a themed preset by setting a flag, a base exposure,
 * a color filter and a light color. BeforeCamera is then called with a camera plus weight, reveal
 * and pulse values. It moves the volume onto a layer that camera's post-process layer can see,
 * cancels the owner's scale and rewrites exposure, saturation and light intensity. OnDestroy frees
 * the profile this instance created.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace GardenOfSacrifice
{
    // Camera-local atmosphere: no global lighting or fog state is read or written.
    public sealed class DomainAtmosphere : MonoBehaviour
    {
        /// <summary>
        /// Read only for its x scale, which BeforeCamera divides out so the volume's size does not
        /// follow the owner's scale.
        /// </summary>
        Transform owner;
        PostProcessVolume volume;
        PostProcessProfile profile;
        Light ambient;
        /// <summary>
        /// Makes the diagnostic log in BeforeCamera happen once per instance.
        /// </summary>
        bool reported;
        /// <summary>
        /// Theme flags are set by the Configure methods and read in BeforeCamera; if several are
        /// set, the last matching block in BeforeCamera wins.
        /// </summary>
        bool ice;
        bool violet;
        bool casino;
        bool garden;
        bool midnight;
        bool tactical;
        ColorGrading grade;
        /// <summary>
        /// BeforeCamera starts exposure from this value on every call, so each preset changes it
        /// here rather than only on the grade.
        /// </summary>
        float baseExposure;

        /// <summary>
        /// Recomputed on every BeforeCamera call from the camera passed in, so it reflects the most
        /// recent camera only.
        /// </summary>
        internal bool CameraSupported { get; private set; }

        internal static DomainAtmosphere Create(Transform owner, float radius, bool cyan)
        {
            var host = new GameObject("Local crimson domain atmosphere");
            host.transform.SetParent(owner, false);
            // Starting layer only; BeforeCamera may move the object to a layer in the camera's
            // volume mask.
            host.layer = LayerIndex.postProcess.intVal;
            var value = host.AddComponent<DomainAtmosphere>();
            value.owner = owner;
            // A non-global volume takes its bounds from colliders on its own GameObject;
            // BeforeCamera also reads this radius to size the transform.
            var trigger = host.AddComponent<SphereCollider>();
            trigger.isTrigger = true;
            trigger.radius = radius;
            value.volume = host.AddComponent<PostProcessVolume>();
            value.volume.isGlobal = false;
            value.volume.priority = 100f;
            value.volume.blendDistance = 4f;
            // Stays invisible until BeforeCamera supplies a weight.
            value.volume.weight = 0f;

            // Each instance owns its own profile, so presets never touch shared assets; OnDestroy
            // releases it.
            value.profile = ScriptableObject.CreateInstance<PostProcessProfile>();
            value.profile.name = "Endless Arrow Rain local grade";
            var grade = value.profile.AddSettings<ColorGrading>();
            var fog = value.profile.AddSettings<RampFog>();
            value.grade = grade;
            fog.enabled.Override(true);
            grade.enabled.Override(true);
            // ScreenDarkness is scaled so 0.18 gives -0.55, and clamped at 2x so any setting of
            // 0.36 or more gives -1.1; zero gives no darkening.
            grade.postExposure.Override(-0.55f * Plugin.Clamp(Plugin.ScreenDarkness.Value / 0.18f, 0f, 2f));
            // Captured after the override so BeforeCamera's formulas start from the configured
            // darkness.
            value.baseExposure = grade.postExposure.value;
            grade.saturation.Override(-24f);
            grade.contrast.Override(10f);
            grade.colorFilter.Override(new Color(1f, 0.96f, 1f));
            // Cyan replaces the filter and ignores ScreenDarkness with a fixed -1 exposure.
            if (cyan)
            {
                grade.colorFilter.Override(new Color(0.50f, 0.80f, 1f));
                grade.postExposure.Override(-1f);
                value.baseExposure = -1f;
            }
            value.volume.sharedProfile = value.profile;

            var glow = new GameObject("Subtle domain red illumination");
            glow.transform.SetParent(host.transform, false);
            glow.transform.localPosition = Vector3.up * 4f;
            value.ambient = glow.AddComponent<Light>();
            value.ambient.type = LightType.Point;
            value.ambient.color = new Color(1f, 0.015f, 0.065f);
            if (cyan) value.ambient.color = new Color(0.04f, 0.70f, 1f);
            value.ambient.range = radius;
            value.ambient.shadows = LightShadows.None;
            // Light starts dark; BeforeCamera drives its intensity every call.
            value.ambient.intensity = 0f;
            return value;
        }

        /// <summary>
        /// Each Configure method needs the profile, grade and light that Create sets up, so it must
        /// run after Create.
        /// </summary>
        internal void ConfigureTactical()
        {
            tactical = true;
            var fog = profile.GetSetting<RampFog>();
            fog.fogIntensity.Override(0f);
            fog.fogHeightIntensity.Override(0f);
            baseExposure = -0.12f;
            grade.postExposure.Override(baseExposure);
            grade.contrast.Override(14f);
            grade.colorFilter.Override(new Color(0.72f, 0.86f, 1f));
            ambient.color = new Color(0.15f, 0.55f, 1f);
        }

        internal void ConfigureMidnight()
        {
            midnight = true;
            var fog = profile.GetSetting<RampFog>();
            fog.fogIntensity.Override(0f);
            fog.fogHeightIntensity.Override(0f);
            baseExposure = -0.10f;
            grade.postExposure.Override(baseExposure);
            grade.contrast.Override(2f);
            grade.colorFilter.Override(new Color(0.78f, 0.86f, 1f));
            ambient.color = new Color(0.48f, 0.66f, 1f);
        }

        internal void ConfigureGarden()
        {
            garden = true;
            var fog = profile.GetSetting<RampFog>();
            fog.fogIntensity.Override(0f);
            fog.fogHeightIntensity.Override(0f);
            baseExposure = 0.12f;
            grade.postExposure.Override(baseExposure);
            grade.contrast.Override(-4f);
            grade.colorFilter.Override(new Color(1f, 0.98f, 0.87f));
            ambient.color = new Color(1f, 0.82f, 0.43f);
        }

        internal void ConfigureCasino()
        {
            casino = true;
            var fog = profile.GetSetting<RampFog>();
            fog.fogIntensity.Override(0f);
            fog.fogHeightIntensity.Override(0f);
            baseExposure = 0.10f;
            grade.postExposure.Override(baseExposure);
            grade.contrast.Override(4f);
            grade.colorFilter.Override(new Color(1f, 0.92f, 0.85f));
            ambient.color = new Color(1f, 0.38f, 0.055f);
        }

        internal void ConfigureVoid()
        {
            var fog = profile.GetSetting<RampFog>();
            fog.fogIntensity.Override(0f);
            fog.fogHeightIntensity.Override(0f);
            violet = true;
            baseExposure = -0.12f;
            grade.postExposure.Override(baseExposure);
            grade.saturation.Override(-12f);
            grade.contrast.Override(8f);
            grade.colorFilter.Override(new Color(0.94f, 0.94f, 1f));
            ambient.color = new Color(0.35f, 0.12f, 0.80f);
        }

        /// <summary>
        /// Unlike the other presets, ice leaves the ramp fog at its defaults.
        /// </summary>
        internal void ConfigureIce()
        {
            ice = true;
            baseExposure = 0.16f;
            grade.postExposure.Override(baseExposure);
            grade.saturation.Override(-48f);
            grade.contrast.Override(-6f);
            grade.colorFilter.Override(new Color(0.90f, 0.96f, 1f));
            ambient.color = new Color(0.65f, 0.85f, 1f);
        }

        internal void BeforeCamera(Camera camera, float weight, bool gathering, float reveal, float pulse)
        {
            var layer = camera.GetComponent<PostProcessLayer>();
            CameraSupported = layer && layer.enabled && layer.volumeLayer.value != 0;
            // Runs only when the current layer is missing from the mask; for a mask of 0b1000 the
            // loop selects layer 3.
            if (CameraSupported && (layer.volumeLayer.value & (1 << gameObject.layer)) == 0)
            {
                // Move onto the first layer included in the camera's
                // post-process volume mask.
                for (int index = 0; index < 32; index++)
                {
                    if ((layer.volumeLayer.value & (1 << index)) != 0)
                    {
                        gameObject.layer = index;
                        break;
                    }
                }
            }
            // The 0.025 floor keeps the division below from blowing up on a zero or tiny owner
            // scale.
            float ownerScale = Mathf.Max(0.025f, owner.transform.localScale.x);
            float projectedRadius = Mathf.Min(1f, 8f / GetComponent<SphereCollider>().radius);
            // The world scale never drops below min(1, 8 / radius): with radius 40 that floor is
            // 0.2, so an owner scale of 0.1 gives local scale 2 and an owner scale of 0.5 gives
            // local scale 1.
            transform.localScale = Vector3.one * Mathf.Max(ownerScale, projectedRadius) / ownerScale;
            volume.weight = weight;
            // Default curve: with base -0.55 it is -0.90 at reveal 0 and pulse 0, and -0.43 at
            // reveal 1 and pulse 1.
            grade.postExposure.value = baseExposure - 0.35f * (1f - reveal) + pulse * 0.12f;
            grade.saturation.value = Mathf.Lerp(-32f, -24f, reveal);
            ambient.intensity = (0.08f + 0.20f * reveal + pulse * 0.22f) * weight * Plugin.Clamp(Plugin.VisualIntensity.Value, 0f, 1.5f);
            // Theme blocks overwrite the defaults computed above and ignore VisualIntensity.
            if (ice)
            {
                grade.postExposure.value = baseExposure + pulse * 0.12f;
                grade.saturation.value = -48f;
                ambient.intensity = 0.14f * weight;
            }
            if (midnight)
            {
                grade.postExposure.value = baseExposure - (1f - reveal) * 0.20f;
                grade.saturation.value = -12f;
                ambient.intensity = 0.30f * weight;
            }
            if (tactical)
            {
                grade.postExposure.value = baseExposure - (1f - reveal) * 0.15f + pulse * 0.08f;
                grade.saturation.value = Mathf.Lerp(-60f, -38f, reveal);
                ambient.intensity = 0.16f * weight;
            }
            if (garden)
            {
                grade.postExposure.value = baseExposure + pulse * 0.10f;
                grade.saturation.value = 4f;
                ambient.intensity = 0.25f * weight;
            }
            // Warm casino light is local and native-post-process-layer gated.
            if (casino)
            {
                grade.postExposure.value = baseExposure - (1f - reveal) * 0.18f;
                grade.saturation.value = -8f;
                ambient.intensity = 0.24f * weight;
            }
            if (violet)
            {
                grade.postExposure.value = baseExposure - (1f - reveal) * 0.50f;
                grade.saturation.value = Mathf.Lerp(-65f, -12f, reveal);
                ambient.intensity = 0.08f * weight;
            }
            // Reports whether post-processing applied and on which layer, once per instance.
            if (!reported)
            {
                reported = true;
                Plugin.Log.LogInfo("Domain atmosphere: local post-processing=" + CameraSupported + " layer=" + gameObject.layer + "; no global lighting/fog writes.");
            }
        }

        void OnDestroy()
        {
            // Settings added by AddSettings are separate ScriptableObjects, so they are destroyed
            // individually before the profile; the volume and light go with the GameObject.
            if (profile)
            {
                foreach (var setting in profile.settings)
                    if (setting) Destroy(setting);
                Destroy(profile);
            }
        }
    }
}
