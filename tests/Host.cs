// One test's world: the plug-in loaded as the loader loads it, and a hosted run as the game hosts
// it: REX for the local player, an ally survivor on a second connection, two enemies ten metres
// off, and the Scene Camera following REX.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using GardenOfSacrifice;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class Host : IDisposable
{
    public readonly List<string> Log = new List<string>(), Sounds = new List<string>();
    public readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "garden-" + Guid.NewGuid().ToString("N"));
    public GameObject Loader; public Run Run; public CharacterBody Rex, Ally, Enemy; public Camera Camera;

    public Host(string config = null, bool start = true)
    {
        // Each test's game clock starts a minute in, so no test's timing hangs on the ones run before it.
        Directory.CreateDirectory(ConfigFolder); Time.time = 60;
        if (config != null) File.WriteAllText(Path.Combine(ConfigFolder, "obdeza.gardenofsacrifice.cfg"), config);
        Paths.ConfigPath = ConfigFolder; ManualLogSource.Output = Log.Add; AkSoundEngine.Output = Sounds.Add;
        if (start) Start();
    }
    public void Start()
    {
        Loader = new GameObject("BepInEx_Manager"); Loader.AddComponent<Plugin>();
        Run = Run.StartHosted();
        Rex = Run.SpawnSurvivor("TreebotBody", Run.localClient, Vector3.zero);
        Ally = Run.SpawnSurvivor("CommandoBody", NetworkServer.Connect(), new Vector3(4, 0, 0));
        Enemy = Run.SpawnMonster("GolemBody", new Vector3(0, 0, 10));
        Run.SpawnMonster("GolemBody", new Vector3(4, 0, 10));
        Camera = Run.CreateSceneCamera(Rex);
        Wait(.1f);
    }
    public void Wait(float seconds) => Engine.Run(seconds);
    public string Hud => string.Join("|", GUI.Drawn);
    public RexDomain Domain => Rex.GetComponent<RexDomain>();
    public void Hit(float damage, CharacterBody target = null)
    {
        target = target ?? Enemy;
        target.healthComponent.TakeDamage(new DamageInfo { damage = damage, attacker = Rex.gameObject });
        Wait(.6f);
    }
    public void Press(KeyCode key) { Input.Press(key); Wait(.1f); }
    /// <summary>Fills the meter with four hits and presses the activation key.</summary>
    public void Cast() { for (int i = 0; i < 4; i++) Hit(300); Press(KeyCode.T); }
    public void Use(EntityStates.EntityState skill) { Rex.GetComponent<EntityStateMachine>().SetNextState(skill); Wait(.1f); }
    public CharacterBody Clone => CharacterBody.readOnlyInstancesList.FirstOrDefault(b => b.master && b.master.GetComponent<GardenClone>());
    public GameObject[] Flowers => UnityEngine.Object.FindObjectsOfType<GardenGrowthFlower>().Select(f => f.gameObject).ToArray();
    public GardenVisual Visual => GardenVisual.Instances.FirstOrDefault(v => v);
    public CommandBuffer[] Buffers => Camera.GetCommandBuffers(CameraEvent.BeforeForwardAlpha);
    public void Dispose()
    {
        if (Loader) UnityEngine.Object.DestroyImmediate(Loader);
        Run.End();
        Application.isBatchMode = false; SystemInfo.graphicsDeviceType = GraphicsDeviceType.Direct3D11;
        ManualLogSource.Output = Console.WriteLine; AkSoundEngine.Output = Console.WriteLine;
        Directory.Delete(ConfigFolder, true);
        var errors = Engine.Errors.ToList(); Engine.Errors.Clear();
        Assert.Empty(errors);
    }
}
