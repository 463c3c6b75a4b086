/*
 * Builds and updates a strip of coloured, numbered icons hung under an avatar's RectTransform, one
 * icon per badge passed to Show. The constructor creates the strip; Show then grows a pool of icon
 * and number objects as needed and never destroys them, disabling the ones past the current badge
 * count. _icons, _numbers and _shownNumbers are parallel lists that always grow together, so one
 * index addresses the same badge in all three. The overlap properties compare the strip's
 * world-space rectangle with the volume icon and kick button that were handed in.
 */
using System.Collections.Generic;
using Velvinex.Plugin.Links;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Velvinex.Plugin.Visual;

/// the carabiner badges of one player: a strip of icons under the avatar,
/// one per link, each with its number
public sealed class LinkBadgeRow
{
    private const string RowName = "Velvinex Link Badges";
    private const string IconName = "Carabiner";
    private const string NumberName = "Number";
    private const float NumberFontSize = 17f;
    private const float NumberMinFontSize = 9f;
    private const float NumberOutline = 0.1f;
    private const float IconSize = 18f;
    private const float Spacing = 2f;
    /// <summary>
    /// vertical distance between the avatar's bottom edge and the row's top: the row is anchored to
    /// the avatar's bottom-left corner with a top-left pivot, so y = -8 puts its top 8 units below.
    /// </summary>
    private const float Gap = 8f;
    private static readonly Vector2 TopLeft = new(0f, 1f);
    private static readonly Vector2 Center = new(0.5f, 0.5f);

    private readonly RectTransform _row;
    private readonly Sprite _sprite;
    private readonly Material _material;
    private readonly TMP_Text _font;
    private readonly RectTransform _volume;
    private readonly RectTransform _kick;
    private readonly List<Image> _icons = new();
    private readonly List<TextMeshProUGUI> _numbers = new();
    /// <summary>
    /// last number written into each text, so the text is reassigned only when a badge's number
    /// changes.
    /// </summary>
    private readonly List<int> _shownNumbers = new();
    /// <summary>
    /// reused buffer for GetWorldCorners, which fills bottom-left, top-left, top-right,
    /// bottom-right in that order.
    /// </summary>
    private readonly Vector3[] _corners = new Vector3[4];

    public LinkBadgeRow(
        RectTransform avatar, RectTransform volume, RectTransform kick,
        Sprite sprite, Material material, TMP_Text font)
    {
        _sprite = sprite;
        _material = material;
        _font = font;
        _volume = volume;
        _kick = kick;

        var row = new GameObject(RowName, typeof(RectTransform));
        // any layout group on the avatar leaves the row alone, so the anchoring below decides
        // where it sits.
        row.AddComponent<LayoutElement>().ignoreLayout = true;
        _row = (RectTransform) row.transform;
        _row.SetParent(avatar, false);
        _row.anchorMin = Vector2.zero;
        _row.anchorMax = Vector2.zero;
        _row.pivot = TopLeft;
        _row.anchoredPosition = new Vector2(0f, -Gap);
        // width starts at zero and is set by Show to fit the badges.
        _row.sizeDelta = new Vector2(0f, IconSize);
    }

    /// <summary>
    /// badge count of the last Show; while it is zero, both overlap checks report false.
    /// </summary>
    public int Count { get; private set; }

    public void Show(IReadOnlyList<LinkBadge> badges)
    {
        Count = badges.Count;

        // the pool only grows; a new icon takes the current pool size as its index, which fixes
        // its x position.
        while (_icons.Count < badges.Count)
        {
            var icon = CreateIcon(_icons.Count);
            _icons.Add(icon);
            _numbers.Add(CreateNumber(icon.rectTransform));
            _shownNumbers.Add(default);
        }

        for (var i = 0; i < _icons.Count; i++)
        {
            var used = i < badges.Count;
            _icons[i].enabled = used;
            _numbers[i].enabled = used;
            if (!used) continue;

            var badge = badges[i];
            _icons[i].color = badge.Color;
            _numbers[i].color = badge.Color;
            // colour is applied on every call, text only when the number differs from the one
            // already shown.
            if (_shownNumbers[i] == badge.Number) continue;

            _shownNumbers[i] = badge.Number;
            _numbers[i].text = $"{badge.Number}";
        }

        // the width counts a trailing spacing too, e.g. 3 badges give 3 * (18 + 2) = 60.
        _row.sizeDelta = new Vector2(badges.Count * (IconSize + Spacing), IconSize);
    }

