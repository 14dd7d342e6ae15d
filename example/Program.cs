// The start: does the loader's part (the plug-in on an object that lives for the whole program)
// and the game's part (a hosted run on a flat stage), then reads one command a line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using EntityStates;
using EntityStates.Treebot.Weapon;
using GardenOfSacrifice;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

// The first argument, when given, replaces the config path before the plug-in is added, so the
// path is already set when the component wakes.
if (args.Length > 0) Paths.ConfigPath = args[0];
var loader = new GameObject("BepInEx_Manager");
// The manager object is active, so adding the plug-in wakes it at once, before the run exists; its
// Start waits for the first frame.
loader.AddComponent<Plugin>();
var run = Run.StartHosted();
// Only REX's body is kept, since the commands act on it; the Commando joins as a second player
// through a second connection.
var rex = run.SpawnSurvivor("TreebotBody", run.localClient, Vector3.zero);
run.SpawnSurvivor("CommandoBody", NetworkServer.Connect(), new Vector3(4, 0, 0));
// Two golems stand 10 units ahead, so hit and hurt have a nearest monster to use.
run.SpawnMonster("GolemBody", new Vector3(0, 0, 10));
run.SpawnMonster("GolemBody", new Vector3(4, 0, 10));
run.CreateSceneCamera(rex);
// The last HUD text printed; Step compares each frame's drawing with it, so only changes are
// printed.
string hud = "";
// At the fixed 0.02 s step, 0.1 s is 5 frames, enough for every component's Start to run before
// the first command.
Step(.1f);
const string help = "commands: hit N | hurt N | press KEY | skill seed-barrage|tangling-growth|bramble-volley | wait S | status | scene | die | quit";
Console.WriteLine(help);
string line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    // The second word is read as a number in invariant culture, else 0: "hit 50" gives 50, while
    // "hit" or "hit x" gives 0.
    float n = words.Length > 1 && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
    Console.WriteLine("> " + line.Trim());
    switch (words[0])
    {
        case "hit":
            var enemy = Nearest(rex.footPosition, TeamIndex.Monster);
            // Hits the live monster nearest REX's feet, credited to REX; with no live monster,
            // nothing is hit.
            if (enemy) enemy.healthComponent.TakeDamage(new DamageInfo { damage = n, attacker = rex.gameObject, position = enemy.corePosition });
            // 0.6 s is 30 frames.
            Step(.6f); break;
        case "hurt":
            // Iterates a copy, since a body killed by its hit may leave the live list mid-loop.
            foreach (var body in CharacterBody.readOnlyInstancesList.Where(b => b.isPlayerControlled).ToList())
            {
                var attacker = Nearest(body.footPosition, TeamIndex.Monster);
                body.healthComponent.TakeDamage(new DamageInfo { damage = n, attacker = attacker ? attacker.gameObject : null, position = body.corePosition });
            }
            Step(.1f); break;
        case "press":
            // Key names are parsed ignoring case, so "press q" is Q; the key is down in the first
            // of the five frames only.
            if (words.Length > 1 && Enum.TryParse(words[1], true, out KeyCode key)) Input.Press(key);
            Step(.1f); break;
        case "skill":
            EntityState skill = words.ElementAtOrDefault(1) switch { "seed-barrage" => new AimMortar2(), "tangling-growth" => new AimFlower(), "bramble-volley" => new FirePlantSonicBoom(), _ => null };
            // The state machine only queues the state; it is entered at its next fixed update,
            // inside the step below.
            if (skill != null && rex) rex.GetComponent<EntityStateMachine>().SetNextState(skill);
            Step(.1f); break;
        case "wait": Step(n); break;
        case "status": Status(); break;
        case "scene":
            // Only active root objects are printed, each with its whole subtree.
            foreach (var root in Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.transform.parent == null && g.activeInHierarchy)) Print(root, 0);
            break;
        case "die":
            // Damage equal to current health brings REX to zero, which makes its body die.
            if (rex) rex.healthComponent.TakeDamage(new DamageInfo { damage = rex.healthComponent.health });
            Step(.1f); break;
        case "quit":
            UnityEngine.Object.Destroy(loader);
            // Destroy waits for the end of a frame, so one 0.02 s step lets the plug-in's teardown
            // messages run before the line is printed.
            Step(.02f);
            Console.WriteLine("plug-in unloaded");
            return;
        default: Console.WriteLine(help); break;
    }
}

void Step(float seconds) => Engine.Run(seconds, () =>
{
    // Everything drawn by OnGUI this frame, joined on one line; it is printed only when it
    // changes, and an empty frame resets hud so the same text prints again when it comes back.
    var text = string.Join(" | ", GUI.Drawn).Replace('\n', ' ');
    if (text != hud && text.Length > 0) Console.WriteLine("[HUD] " + text);
    hud = text;
});

// The nearest live body of the team by squared distance, or null when there is none.
CharacterBody Nearest(Vector3 point, TeamIndex team) => CharacterBody.readOnlyInstancesList
    .Where(b => b.teamComponent.teamIndex == team && b.healthComponent.alive).OrderBy(b => (b.footPosition - point).sqrMagnitude).FirstOrDefault();

void Status()
{
    if (!rex) Console.WriteLine("REX is dead");
    foreach (var b in CharacterBody.readOnlyInstancesList)
    {
        var rewards = b.GetComponent<DeathRewards>();
        // Tags bodies whose master carries a GardenClone, and adds death rewards and buffs only
        // when present.
        Console.WriteLine(FormattableString.Invariant($"{b.name} team {b.teamComponent.teamIndex} health {b.healthComponent.health:0.##}/{b.healthComponent.fullHealth:0.##} at {b.footPosition} damage {b.damage:0.##}")
            + (b.master && b.master.GetComponent<GardenClone>() ? " [garden clone]" : "") + (rewards ? $" reward {rewards.goldReward} gold {rewards.expReward} exp" : "")
            + (b.Buffs.Any() ? " buffs " + string.Join(",", b.Buffs.Select(x => x.name)) : ""));
    }
    // Only flowers on active objects are counted.
    var flowers = UnityEngine.Object.FindObjectsOfType<GardenGrowthFlower>();
    Console.WriteLine($"garden flowers: {flowers.Length}" + string.Concat(flowers.Select(f => " " + f.transform.position)));
}

void Print(GameObject g, int depth)
{
    // Transforms are skipped; a mesh filter gives triangles as index count over 3, or 0 without a
    // mesh, and a switched-off camera lists what it last drew and each buffer at
    // BeforeForwardAlpha with its _GdnDomain value.
    var parts = g.Components.Where(c => !(c is Transform)).Select(c => c switch
    {
        MeshFilter f => $"MeshFilter ({f.sharedMesh?.vertices.Length ?? 0} vertices, {(f.sharedMesh?.triangles.Length ?? 0) / 3} triangles)",
        Camera cam => "Camera" + (cam.enabled ? "" : $" (off; last drew {cam.Rendered.Count}: {string.Join(", ", cam.Rendered.Select(r => r.name))})")
            + string.Concat(cam.GetCommandBuffers(CameraEvent.BeforeForwardAlpha).Select(b => $" buffer '{b.name}' _GdnDomain {b.Globals.GetValueOrDefault("_GdnDomain")}")),
        Light l => FormattableString.Invariant($"Light (intensity {l.intensity:0.###})"),
        _ => c.GetType().Name,
    });
    Console.WriteLine(new string(' ', depth * 2) + g.name + " [" + string.Join(", ", parts) + "]");
    // Each level indents two more spaces.
    foreach (var child in g.Children) Print(child, depth + 1);
}
