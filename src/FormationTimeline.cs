/*
 * Maps an effect's age onto two progress curves and drives a four-voice Wwise soundscape on the
 * same timeline. GardenAudio uses slot 0 for one-shot cues, slot 1 for the looping wind, slot 2
 * for the genesis impact and slot 3 for periodic gusts. Create can join partway through, marking
 * cues whose time has passed as done. Collapse starts a fade over the duration, with a late impact
 * cue, and Update applies volume every frame.
 */
using System;
using RoR2;
using UnityEngine;

namespace GardenOfSacrifice
{
    internal static class FormationTimeline
    {
        internal static float Crystal(float age, float opening)
        {
            // When opening is over 1.8 the curve starts late and runs for 1.8: opening 3 starts at
            // age 1.2. Otherwise it starts at zero and runs for the whole opening.
            return CastTimeline.Expansion(age - Math.Max(0f, opening - 1.8f), Math.Min(opening, 1.8f));
        }

        internal static float Reveal(float age, float opening)
        {
            // Starts 0.25 before opening and runs for one unit; with opening 3 it starts at age
            // 2.75.
            return CastTimeline.Expansion(age - opening + 0.25f, 1f);
        }
    }

    internal sealed class GardenAudio : MonoBehaviour
    {
        readonly GameObject[] voices = new GameObject[4];
        /// <summary>
        /// Zero marks a slot with nothing playing; Stop resets it to zero.
        /// </summary>
        readonly uint[] ids = new uint[4];
        float start;
        float opening;
        /// <summary>
        /// Negative means not collapsing; otherwise it is the time the collapse began.
        /// </summary>
        float closing = -1f;
        float duration;
        float nextWind;
        bool formed;
        bool genesis;
        bool loop;
        bool impact;
        bool warned;

        internal static GardenAudio Create(Transform parent, float age, float opening, float collapse)
        {
            var root = new GameObject("Garden of Sacrifice local soundscape");
            root.transform.SetParent(parent, false);
            var value = root.AddComponent<GardenAudio>();
            // Back-dated so age continues from the value passed in.
            value.start = Time.time - age;
            value.opening = opening;
            value.duration = collapse;
            // Cues already passed are marked done so a late join does not replay them.
            value.formed = age >= opening;
            value.genesis = age >= opening * 0.55f;
            for (int index = 0; index < 4; index++)
            {
                var child = new GameObject("Botanical voice " + index);
                child.transform.SetParent(root.transform, false);
                child.AddComponent<AkGameObj>();
                value.voices[index] = child;
            }
            // First gust comes 5 seconds after the joining age; Update then repeats it every 7.
            value.nextWind = age + 5f;
            if (age < 0.3f) value.Play(0, "Play_treeBot_R_shoot");
            return value;
        }

        void Play(int slot, string name)
        {
            if (!Plugin.SoundEnabled.Value || !AkSoundEngine.IsInitialized()) return;
            // Stopping with a 100 ms fade first means a slot never stacks two sounds.
            Stop(slot, 100);
            Gain(slot);
            ids[slot] = Util.PlaySound(name, voices[slot]);
            if (ids[slot] == 0u && !warned)
            {
                warned = true;
                Plugin.Log.LogWarning("Garden of Sacrifice native audio unavailable: " + name);
            }
        }

        void Stop(int slot, int fade)
        {
            if (ids[slot] != 0u)
            {
                AkSoundEngine.StopPlayingID(ids[slot], fade);
                ids[slot] = 0u;
            }
        }

        void Gain(int slot)
        {
            // During a collapse the level falls linearly; with duration 4, one second in gives
            // 0.75, and it reaches zero at the end.
            float multiplier = closing < 0f ? 1f : 1f - Mathf.Clamp01((Time.time - closing) / duration);
            foreach (var listener in AkAudioListener.DefaultListeners.ListenerList)
            {
                if (!listener || !listener.isActiveAndEnabled) continue;
                // Wind slots 1 and 3 play at 0.07 and 0.08 of the clamped user volume, and the
                // other slots at 0.4.
                float tune = Plugin.Clamp(Plugin.SoundVolume.Value, 0f, 1f) * (slot == 1 ? 0.07f : slot == 3 ? 0.08f : 0.4f);
                AkSoundEngine.SetGameObjectOutputBusVolume(voices[slot], listener.gameObject, tune * multiplier);
            }
        }

        internal void Collapse(float elapsed)
        {
            // A second call is ignored, so the collapse time is fixed by the first.
            if (closing >= 0f) return;
            closing = Time.time - elapsed;
            // Marks the impact cue done when the collapse is joined past 0.42 of the duration plus
            // 0.25; with duration 5 that cutoff is 2.35.
            impact = elapsed > duration * 0.42f + 0.25f;
            Stop(1, 120);
            Stop(2, 90);
            if (elapsed < 0.2f) Play(0, "Play_treeBot_R_shoot");
        }

        void Update()
        {
            if (!Plugin.SoundEnabled.Value)
            {
                // Clearing loop lets the wind restart when sound is enabled again.
                for (int index = 0; index < 4; index++) Stop(index, 0);
                loop = false;
                return;
            }
            // Paused frames neither advance cues nor change gain.
            if (Time.timeScale <= 0f) return;
            float age = Time.time - start;
            if (closing < 0f)
            {
                if (!loop)
                {
                    loop = true;
                    Play(1, "Play_env_desert_wind_gust");
                }
                if (!genesis && age >= opening * 0.55f)
                {
                    genesis = true;
                    Play(2, "Play_treeBot_R_impact");
                }
                if (!formed && age >= opening)
                {
                    formed = true;
                    Play(0, "Play_treeBot_m1_hit_heal");
                    Stop(2, 300);
                }
                if (age >= nextWind)
                {
                    nextWind = age + 7f;
                    Play(3, "Play_env_desert_wind_gust");
                }
            }
            else if (!impact && Time.time - closing >= duration * 0.42f)
            {
                impact = true;
                Play(0, "Play_treeBot_m1_hit_heal");
                Play(2, "Play_treeBot_R_impact");
            }
            // Applied every frame so the collapse fade and volume setting changes take effect on
            // sounds already playing.
            for (int index = 0; index < 4; index++) Gain(index);
        }

        void OnDisable()
        {
            for (int index = 0; index < 4; index++) Stop(index, 0);
        }
    }
}
