using JetBrains.Annotations;
using Velvinex.Plugin.Data;
using UnityEngine;

namespace Velvinex.Plugin.Visual;

/// <summary>
/// The game's own SFX_Player playing the lock and unlock clips of the carabiner, with a lower pitched variant for the hook.
/// </summary>
[PublicAPI]
public sealed class CarabinerSounds
{
    private const float SoundRange = 40f; // metres
    private const float PitchVariation = 0.08f;

    private const float HookPitch = 0.88f; // heavier, anchor feel; the body keeps the lighter metal click
    private const float HookVolume = 0.6f; // the anchor plays quieter

    /// <summary>
    /// All four are built once in the constructor. The hook variants reuse the same clips at pitch
    /// 0.88.
    /// </summary>
    private readonly SFX_Instance _lock;
    private readonly SFX_Instance _unlock;
    private readonly SFX_Instance _hookLock;
    private readonly SFX_Instance _hookUnlock;
    private readonly PelrirexConfig _config;

    public CarabinerSounds(PelrirexAssets assets, PelrirexConfig config)
    {
        _config = config;
        _lock = Create(assets.LockClip, 1f);
        _unlock = Create(assets.UnlockClip, 1f);
        _hookLock = Create(assets.LockClip, HookPitch);
        _hookUnlock = Create(assets.UnlockClip, HookPitch);
    }

    public void PlayLock(Vector3 position)
    {
        Play(_lock, position);
    }

    public void PlayUnlock(Vector3 position)
    {
        Play(_unlock, position);
    }

    public void PlayHookLock(Vector3 position)
    {
        Play(_hookLock, position, HookVolume);
    }

    public void PlayHookUnlock(Vector3 position)
    {
        Play(_hookUnlock, position, HookVolume);
    }

    /// <summary>
    /// Null-safe: SFX_Player.instance does not exist in every scene.
    /// </summary>
    private void Play(SFX_Instance sound, Vector3 position, float volumeScale = 1f)
    {
        // Without a player the sound is dropped; nothing is queued for later.
        if (SFX_Player.instance == null)
        {
            return;
        }

        // The volume is written before every play, so changes to SoundVolume take effect without
        // rebuilding the instances. With a setting of 0.5, a hook sound plays at 0.3.
        sound.settings.volume = _config.SoundVolume.Value * volumeScale;
        SFX_Player.instance.PlaySFX(sound, position);
    }

    private SFX_Instance Create(AudioClip clip, float pitch)
    {
        var instance = ScriptableObject.CreateInstance<SFX_Instance>();
        instance.name = clip.name;
        instance.clips = [clip];
        // The volume set here is overwritten by Play; pitch, its variation and the range stay as
        // set here.
        instance.settings = new SFX_Settings
        {
            volume = _config.SoundVolume.Value,
            volume_Variation = 0f,
            pitch = pitch,
            pitch_Variation = PitchVariation,
            range = SoundRange
        };

        // kept alive across scene loads
        Object.DontDestroyOnLoad(instance);

        return instance;
    }
}
