/*
 * Builds a small overlay beside the game's reticle and updates it each frame from a
 * HookIndicatorState. Attach must run before Show. Attach creates the root with the hook icon, a
 * metres label and a retract mark, copies layout, colour, font and material from the GUIManager,
 * and leaves the root hidden. Show then toggles visibility and retints the pieces, and it calls
 * SetActive or sets the label text only when their state changes.
 */
using JetBrains.Annotations;
using Velvinex.Plugin.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Velvinex.Plugin.Visual;

/// <summary>
/// The reticle's anchor indicator: an icon beside the game's default reticle, with the rope metres below it and a retract mark to its left.
///
/// The indicator lives under the reticle's own parent, so it follows the reticle's layout.
/// </summary>
[PublicAPI]
public sealed class HookIndicatorView
{
    private const string IndicatorName = "Velvinex Hook Indicator";
    private const string MetersName = "Velvinex Hook Meters";
    private const string RetractName = "Velvinex Hook Retract";

    private const float IconSize = 22f;
    private const float Offset = 26f;
    private const float MetersFontSize = 16f;
    private const float MetersWidth = 40f;
    private const float MetersHeight = 18f;

    private readonly Sprite _hookSprite;
    private readonly Sprite _retractSprite;

    private GameObject _root;
    private Image _icon;
    private Color _color;
    private TextMeshProUGUI _meters;
    private GameObject _retract;

    /// <summary>
    /// Starts at -1 so the first Show with any non-negative length writes the label text.
    /// </summary>
    private int _shownMeters = -1;

    public HookIndicatorView(Sprite hookSprite, Sprite retractSprite)
    {
        _hookSprite = hookSprite;
        _retractSprite = retractSprite;
    }

    /// <summary>
    /// Unity's overloaded null check also gives false once the root object has been destroyed, for
    /// example together with the reticle's parent.
    /// </summary>
    public bool Exists => _root != null;

    /// <summary>
    /// Hangs off the game's default reticle, so the anchors, the parent and the colour all come from it.
    /// </summary>
    public void Attach(GUIManager gui)
    {
        var reticle = (RectTransform) gui.reticleDefault.transform;

        _root = new GameObject(IndicatorName, typeof(RectTransform));
        var rect = (RectTransform) _root.transform;
        rect.SetParent(reticle.parent, false);
        rect.anchorMin = reticle.anchorMin;
        rect.anchorMax = reticle.anchorMax;
        rect.pivot = reticle.pivot;
        // The icon sits 26 units left of and below the reticle's position, in the reticle's own
        // anchor space.
        rect.anchoredPosition = reticle.anchoredPosition + new Vector2(-Offset, -Offset);
        rect.sizeDelta = new Vector2(IconSize, IconSize);

        _color = gui.reticleColorDefault;
        _icon = AddImage(_root, _hookSprite, gui, _color);
        CreateMeters(gui, rect);
        CreateRetract(gui, rect);

        _root.SetActive(false);
    }

    /// <summary>
    /// Updates visibility, colour, metres and the retract mark.
    /// </summary>
    public void Show(HookIndicatorState hook)
    {
        if (hook.Placed != _root.activeSelf)
        {
            _root.SetActive(hook.Placed);
        }

        if (!hook.Placed)
        {
            return;
        }

        // Locked takes precedence over AtMax. With neither set, the icon uses the reticle colour
        // captured in Attach.
        var color = hook.Locked
            ? PelrirexColors.HookLocked
            : hook.AtMax ? PelrirexColors.HookAtMax : _color;

        _icon.color = color;
        _meters.color = color;

        // Mathf.RoundToInt rounds halves to the even number, so 12.5 m shows 12 and 13.5 m shows
        // 14.
        var meters = Mathf.RoundToInt(hook.Meters);
        if (meters != _shownMeters)
        {
            _shownMeters = meters;
            _meters.text = meters.ToString();
        }

        // The retract mark needs both flags; retracting while not locked keeps it hidden.
        var showRetract = hook.Locked && hook.Retracting;
        if (showRetract != _retract.activeSelf)
        {
            _retract.SetActive(showRetract);
        }
    }

    private void CreateMeters(GUIManager gui, RectTransform parent)
    {
        var obj = new GameObject(MetersName, typeof(RectTransform));
        var rect = (RectTransform) obj.transform;
        rect.SetParent(parent, false);
        // Moves the label 40 / 2 = 20 units below the icon's centre.
        rect.anchoredPosition = Vector2.down * (MetersWidth / 2f);
        rect.sizeDelta = new Vector2(MetersWidth, MetersHeight);

        _meters = obj.AddComponent<TextMeshProUGUI>();
        _meters.font = gui.interactNameText.font;
        _meters.fontSharedMaterial = gui.interactNameText.fontSharedMaterial;
        _meters.fontSize = MetersFontSize;
        _meters.alignment = TextAlignmentOptions.Center;
        _meters.textWrappingMode = TextWrappingModes.NoWrap;
        _meters.raycastTarget = false;
    }

    private void CreateRetract(GUIManager gui, RectTransform parent)
    {
        _retract = new GameObject(RetractName, typeof(RectTransform));
        var rect = (RectTransform) _retract.transform;
        rect.SetParent(parent, false);
        // Places the mark one icon width, 22 units, to the left of the hook icon.
        rect.anchoredPosition = Vector2.left * IconSize;
        rect.sizeDelta = new Vector2(IconSize, IconSize);

        // The retract mark is tinted once here with the locked colour and, unlike the icon, Show
        // never recolours it.
        AddImage(_retract, _retractSprite, gui, PelrirexColors.HookLocked);
        _retract.SetActive(false);
    }

    private Image AddImage(GameObject target, Sprite sprite, GUIManager gui, Color color)
    {
        var image = target.AddComponent<Image>();
        image.sprite = sprite;
        image.material = gui.reticleDefaultImage.material; // the reticle's own material
        image.color = color;
        image.preserveAspect = true;
        // Not a raycast target, so the indicator never catches pointer events meant for the UI
        // beneath it.
        image.raycastTarget = false;

        return image;
    }
}
