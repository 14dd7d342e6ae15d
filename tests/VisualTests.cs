// J11 the garden visual, J12 the soundscape, J13 the fullscreen projection.
using System.Linq;
using GardenOfSacrifice;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

/// <summary>
/// Tests the garden visual, its camera selection, timelines, soundscape and fullscreen projection,
/// all driven through a `Host` harness and simulated waits. The visual's hierarchy, mesh sizes,
/// ground placement and removal after the collapse are checked against the default timing. Headless
/// mode and non-D3D11 devices must degrade without breaking the garden. Several tests change static
/// state mid-test, such as `Application.isBatchMode`, `SystemInfo.graphicsDeviceType` and the
/// `Plugin` sound settings, before casting.
/// </summary>
public class VisualTests
{
    /// <summary>
    /// Flattens the hierarchy depth-first with each parent before its children, which is the order
    /// the expected name list follows.
    /// </summary>
    static string[] Names(GameObject g) => new[] { g.name }.Concat(g.Children.SelectMany(Names)).ToArray();

    [Fact]
    public void VisualIsBuiltGrowsOnTheGroundAndGoesAfterTheCollapse()
    {
        using var host = new Host();
        host.Cast(); host.Wait(1);
        var root = host.Visual.gameObject;
        Assert.Equal(new[] { "Garden of Sacrifice - living sanctuary", "Garden expanding sphere", "Black crystalline formation", "Black exterior facets", "Translucent interior facets",
            "Crimson fracture network", "Local crimson domain atmosphere", "Subtle domain red illumination", "Ancient fluted trunks, boughs and root buttresses",
            "Sacred canopy leaves and hanging vines", "Layered living corollas", "Meadow grasses and moss flowers", "Golden pollen, petals and botanical healing",
            "Garden of Sacrifice local soundscape", "Botanical voice 0", "Botanical voice 1", "Botanical voice 2", "Botanical voice 3" }, Names(root));
        // These are the grandchildren of the root's first child; each must carry a dense mesh of
        // more than 1000 vertices and triangle indices.
        var meshes = root.Children.First().Children.First().Children.Select(g => g.GetComponent<MeshFilter>().sharedMesh);
        Assert.All(meshes, m => Assert.True(m.vertices.Length > 1000 && m.triangles.Length > 1000));
        // That is 4 s after the cast, past the default 3.5 s expansion.
        host.Wait(3);
        var batches = root.Children.Skip(1).Take(4).Select(g => g.GetComponent<MeshFilter>().sharedMesh).ToArray();
        Assert.All(batches, b => Assert.True(b.vertices.Length > 1000));
        // Batches 0, 2 and 3 must have their lowest vertex between -1 and 0.1 so they sit on the
        // ground; batch 1 is not checked.
        Assert.All(new[] { batches[0], batches[2], batches[3] }, b => Assert.InRange(b.vertices.Min(v => v.y), -1f, .1f));
        host.Wait(35);
        // At 39 s the root still exists; by 41 s, beyond 3.5 + 34 + 2 = 39.5 s of default timing,
        // Unity's destroyed-object check makes it false.
        Assert.True(root);
        host.Wait(2);
        Assert.False(root);
        Assert.Empty(GardenVisual.Instances);
    }

    [Fact]
    public void HeadlessServerBuildsNoVisualOrSoundButTheGardenWorks()
    {
        using var host = new Host();
        // Batch mode is switched on after the host starts but before the cast.
        Application.isBatchMode = true;
        host.Cast(); host.Wait(4);
        Assert.Empty(GardenVisual.Instances);
        Assert.Empty(host.Sounds);
        Assert.NotNull(host.Clone);
    }

    [Fact]
    public void ForCameraPicksTheNearestGardenThatHoldsTheCamera()
    {
        using var host = new Host();
        // Each garden is built directly from a message, with its centre on the line z = -6 and the
        // given radius and age.
        GardenVisual At(float x, float radius, float age) => GardenVisual.Create(new DomainMessage { Center = new Vector3(x, 0, -6), Radius = radius, Expansion = 1, Duration = 30, Collapse = 2, Age = age });
        var wide = At(-20, 40, 5);
        Assert.Same(wide, GardenVisual.ForCamera(host.Camera));
        // The age-0 garden at x 0 and the garden at x 60 must both lose to the near one.
        var near = At(3, 10, 5); At(0, 30, 0); At(60, 10, 5);
        Assert.Same(near, GardenVisual.ForCamera(host.Camera));
        near.BeginCollapse(2);
        // A collapsing garden is skipped, so selection falls back to the wide one.
        Assert.Same(wide, GardenVisual.ForCamera(host.Camera));
    }

