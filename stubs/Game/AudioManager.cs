// Stand-in for the game's AudioManager and Sound (the game can't be had here): only what the plug-in calls.
using System.Collections.Generic;
using UnityEngine;

/// <summary>Plays the game's named sounds. Get() is null until one exists in the scene.</summary>
public partial class AudioManager : MonoBehaviour
{
    public static AudioManager instance;
    public Sound[] sounds = new Sound[0];
    public float sfxVolume = 1f;
    public float currentMasterVolume = 1f;
    /// <summary>Every sound started, by name (newest last).</summary>
    public List<string> played = new List<string>();
    private static readonly System.Random rng = new System.Random(1);

    public static AudioManager Get()
    {
        if (instance == null) instance = Object.FindObjectOfType<AudioManager>();
        return instance;
    }

    public void Awake() { instance = this; }

    /// <summary>Plays the sound of that name (nothing if there is none), pitch varied by up to pitchVariation.</summary>
    public void Play(string soundName, float delay, float pitchVariation)
    {
        foreach (var s in sounds)
        {
            if (s == null || s.name != soundName) continue;
            played.Add(soundName);
            if (s.source != null)
            {
                s.source.clip = s.clip;
                s.source.volume = s.volume * sfxVolume * currentMasterVolume;
                s.source.pitch = s.pitch * (1f + (float)(rng.NextDouble() * 2 - 1) * pitchVariation);
                s.source.Play();
            }
            return;
        }
    }
}

[System.Serializable]
public partial class Sound
{
    public string name;
    public AudioClip clip;
    public float volume = 1f;
    public float pitch = 1f;
    public AudioSource source;
}
