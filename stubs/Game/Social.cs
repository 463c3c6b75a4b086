// Stand-in for the game's feed, player list and sound player (global namespace, and the UI
// namespace of the kick button): PlayerConnectionLog keeps its messages, AudioLevels keeps a slider
// per room player, SFX_Player keeps what it played.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PlayerConnectionLog : MonoBehaviour
{
    public Color joinedColor = new Color(0.45f, 0.85f, 0.45f);
    public Color leftColor = new Color(0.9f, 0.4f, 0.35f);
    public Color userColor = new Color(1f, 0.85f, 0.3f);
    /// <summary>The messages shown, oldest first.</summary>
    public List<string> messages = new List<string>();

    /// <summary>A log wakes empty, with a list of its own.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        messages = new List<string>();
    }

    public void AddMessage(string message)
    {
        messages.Add(message);
    }

    /// <summary>The rich-text colour tag for a colour, such as &lt;color=#FF8000&gt;.</summary>
    public string GetColorTag(Color c)
    {
        return "<color=#" + Channel(c.r) + Channel(c.g) + Channel(c.b) + ">";
    }

    private static string Channel(float value) =>
        Mathf.RoundToInt(Mathf.Clamp01(value) * 255f).ToString("X2", CultureInfo.InvariantCulture);
}

public class AudioLevels : MonoBehaviour
{
    /// <summary>Vertical distance between two slider rows.</summary>
    private const float RowSpacing = 60f;

    /// <summary>One row per room player, in player list order.</summary>
    public List<AudioLevelSlider> sliders = new List<AudioLevelSlider>();

    /// <summary>The row new ones are copied from, as from a prefab: inactive and in no list.</summary>
    public AudioLevelSlider sliderTemplate;

    /// <summary>Gives every player in the room a slider, adding rows as needed, and hides the rows left over.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Player[] players = PhotonNetwork.InRoom ? PhotonNetwork.PlayerList : Array.Empty<Player>();
        for (int i = 0; i < players.Length && sliders.Count > 0; i++)
        {
            if (i == sliders.Count) sliders.Add(AddRow(i));
            sliders[i].player = players[i];
            if (!sliders[i].gameObject.activeSelf) sliders[i].gameObject.SetActive(true);
        }

        for (int i = players.Length; i < sliders.Count; i++)
        {
            sliders[i].player = null;
            if (sliders[i].gameObject.activeSelf) sliders[i].gameObject.SetActive(false);
        }
    }

    private AudioLevelSlider AddRow(int index)
    {
        AudioLevelSlider first = sliders[0];
        AudioLevelSlider slider = Instantiate(sliderTemplate, first.transform.parent);
        slider.name = first.name + " " + index;
        var rect = (RectTransform)slider.transform;
        rect.anchoredPosition = ((RectTransform)first.transform).anchoredPosition + Vector2.down * (RowSpacing * index);
        return slider;
    }
}

public class AudioLevelSlider : MonoBehaviour
{
    public Player player;
    public AudioLevelPlayerUI m_PlayerUI;
    /// <summary>The volume icon and the volume percentage beside the avatar.</summary>
    public Image icon;
    public TMP_Text percent;
}

/// <summary>The player part of a slider row: the avatar picture.</summary>
public class AudioLevelPlayerUI : MonoBehaviour
{
    public Image playerAvatar;
}

public class SFX_Player : MonoBehaviour
{
    private static readonly System.Random Chance = new System.Random();

    public static SFX_Player instance;

    /// <summary>Every sound played, oldest first.</summary>
    public List<PlayedSound> played = new List<PlayedSound>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this)) instance = null;
    }

    /// <summary>Plays one of the sound's clips at a position, with its volume and pitch varied by its settings.</summary>
    public void PlaySFX(SFX_Instance sfx, Vector3 position)
    {
        if (sfx == null || sfx.clips == null || sfx.clips.Length == 0) return;
        SFX_Settings settings = sfx.settings ?? new SFX_Settings();
        AudioClip clip = sfx.clips[Chance.Next(sfx.clips.Length)];
        float volume = settings.volume * (1f + Spread(settings.volume_Variation));
        float pitch = settings.pitch * (1f + Spread(settings.pitch_Variation));
        played.Add(new PlayedSound(sfx, clip, position, volume, pitch, settings.range));
    }

    private static float Spread(float variation) => variation * (2f * (float)Chance.NextDouble() - 1f);

    public readonly struct PlayedSound
    {
        public PlayedSound(SFX_Instance sound, AudioClip clip, Vector3 position, float volume, float pitch, float range)
        {
            Sound = sound;
            Clip = clip;
            Position = position;
            Volume = volume;
            Pitch = pitch;
            Range = range;
        }

        public SFX_Instance Sound { get; }
        public AudioClip Clip { get; }
        public Vector3 Position { get; }
        public float Volume { get; }
        public float Pitch { get; }
        public float Range { get; }
    }
}

public class SFX_Instance : ScriptableObject
{
    public AudioClip[] clips;
    public SFX_Settings settings;
}

[Serializable]
public class SFX_Settings
{
    public float volume = 1f;
    public float volume_Variation;
    public float pitch = 1f;
    public float pitch_Variation;
    public float range = 20f;
}

namespace Peak.UI
{
    /// <summary>The kick button on a player's slider row.</summary>
    public class KickButton : MonoBehaviour
    {
    }
}