    public bool OverlapsVolume => Overlaps(_volume);
    public bool OverlapsKick => _kick != null && Overlaps(_kick);

    /// <summary>
    /// compares axis-aligned world rectangles and is false when the row is empty or the other
    /// element is inactive.
    /// </summary>
    private bool Overlaps(RectTransform other) =>
        Count > 0 && other.gameObject.activeInHierarchy && WorldRect(_row).Overlaps(WorldRect(other));

    private Image CreateIcon(int index)
    {
        var go = new GameObject(IconName, typeof(RectTransform));
        var icon = (RectTransform) go.transform;
        icon.SetParent(_row, false);
        icon.anchorMin = TopLeft;
        icon.anchorMax = TopLeft;
        icon.pivot = Center;
        // centre of slot index: for index 2, x = 2 * 20 + 9 = 49 and y = -9, an 18-unit square
        // placed in 20-unit steps from the top-left corner.
        icon.anchoredPosition = new Vector2(index * (IconSize + Spacing) + IconSize / 2f, -IconSize / 2f);
        icon.sizeDelta = new Vector2(IconSize, IconSize);

        // each badge undoes the sign of the row's world scale so the number reads the right way round
        var scale = _row.lossyScale;
        // the sign is read once, when the icon is created; icons made earlier keep the sign they
        // got then.
        icon.localScale = new Vector3(Mathf.Sign(scale.x), Mathf.Sign(scale.y), 1f);

        var image = go.AddComponent<Image>();
        image.sprite = _sprite;
        image.material = _material;
        image.preserveAspect = true;
        // icons do not catch pointer events, so clicks reach the UI beneath them.
        image.raycastTarget = false;
        return image;
    }

    private TextMeshProUGUI CreateNumber(RectTransform icon)
    {
        var go = new GameObject(NumberName, typeof(RectTransform));
        var rect = (RectTransform) go.transform;
        rect.SetParent(icon, false);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        // the text rect stretches to fill its icon exactly.
        rect.sizeDelta = Vector2.zero;

        var text = go.AddComponent<TextMeshProUGUI>();
        text.margin = Vector4.zero;
        // font and base material come from the given text so the numbers match it.
        text.font = _font.font;
        text.fontSharedMaterial = _font.fontSharedMaterial;
        // sizes between 9 and 17 let longer numbers shrink to fit the 18-unit icon instead of
        // wrapping.
        text.enableAutoSizing = true;
        text.fontSizeMax = NumberFontSize;
        text.fontSizeMin = NumberMinFontSize;

        // fontMaterial gives this text its own material instance, so the outline set here leaves
        // the shared font material unchanged.
        var material = text.fontMaterial;
        material.EnableKeyword(ShaderUtilities.Keyword_Outline);
        material.SetFloat(ShaderUtilities.ID_OutlineWidth, NumberOutline);
        material.SetColor(ShaderUtilities.ID_OutlineColor, Color.black);

        text.alignment = TextAlignmentOptions.CenterGeoAligned;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.raycastTarget = false;
        return text;
    }

    private Rect WorldRect(RectTransform rect)
    {
        rect.GetWorldCorners(_corners);
        // corners 0 and 2 are bottom-left and top-right, giving the rectangle's min and max.
        return Rect.MinMaxRect(_corners[0].x, _corners[0].y, _corners[2].x, _corners[2].y);
    }
}
