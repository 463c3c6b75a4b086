using System.Collections.Generic;
using BepInEx.Logging;
using JetBrains.Annotations;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Zorro.Core;
using Object = UnityEngine.Object;

namespace Velvinex.Plugin.Visual;

/// <summary>
/// An interact prompt: an instance of the game's own, kept free of its localization and input icon so its lines can be set freely.
/// </summary>
[PublicAPI]
public sealed class HudPrompt
{
	private const string KeyFallbackFormat = "[{0}]"; // when the path has no sprite

    private readonly GameObject _root;
	private readonly RectTransform _rect;
	private readonly TMP_Text _text;
	private readonly TMP_Text _key;
	private readonly Dictionary<string, string> _keyTags = new();

	public HudPrompt(GameObject vanilla, string name, ManualLogSource log)
	{
		// Cloned beside the template, so it shares the template's parent and layout.
		_root = Object.Instantiate(vanilla, vanilla.transform.parent);
		_root.name = name;
		_rect = (RectTransform) _root.transform;

		// With several input icons, the last one's text becomes the key.
		foreach (var gameIcon in _root.GetComponentsInChildren<InputIcon>(true))
		{
			_key = gameIcon.GetComponent<TMP_Text>();
			// DestroyImmediate removes the components before this constructor returns, so they
			// cannot rewrite the key or the text afterwards.
			Object.DestroyImmediate(gameIcon);
		}

		foreach (var localized in _root.GetComponentsInChildren<LocalizedText>(true))
		{
			Object.DestroyImmediate(localized);
		}

		// the first active text that is not the key is the interaction's name
		foreach (var text in _root.GetComponentsInChildren<TMP_Text>(true))
		{
			// Inactive texts of the template are skipped; the search runs in hierarchy order.
			if (text != _key && text.gameObject.activeSelf)
			{
				_text = text;
				break;
			}
		}

		// Hidden until Show. An incomplete prompt never appears, because Show then only hides it.
		_root.SetActive(false);

		if (_key == null || _text == null)
		{
			log.LogWarning($"{nameof(HudPrompt)} {name}: interact prompt layout changed (key {_key != null}, text {_text != null}), prompt disabled");
		}
	}

	/// <summary>
	/// Turns false once Unity has destroyed the clone, for example together with its scene.
	/// </summary>
	public bool Exists => _root != null;

	public bool IsComplete => _key != null && _text != null;

	/// <summary>
    /// Shows the line's text with the key sprite for its input path.
    /// </summary>
    public void Show(HudPromptLine line)
    {
        if (!IsComplete || line.Text == null)
        {
            Hide();

            return;
        }

        // Keys always use the keyboard sprite set.
        _key.spriteAsset = SingletonAsset<InputSpriteData>.Instance.keyboardSprites;
        _key.text = KeyTag(line.KeyPath);

        _text.text = line.Text;
        _root.SetActive(true);
    }

    public void Hide()
    {
        _root.SetActive(false);
    }

    /// <summary>
    /// Takes the prompt out of its parent's layout so it can be placed by hand.
    /// </summary>
    public void LeaveLayout()
    {
        // Each call adds another LayoutElement. PlaceRightOf only holds while the parent's layout
        // leaves the prompt alone.
        _root.AddComponent<LayoutElement>().ignoreLayout = true;
    }

    /// <summary>
    /// Right of the given prompt's text.
    /// </summary>
    public void PlaceRightOf(HudPrompt other, float gap)
    {
        if (IsComplete && other.IsComplete)
        {
            HudPlacement.RightOf(other._rect, other._text, _rect, _key, gap);
        }
    }

    private string KeyTag(string path)
    {
        // KeyPath must not be null, because the dictionary lookup throws on a null key. Tags are
        // cached per path, fallbacks included.
        if (_keyTags.TryGetValue(path, out var cached))
        {
            return cached;
        }

        var tag = SingletonAsset<InputSpriteData>.Instance.GetSpriteTagFromInputPathKeyboard(path);
        if (string.IsNullOrEmpty(tag))
        {
            // For example, "<Keyboard>/g" with no sprite gives "[G]".
            tag = string.Format(KeyFallbackFormat, InputControlPath.ToHumanReadableString(path, InputControlPath.HumanReadableStringOptions.OmitDevice));
        }

        _keyTags[path] = tag;

        return tag;
    }
}
