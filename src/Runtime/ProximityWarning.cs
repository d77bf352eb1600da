/*
 * Plays a looping warning sound whose pitch and volume rise as a distance shrinks within a radius,
 * and silences it otherwise. Update is the entry point: it checks the mode rule, floors the
 * radius, builds the audio object on first use through Ensure, then maps closeness to pitch and
 * volume. Ensure prefers a clip from an item whose name contains "horn", read by reflection from
 * public SFX_Instance fields, and falls back to a generated two-beep clip. Stop acts only after
 * setup has run.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using Photon.Realtime;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using PeakMode.Core;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;

namespace PeakMode.Runtime
{
    internal sealed class ProximityWarning
    {
        private AudioSource _source;
        private AudioClip _clip;
        /// <summary>
        /// Set before any setup work, so Ensure's body runs at most once; if no clip results, it is
        /// never retried and Update returns early on every call.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// Time.time of the last distance log, used to log at most once every five seconds.
        /// </summary>
        private float _lastLogAt;

        private void Ensure()
        {
            if (_ready)
            {
                return;
            }

            _ready = true;
            GameObject go = new GameObject("PeakModeProximityAudio");
            // Kept across scene loads because Ensure never rebuilds the source once _ready is set.
            UnityEngine.Object.DontDestroyOnLoad(go);
            _source = go.AddComponent<AudioSource>();
            _source.playOnAwake = false;
            _source.loop = true;
            // Fully 2D and starting silent, so the loop can run from the start and Update only has
            // to raise the volume.
            _source.spatialBlend = 0f;
            _source.volume = 0f;
            _clip = FindHornClip();
            if (_clip == null)
            {
                _clip = BuildBeepClip();
                PeakModePlugin.Log?.LogWarning("[audio] 没找到号角音效，使用程序生成的提示音");
            }
            _source.clip = _clip;
            if (_clip != null)
            {
                _source.Play();
            }
        }

        private static AudioClip FindHornClip()
        {
            List<Item> items = Item.ALL_ITEMS;
            if (items == null)
            {
                return null;
            }

            for (int i = 0; i < items.Count; i++)
            {
                Item item = items[i];
                // Case-insensitive substring match; the first item in list order that yields a
                // usable clip wins.
                if (item == null || item.name == null || !item.name.ToLowerInvariant().Contains("horn"))
                {
                    continue;
                }

                AudioClip clip = ExtractClip(item);
                if (clip != null)
                {
                    PeakModePlugin.Log?.LogInfo("[audio] 使用游戏音效：" + item.name + " / " + clip.name);
                    return clip;
                }
            }

            return null;
        }

        private static AudioClip ExtractClip(Item item)
        {
            // The true argument includes inactive children in the search.
            MonoBehaviour[] scripts = item.GetComponentsInChildren<MonoBehaviour>(true);
            for (int s = 0; s < scripts.Length; s++)
            {
                MonoBehaviour mb = scripts[s];
                if (mb == null)
                {
                    continue;
                }

                // Only public instance fields are read, and the type must equal SFX_Instance or
                // SFX_Instance[] exactly; only the first clip of each instance is checked.
                FieldInfo[] fields = mb.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);
                for (int f = 0; f < fields.Length; f++)
                {
                    FieldInfo field = fields[f];
                    if (typeof(SFX_Instance) == field.FieldType)
                    {
                        SFX_Instance sfx = field.GetValue(mb) as SFX_Instance;
                        if (sfx != null && sfx.clips != null && sfx.clips.Length > 0 && sfx.clips[0] != null)
                        {
                            return sfx.clips[0];
                        }
                    }
                    else if (typeof(SFX_Instance[]) == field.FieldType)
                    {
                        SFX_Instance[] sfxs = field.GetValue(mb) as SFX_Instance[];
                        if (sfxs != null)
                        {
                            for (int n = 0; n < sfxs.Length; n++)
                            {
                                SFX_Instance sfx = sfxs[n];
                                if (sfx != null && sfx.clips != null && sfx.clips.Length > 0 && sfx.clips[0] != null)
                                {
                                    return sfx.clips[0];
                                }
                            }
                        }
                    }
                }
            }

            return null;
        }

        private static AudioClip BuildBeepClip()
        {
            int sampleRate = 44100;
            // One second of mono audio at 44100 Hz is 44100 samples; 880 Hz tones play for 0 to
            // 0.12 s and 0.50 to 0.62 s, so looping gives two beeps per second.
            int frameCount = Mathf.RoundToInt(sampleRate * 1f);
            float[] data = new float[frameCount];
            for (int i = 0; i < frameCount; i++)
            {
                float t = i / (float)sampleRate;
                bool onFirst = t < 0.12f;
                bool onSecond = t > 0.50f && t < 0.62f;
                if (!onFirst && !onSecond)
                {
                    continue;
                }

                // Ramps in over the first 10 ms, e.g. t = 0.005 gives 0.5; the second beep starts
                // past 0.5 s, so its fade is already 1.
                float fade = Mathf.Min(t / 0.01f, 1f);
                data[i] = Mathf.Sin(2f * Mathf.PI * 880f * t) * 0.5f * fade;
            }

            AudioClip clip = AudioClip.Create("PeakModeProximityBeep", frameCount, 1, sampleRate, false);
            // Looked up by reflection; if it is missing, the clip is still returned but no samples
            // are written to it.
            MethodInfo setData = typeof(AudioClip).GetMethod("SetData", new Type[] { typeof(float[]), typeof(int) });
            if (setData != null)
            {
                setData.Invoke(clip, new object[] { data, 0 });
            }
            else
            {
                PeakModePlugin.Log?.LogWarning("[audio] AudioClip.SetData(float[],int) 不存在，提示音可能无声");
            }
            return clip;
        }

        internal void Update(float distance, float radius)
        {
            if (!ModeRules.ProximityWarningEnabled)
            {
                Stop();
                return;
            }

            // A floor of 1 keeps the division below from using zero or a tiny radius.
            radius = Mathf.Max(1f, radius);
            if (distance > radius)
            {
                Stop();
                return;
            }

            Ensure();
            if (_source == null || _clip == null)
            {
                return;
            }

            // Example: distance 5 with radius 20 gives 0.75, so pitch lies 75% of the way from far
            // to near and volume 75% of the way from 0.05 to the configured level.
            float proximity = Mathf.Clamp01(1f - distance / radius);
            float pitch = Mathf.Lerp(ModeRules.ProximityPitchFar, ModeRules.ProximityPitchNear, proximity);
            float volume = Mathf.Lerp(0.05f, ModeRules.ProximityWarningVolume, proximity);
            _source.pitch = pitch;
            _source.volume = volume;
            // Restarts playback after an earlier Stop halted it.
            if (!_source.isPlaying)
            {
                _source.Play();
            }

            if (Time.time - _lastLogAt > 5f)
            {
                _lastLogAt = Time.time;
                PeakModePlugin.Log?.LogInfo(string.Format("[audio] 猎人接近：{0:0.0} 米（pitch {1:0.00}）", distance, pitch));
            }
        }

        internal void Stop()
        {
            // Before Ensure has run there is nothing to stop, so no audio object is created just
            // to be muted.
            if (!_ready || _source == null)
            {
                return;
            }

            _source.volume = 0f;
            if (_source.isPlaying)
            {
                _source.Stop();
            }
        }
    }
}
