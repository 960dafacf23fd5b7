/*
 * Loads the click and hover clips from Resources once in Awake and plays them through one shared
 * AudioSource from the static Play. Because the source is created in Awake, Play works only after
 * an instance has woken.
 */
using System.Collections.Generic;
using UnityEngine;

public class Sounds : MonoBehaviour
{
    public enum Sound
    {
        CLICK,
        HOVER,
    }

    static AudioSource audioSource;
    static Dictionary<Sound, SoundSource> sounds = new Dictionary<Sound, SoundSource>
    {
        { Sound.CLICK, new SoundSource("Sounds/click", 0.1f) },
        { Sound.HOVER, new SoundSource("Sounds/hover", 0.1f) }
    };

    static Dictionary<Sound, AudioClip> clips = new Dictionary<Sound, AudioClip>();

    void Awake()
    {
        audioSource = gameObject.AddComponent<AudioSource>();
        foreach (KeyValuePair<Sound, SoundSource> keyValuePair in sounds)
        {
            clips[keyValuePair.Key] = Resources.Load<AudioClip>(keyValuePair.Value.resource);
        }
    }

    /// <summary>
    /// A volume of -1, the default, uses the volume set for that sound in sounds; for example,
    /// Play(HOVER) plays at 0.1.
    /// </summary>
    public static void Play(Sound sound, float volume = -1)
    {
        audioSource.PlayOneShot(clips[sound], volume == -1 ? sounds[sound].volume : volume);
    }
}

public class SoundSource
{
    public string resource;
    public float volume;

    public SoundSource(string resourceIn, float volumeIn)
    {
        resource = resourceIn;
        volume = volumeIn;
    }
}
