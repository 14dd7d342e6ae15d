// Stand-in for the game's sound engine (Wwise: AkSoundEngine, AkGameObj, AkAudioListener): not a
// mixer. It keeps the events playing on each emitter and the gain set per listener, and prints
// what starts and stops.
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class AkGameObj : MonoBehaviour { }

public sealed class AkAudioListener : MonoBehaviour
{
    public sealed class Listeners { public readonly List<AkAudioListener> ListenerList = new List<AkAudioListener>(); }
    public static readonly Listeners DefaultListeners = new Listeners();
    void OnEnable() => DefaultListeners.ListenerList.Add(this);
    void OnDisable() => DefaultListeners.ListenerList.Remove(this);
}

public static class AkSoundEngine
{
    /// <summary>The events the game's sound bank holds.</summary>
    static readonly HashSet<string> bank = new HashSet<string> { "Play_treeBot_R_shoot", "Play_treeBot_R_impact", "Play_treeBot_m1_hit_heal", "Play_env_desert_wind_gust" };
    static readonly Dictionary<GameObject, float> gains = new Dictionary<GameObject, float>();
    public static readonly Dictionary<uint, (string Event, GameObject Emitter)> Playing = new Dictionary<uint, (string, GameObject)>();
    public static Action<string> Output = Console.WriteLine;
    static bool initialized; static uint nextId;
    public static void Init() => initialized = true;
    public static void Term() { initialized = false; Playing.Clear(); gains.Clear(); }
    public static bool IsInitialized() => initialized;
    static float GainOf(GameObject emitter) => gains.TryGetValue(emitter, out var g) ? g : 1f;
    public static uint PostEvent(string eventName, GameObject emitter)
    {
        if (!initialized || !bank.Contains(eventName)) return 0;
        Playing[++nextId] = (eventName, emitter);
        Output(FormattableString.Invariant($"[sound] play {eventName} #{nextId} on {emitter.name} at {emitter.transform.position} gain {GainOf(emitter):0.###}"));
        return nextId;
    }
    public static void StopPlayingID(uint id, int fadeMs)
    {
        if (Playing.Remove(id, out var sound)) Output($"[sound] stop {sound.Event} #{id} fade {fadeMs} ms");
    }
    /// <summary>
    /// The listener is ignored, so one gain per emitter applies to all listeners, unlike Wwise,
    /// which sets the volume for that emitter and listener pair.
    /// </summary>
    public static void SetGameObjectOutputBusVolume(GameObject emitter, GameObject listener, float volume) => gains[emitter] = volume;
}
