/*
 * For each active slider that has a player, finds or lazily builds one LinkBadgeRow, fills a
 * shared buffer with that actor's badges from LinkColors and shows them. After each update it
 * checks the row against the slider's volume icon and kick button and logs a warning once per
 * slider. Forget only drops the cached rows and warnings; the row objects stay in the hierarchy.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using Velvinex.Plugin.Links;
using UnityEngine;
using UnityEngine.UI;

namespace Velvinex.Plugin.Visual;

/// puts a link badge row under the avatar of each player in the audio levels list
public sealed class PlayerListBadges
{
    private readonly LinkColors _colors;
    private readonly Sprite _sprite;
    private readonly ManualLogSource _log;
    /// <summary>
    /// rows are keyed by slider instance, so a new slider gets a new row.
    /// </summary>
    private readonly Dictionary<AudioLevelSlider, LinkBadgeRow> _rows = new();
    private readonly HashSet<AudioLevelSlider> _warned = new();
    /// <summary>
    /// one buffer is refilled for each slider; LinkBadgeRow.Show copies the values it needs before
    /// the next slider refills it.
    /// </summary>
    private readonly List<LinkBadge> _buffer = new();

    public PlayerListBadges(LinkColors colors, Sprite sprite, ManualLogSource log)
    {
        _colors = colors;
        _sprite = sprite;
        _log = log;
    }

    /// forgets the rows kept per slider and the overlaps already reported
    public void Forget ()
    {
        _rows.Clear();
        _warned.Clear();
    }

    public void Show (AudioLevels levels, Material material)
    {
        foreach (var slider in levels.sliders)
        {
            if (slider.player == null) continue;
            // inactive sliders are skipped and their rows are left as they were.
            if (!slider.gameObject.activeInHierarchy) continue;

            var row = RowOf(slider, material);
            _colors.CollectFor(slider.player.ActorNumber, _buffer);
            row.Show(_buffer);

            ReportOverlap(slider, row);
        }
    }

    private LinkBadgeRow RowOf (AudioLevelSlider slider, Material material)
    {
        if (!_rows.TryGetValue(slider, out var row))
        {
            // inactive children are searched too; with no kick button the row gets null, which
            // OverlapsKick reports as no overlap.
            var kick = slider.GetComponentInChildren<Peak.UI.KickButton>(true);
            var kickRect = kick == null ? null : (RectTransform) kick.transform;
            row = new LinkBadgeRow(
                (RectTransform) slider.m_PlayerUI.playerAvatar.transform,
                slider.icon.rectTransform,
                kickRect,
                _sprite,
                material,
                slider.percent);
            _rows.Add(slider, row);
        }
        return row;
    }

    private void ReportOverlap (AudioLevelSlider slider, LinkBadgeRow row)
    {
        // each slider is warned about at most once until Forget clears the set.
        if (_warned.Contains(slider)) return;

        var volume = row.OverlapsVolume;
        var kick = row.OverlapsKick;
        if (!volume && !kick) return;

        _warned.Add(slider);
        _log.LogWarning($"{nameof(PlayerListBadges)}: link badges of {slider.player.NickName} overlap volume {volume}, kick {kick}");
    }
}
