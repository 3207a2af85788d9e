// Stand-in for Unity's audio: clips hold sample data, sources record what they play instead of making sound.
using System;
using System.Collections.Generic;

namespace UnityEngine {
public sealed class AudioClip : Object {
  float[] data;
  public int samples { get; private set; }
  public int channels { get; private set; }
  public int frequency { get; private set; }
  public float length => frequency == 0 ? 0 : (float)samples / frequency;
  public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
    new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
  public bool SetData(float[] values, int offsetSamples) {
    if (values == null || offsetSamples < 0) return false;
    Array.Copy(values, 0, data, offsetSamples * channels, Math.Min(values.Length, data.Length - offsetSamples * channels));
    return true;
  }
}

public enum AudioRolloffMode { Logarithmic, Linear, Custom }

public sealed class AudioSource : Behaviour {
  /// <summary>One sound started by Play or PlayOneShot; ToString gives the clip name.</summary>
  public readonly record struct Sound(string clip, Vector3 position, float spatialBlend, float volume) { public override string ToString() => clip; }
  /// <summary>What has played so far, for a host to show and clear.</summary>
  public static readonly List<Sound> Played = new();
  float started = float.NaN;
  public AudioClip clip { get; set; }
  public float volume { get; set; } = 1;
  public float pitch { get; set; } = 1;
  public float minDistance { get; set; } = 1;
  public float maxDistance { get; set; } = 500;
  public AudioRolloffMode rolloffMode { get; set; }
  public bool playOnAwake { get; set; } = true;
  public bool loop { get; set; }
  public float spatialBlend { get; set; }
  public object outputAudioMixerGroup { get; set; }
  /// <summary>True from Play until the clip has run its length at this pitch (forever when looping), or until Stop.</summary>
  public bool isPlaying => !float.IsNaN(started) && clip != null && isActiveAndEnabled && (loop || Time.time - started < clip.length / Math.Max(pitch, 1e-3f));
  public void Play() { if (clip == null || !isActiveAndEnabled) return; started = Time.time; Log(clip, volume); }
  public void PlayOneShot(AudioClip clip, float volumeScale = 1) { if (clip != null && isActiveAndEnabled) Log(clip, volume * volumeScale); }
  void Log(AudioClip c, float v) => Played.Add(new(c.name, transform.position, spatialBlend, v));
  public void Stop() => started = float.NaN;
  internal override void Enabled() { if (playOnAwake) Play(); }
}
}
