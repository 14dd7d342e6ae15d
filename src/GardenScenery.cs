/*
 * Renders the garden probe camera with a replacement shader while hiding gameplay renderers, so
 * the normals texture holds only world scenery. Each call gathers the renderers of bodies and
 * their models, debris, tracked projectiles, interactables, pickup droplets and scene exits. It
 * adds shop terminals and Highlight components from a scan refreshed at most every 0.2 s. Those
 * renderers are forced off for that one render and restored afterwards.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace GardenOfSacrifice
{
    internal static class GardenScenery
    {
        private static readonly HashSet<Renderer> protectedRenderers = new HashSet<Renderer>();
        /// <summary>
        /// Holds only the renderers this class switched off, so renderers already forced off
        /// elsewhere stay off after the restore.
        /// </summary>
        private static readonly List<Renderer> suppressed = new List<Renderer>();
        private static readonly List<Renderer> rendererBuffer = new List<Renderer>();
        private static readonly List<Component> interactables = new List<Component>();
        private static float nextScan;
        private static void Protect(Component component)
        {
            if (!component) return;
            rendererBuffer.Clear(); component.GetComponentsInChildren(true, rendererBuffer);
            foreach (var renderer in rendererBuffer) if (renderer) protectedRenderers.Add(renderer);
        }
        internal static void Render(Camera probe, Shader shader)
        {
            protectedRenderers.Clear();
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                Protect(body);
                if (body && body.modelLocator && body.modelLocator.modelTransform) Protect(body.modelLocator.modelTransform);
            }
            foreach (DebrisController debris in InstanceTracker.GetInstancesList<DebrisController>()) Protect(debris);
            foreach (RoR2.Projectile.ProjectileController projectile in GardenProjectileRegistry.Projectiles) Protect(projectile);
            foreach (IInteractable interactable in InterfaceInstanceTracker<IInteractable>.GetInstancesList()) Protect(interactable as Component);
            foreach (PickupDropletController pickup in InstanceTracker.GetInstancesList<PickupDropletController>()) Protect(pickup);
            foreach (SceneExitController exit in InstanceTracker.GetInstancesList<SceneExitController>()) Protect(exit);
            // FindObjectsOfType searches the whole scene, so it runs on an unscaled 0.2 s timer
            // and the cached list is reused between scans.
            if (Time.unscaledTime >= nextScan)
            {
                nextScan = Time.unscaledTime + .2f;
                interactables.Clear();
                interactables.AddRange(UnityEngine.Object.FindObjectsOfType<ShopTerminalBehavior>());
                interactables.AddRange(UnityEngine.Object.FindObjectsOfType<Highlight>());
            }
            foreach (Component interactable in interactables)
            {
                Protect(interactable);
                if (interactable is Highlight highlight && highlight && highlight.targetRenderer) protectedRenderers.Add(highlight.targetRenderer);
            }
            try
            {
                foreach (Renderer renderer in protectedRenderers)
                    if (renderer && !renderer.forceRenderingOff) { suppressed.Add(renderer); renderer.forceRenderingOff = true; }
                // The finally block restores visibility even if the render throws, and it clears
                // both sets for the next call.
                probe.RenderWithShader(shader, "RenderType");
            }
            finally { foreach (Renderer renderer in suppressed) if (renderer) renderer.forceRenderingOff = false; suppressed.Clear(); protectedRenderers.Clear(); }
        }
        /// <summary>
        /// Resetting nextScan to 0 forces a full scan on the next Render.
        /// </summary>
        internal static void Clear() { interactables.Clear(); protectedRenderers.Clear(); rendererBuffer.Clear(); nextScan = 0; }
    }
}