    [Fact]
    public void TimelinesEaseAndClamp()
    {
        // Worked cases: `Expansion` clamps to 0 below and 1 above, with 0.5 at the halfway point
        // and 0.5 for a zero duration. `Crystal` gives 0.5 at 1.2 of 3 and 0 at 2.1 of 3, and
        // `Reveal` gives 0.5 at both 2.75 and 3.25 of 3.
        var expected = new[] { 0, .5f, 1, 1, .5f, 0, .5f, .5f, 0, .5f };
        var actual = new[] { CastTimeline.Expansion(-1, 1), CastTimeline.Expansion(.5f, 1), CastTimeline.Expansion(1, 1), CastTimeline.Expansion(2, 1), CastTimeline.Expansion(.005f, 0),
            FormationTimeline.Crystal(1.2f, 3), FormationTimeline.Crystal(2.1f, 3), FormationTimeline.Crystal(.5f, 1), FormationTimeline.Reveal(2.75f, 3), FormationTimeline.Reveal(3.25f, 3) };
        // Values are compared to 4 decimal places.
        for (int i = 0; i < expected.Length; i++) Assert.Equal(expected[i], actual[i], 4);
    }

    [Fact]
    public void SoundscapePlaysTheCastAndObeysItsSettings()
    {
        using var host = new Host();
        Plugin.SoundVolume.Value = .35f;
        host.Cast(); host.Wait(40);
        Assert.Equal(new[] { "Play_treeBot_R_shoot", "Play_env_desert_wind_gust", "Play_treeBot_R_impact", "Play_treeBot_m1_hit_heal" }
            .Concat(Enumerable.Repeat("Play_env_desert_wind_gust", 5)).Concat(new[] { "Play_treeBot_R_shoot", "Play_treeBot_m1_hit_heal", "Play_treeBot_R_impact" }),
            host.Sounds.Where(s => s.StartsWith("[sound] play")).Select(s => s.Split(' ')[2]));
        // A gain of 0.14 is 0.4 of the 0.35 volume set above.
        Assert.EndsWith("gain 0.14", host.Sounds[0]);
        // Nothing may still be playing after 40 s.
        Assert.Empty(AkSoundEngine.Playing);
        host.Sounds.Clear();
        Plugin.SoundEnabled.Value = false;
        host.Cast(); host.Wait(6);
        Assert.Empty(host.Sounds);
    }

    [Fact]
    public void ProjectionIsOnTheSceneCameraInsideTheGardenOnly()
    {
        using var host = new Host();
        host.Cast();
        // No buffer exists at the moment of casting; after 4.5 s exactly one does.
        Assert.Empty(host.Buffers);
        host.Wait(4.5f);
        var buffer = Assert.Single(host.Buffers);
        // The global packs the centre into xyz and the default radius of 62.5 into w.
        Assert.Equal("(0, 0, 0, 62.5)", buffer.Globals["_GdnDomain"].ToString());
        Assert.Contains(host.Log, l => l.EndsWith("camera-local botanical paradise before transparent effects; gameplay-excluded scenery probe."));
        var probe = Object.FindObjectsOfType<Camera>().Single(c => c.name == "Domain world-only normals probe");
        var hidden = Object.FindObjectsOfType<CharacterBody>().Select(b => b.modelLocator.modelTransform.gameObject).Concat(host.Flowers).Select(g => g.GetComponent<MeshRenderer>()).ToList();
        Assert.NotEmpty(host.Flowers);
        Assert.NotEmpty(probe.Rendered);
        // Characters and flowers must be excluded from the probe's rendering without being hidden
        // through `forceRenderingOff`.
        Assert.All(hidden, r => Assert.True(!probe.Rendered.Contains(r) && !r.forceRenderingOff));
        host.Camera.transform.parent.GetComponent<CameraRigController>().targetBody = null;
        // Moving the camera to x 100, outside the 62.5 radius, must remove the buffer and destroy
        // the probe.
        host.Camera.transform.parent.position = new Vector3(100, 3, 0);
        host.Wait(.1f);
        Assert.Empty(host.Buffers);
        Assert.False(probe);
    }

    [Fact]
    public void OtherDevicesWarnAndKeepTheMeshVisual()
    {
        using var host = new Host();
        SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
        host.Cast(); host.Wait(2);
        Assert.Contains("[Warning:Garden of Sacrifice] Domain projection requires D3D11; using botanical mesh fallback.", host.Log);
        Assert.Empty(host.Buffers);
        // On Vulkan no projection buffer is made, but the mesh visual still exists.
        Assert.NotNull(host.Visual);
    }
}
