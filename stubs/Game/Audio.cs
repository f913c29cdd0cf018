// Stand-in for the game's audio: one-shot sounds by id (Resources "Sounds/<id>") or clip, and the music manager's
// song, numbered drones and the layer's background drone.
using UnityEngine;

public static class Sound
{
    public static AudioSource Play(string id, Vector2 pos, bool global = false, bool randomPitch = true, Transform parent = null,
        float volume = 1f, float pitch = 1f, bool loop = false, bool ignorePause = false)
    {
        if (string.IsNullOrEmpty(id)) return null;
        AudioClip clip = Resources.Load<AudioClip>("Sounds/" + id);
        if (clip == null) clip = Resources.Load<AudioClip>(id);
        return Play(clip, pos, global, randomPitch, parent, volume, pitch, loop, ignorePause);
    }

    public static AudioSource Play(AudioClip clip, Vector2 pos, bool global = false, bool randomPitch = true, Transform parent = null,
        float volume = 1f, float pitch = 1f, bool loop = false, bool ignorePause = false)
    {
        if (clip == null) return null;
        var go = new GameObject("Sound " + clip.name);
        go.transform.position = pos;
        if (parent != null) go.transform.SetParent(parent, true);
        var source = go.AddComponent<AudioSource>();
        source.clip = clip;
        source.volume = volume;
        source.pitch = randomPitch ? pitch * Random.Range(0.9f, 1.1f) : pitch;
        source.spatialBlend = global ? 0f : 1f;
        source.loop = loop;
        if (WorldGeneration.world != null) source.outputAudioMixerGroup = WorldGeneration.world.soundMixerGroup;
        source.Play();
        if (!loop) Object.Destroy(go, clip.length / Mathf.Max(0.01f, source.pitch) + 0.1f);
        return source;
    }
}

public class MusicManager : MonoBehaviour
{
    public static MusicManager main;
    private AudioSource song, background;
    private readonly AudioSource[] drones = new AudioSource[20];

    void Awake()
    {
        main = this;
        song = gameObject.AddComponent<AudioSource>();
        background = gameObject.AddComponent<AudioSource>();
        background.loop = true;
    }

    public void StopSong() => song.Stop();

    public void StopDrone(int index)
    {
        if (index >= 0 && index < drones.Length && drones[index] != null) drones[index].Stop();
    }

    public void SetBackgroundDrone(AudioClip clip)
    {
        background.clip = clip;
        if (clip != null) background.Play();
        else background.Stop();
    }
}
