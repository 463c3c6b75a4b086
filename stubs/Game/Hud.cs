// Stand-in for the game's HUD (global namespace): GUIManager with its reticles, interact prompt and
// rope gauge, the item-use progress, and the small UI components the plug-in meets in its clones.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Zorro.Core;

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;

    public GameObject reticleDefault;
    public Image reticleDefaultImage;
    public Color reticleColorDefault = Color.white;
    public GameObject reticleRope;
    /// <summary>Every reticle; SetReticle shows one of them and hides the rest.</summary>
    public List<GameObject> reticleList = new List<GameObject>();
    public GameObject interactPromptPrimary;
    public TMP_Text interactPromptText;
    public TMP_Text interactNameText;
    public UI_Rope ui_rope;
    /// <summary>The interactable the prompt shows, null while there is none.</summary>
    public IInteractible currentInteractable;
    public bool windowShowingCursor;
    public bool windowBlockingInput;

    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        currentInteractable = null;
        RefreshInteractablePrompt();
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this)) instance = null;
    }

    private void Update()
    {
        UpdateReticle();
        UpdateWindowStatus();
        // The gauge reads the local character's item, so it waits for one.
        if (Character.localCharacter != null) UpdateRope();
    }

    /// <summary>Follows the hovered interactable into the prompt and picks the reticle for the held item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateReticle()
    {
        Character local = Character.localCharacter;
        IInteractible hovered = Interaction.instance != null ? Interaction.instance.currentHovered : null;
        IInteractible shown = local != null && Interaction.IsAlive(hovered) && hovered.IsInteractible(local) ? hovered : null;
        if (!ReferenceEquals(shown, currentInteractable))
        {
            currentInteractable = shown;
            RefreshInteractablePrompt();
        }

        SetReticle(ChooseReticle(local));
    }

    /// <summary>Shows the given reticle and hides every other one; null hides them all.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetReticle(GameObject activeReticle)
    {
        foreach (GameObject reticle in reticleList)
        {
            if (reticle != null && reticle.activeSelf != (reticle == activeReticle))
                reticle.SetActive(reticle == activeReticle);
        }
    }

    /// <summary>Writes the current interactable's text and name into the prompt, or hides it.</summary>
    public void RefreshInteractablePrompt()
    {
        bool show = Interaction.IsAlive(currentInteractable);
        interactPromptPrimary.SetActive(show);
        interactNameText.gameObject.SetActive(show);
        if (!show) return;
        interactPromptText.text = currentInteractable.GetInteractionText();
        interactNameText.text = currentInteractable.GetName();
    }

    /// <summary>The stand-in game opens no windows of its own, so each update starts with both flags cleared.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWindowStatus()
    {
        windowShowingCursor = false;
        windowBlockingInput = false;
    }

    /// <summary>The rope gauge shows the rope left on a held spool and hides otherwise.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRope()
    {
        Item item = Character.localCharacter != null ? Character.localCharacter.data.currentItem : null;
        RopeSpool spool = item != null ? item.GetComponent<RopeSpool>() : null;
        ui_rope.gameObject.SetActive(spool != null);
        if (spool != null) ui_rope.UpdateRope(Mathf.RoundToInt(spool.segments));
    }

    private GameObject ChooseReticle(Character local)
    {
        if (local == null || local.data.dead) return null;
        Item item = local.data.currentItem;
        return item != null && item.GetComponent<RopeSpool>() != null ? reticleRope : reticleDefault;
    }
}

public class UI_Rope : MonoBehaviour
{
    /// <summary>The segment count the gauge shows.</summary>
    public int shownSegments;

    public void UpdateRope(int segments)
    {
        shownSegments = segments;
    }
}

public class UI_UseItemProgress : MonoBehaviour
{
    public Image fill;

    private void Update()
    {
        bool shown = UpdateFillAmount();
        if (fill.gameObject.activeSelf != shown) fill.gameObject.SetActive(shown);
    }

    /// <summary>Fills with the held item's use progress; false, leaving the fill alone, when nothing is in use.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool UpdateFillAmount()
    {
        Item item = Character.localCharacter != null ? Character.localCharacter.data.currentItem : null;
        if (item == null || item.useProgress <= 0f) return false;
        fill.fillAmount = item.useProgress;
        return true;
    }
}

/// <summary>Grows its object from nothing to full size over <see cref="time"/> each time it is enabled.</summary>
public class ScaleOnEnable : MonoBehaviour
{
    public enum EaseType
    {
        Linear,
        OutQuad
    }

    public float time = 0.15f;

    [SerializeField]
    private EaseType easeType = EaseType.OutQuad;

    private float elapsed;

    private void OnEnable()
    {
        elapsed = 0f;
        Apply(0f);
    }

    private void Update()
    {
        elapsed += Time.deltaTime;
        Apply(time > 0f ? Mathf.Clamp01(elapsed / time) : 1f);
    }

    private void Apply(float progress)
    {
        float eased = easeType == EaseType.Linear ? progress : 1f - (1f - progress) * (1f - progress);
        transform.localScale = Vector3.one * eased;
    }
}

/// <summary>A text translated through the game's language file; the stand-in keeps only the current language.</summary>
public class LocalizedText : MonoBehaviour
{
    public enum Language
    {
        English
    }

    public static Language CURRENT_LANGUAGE = Language.English;
}

/// <summary>Writes the interact key's sprite tag into the text on its object each frame.</summary>
public class InputIcon : MonoBehaviour
{
    private void Update()
    {
        TMP_Text text = GetComponent<TMP_Text>();
        InputAction action = CharacterInput.action_interact;
        if (text == null || action == null || action.bindings.Count == 0) return;
        string path = action.bindings[0].effectivePath;
        string tag = SingletonAsset<InputSpriteData>.Instance.GetSpriteTagFromInputPathKeyboard(path);
        text.spriteAsset = SingletonAsset<InputSpriteData>.Instance.keyboardSprites;
        text.text = string.IsNullOrEmpty(tag) ? path : tag;
    }
}

public class InputSpriteData : SingletonAsset<InputSpriteData>
{
    public TMP_SpriteAsset keyboardSprites;
    /// <summary>Key names (the control after the slash, such as "e") that have a sprite in keyboardSprites.</summary>
    public List<string> keyboardKeys = new List<string>();

    /// <summary>The sprite tag for a keyboard control path, or empty when the key has no sprite.</summary>
    public string GetSpriteTagFromInputPathKeyboard(string inputPath)
    {
        if (string.IsNullOrEmpty(inputPath) || keyboardSprites == null) return string.Empty;
        string key = inputPath.Substring(inputPath.LastIndexOf('/') + 1).ToLowerInvariant();
        return keyboardKeys.Contains(key) ? "<sprite name=\"" + key + "\">" : string.Empty;
    }
}
