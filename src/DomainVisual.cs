/*
 * Lazily builds one shared glow material from the first supported shader in a preference list and
 * tunes it for additive, double-sided, no-depth-write rendering. CreateGlowMaterial hands out
 * independent copies of that template, or null if no shader matched. Clear destroys the template,
 * so the next request scans and builds again.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace GardenOfSacrifice
{
    internal static class DomainVisual
    {
        static Material glowTemplate;
        static bool EnsureMaterial()
        {
            if (glowTemplate) return true;
            // FindObjectsOfTypeAll also returns loaded shaders that no scene object uses.
            var shaders = Resources.FindObjectsOfTypeAll<Shader>();
            string[] wanted = {
                "Particles/Standard Unlit",
                "Legacy Shaders/Particles/Additive",
                "Particles/Additive",
                "Sprites/Default"
            };
            Shader shader = null;
            // Outer loop runs over the preference list so an earlier name wins whatever order the
            // shaders are found in.
            foreach (var name in wanted)
            {
                foreach (var candidate in shaders)
                {
                    if (candidate && candidate.name == name && candidate.isSupported) { shader = candidate; break; }
                }
                if (shader) break;
            }
            // Leaves glowTemplate null, so each later call scans all shaders again.
            if (!shader) return false;
            glowTemplate = new Material(shader)
            {
                name = "Garden of Sacrifice Glow",
                renderQueue = 3100
            };
            if (glowTemplate.HasProperty("_MainTex")) glowTemplate.SetTexture("_MainTex", Texture2D.whiteTexture);
            if (glowTemplate.HasProperty("_Color")) glowTemplate.SetColor("_Color", Color.white);
            if (glowTemplate.HasProperty("_TintColor")) glowTemplate.SetColor("_TintColor", Color.white);
            if (glowTemplate.HasProperty("_Mode")) glowTemplate.SetFloat("_Mode", 4f);
            if (glowTemplate.HasProperty("_ColorMode")) glowTemplate.SetFloat("_ColorMode", 0f);
            // SrcAlpha with One gives additive blending; depth writes and culling are off so glows
            // overlap and show from both sides.
            glowTemplate.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            glowTemplate.SetInt("_DstBlend", (int)BlendMode.One);
            glowTemplate.SetInt("_ZWrite", 0);
            glowTemplate.SetInt("_Cull", (int)CullMode.Off);
            glowTemplate.DisableKeyword("_ALPHATEST_ON");
            glowTemplate.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            glowTemplate.DisableKeyword("_ALPHAMODULATE_ON");
            glowTemplate.DisableKeyword("SOFTPARTICLES_ON");
            glowTemplate.DisableKeyword("FADING_ON");
            glowTemplate.EnableKeyword("_ALPHABLEND_ON");
            Plugin.Log.LogInfo("Domain visual shader resolved: " + shader.name + " supported=" + shader.isSupported);
            return true;
        }
        internal static Material CreateGlowMaterial()
        {
            // Returns a fresh copy that the caller owns; edits to it never reach the template.
            return EnsureMaterial() ? new Material(glowTemplate) : null;
        }

        internal static void Clear()
        {
            if (glowTemplate) UnityEngine.Object.Destroy(glowTemplate);
            glowTemplate = null;
        }
    }
}
