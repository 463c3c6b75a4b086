using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Velvinex.Plugin.Visual
{
    /// <summary>
    /// The carabiner reticle, the link, pull and unwind prompts built on the vanilla interact prompt, the partner's
    /// name beside the rope's name, and the hook indicator.
    /// </summary>
    public sealed class CarabinerHud
    {
        private const string ReticleName = "Velvinex Carabiner Reticle";
        private const string PromptName = "Velvinex Link Prompt";
        private const string PullPromptName = "Velvinex Pull Prompt";
        private const string UnwindPromptName = "Velvinex Unwind Prompt";
        private const string PartnerName = "Velvinex Rope Partner";
        private const float ReticleSize = 48f;
        private const float PairGap = 40f;
        private const float PartnerGap = 16f;
        private const string PulseEaseField = "easeType";
        private readonly Sprite _sprite;
        private readonly HookIndicatorView _hookIndicator;
        private readonly ManualLogSource _log;
        private GameObject _reticle;
        private HudPrompt _prompt;
        private HudPrompt _pullPrompt;
        private HudPrompt _unwindPrompt;
        private GameObject _vanillaPrompt;
        private TMP_Text _ropeName;
        private Color _ropeNameColor;
        private TMP_Text _partner;

        public CarabinerHud(Sprite sprite, HookIndicatorView hookIndicator, ManualLogSource log)
        {
            _sprite = sprite;
            _hookIndicator = hookIndicator;
            _log = log;
        }

        /// <summary>
        /// Null until Attach has run.
        /// </summary>
        public GameObject Reticle { get { return _reticle; } }

        public void Attach(GUIManager gui)
        {
            CreateReticle(gui);
            _vanillaPrompt = gui.interactPromptPrimary;
            _prompt = new HudPrompt(_vanillaPrompt, PromptName, _log);
            _pullPrompt = new HudPrompt(_vanillaPrompt, PullPromptName, _log);
            _unwindPrompt = new HudPrompt(_vanillaPrompt, UnwindPromptName, _log);
            // Kept out of the layout so ShowPair can place it to the right of the pull prompt.
            _unwindPrompt.LeaveLayout();
            CreatePartner(gui);
            _hookIndicator.Attach(gui);
        }

        /// <summary>Shows the reticle, the prompt and, when there is one, the partner's color and name.</summary>
        public void Show(GUIManager gui, bool showReticle, HudPromptLine prompt, HudPromptLine pullPrompt, HudPromptLine unwindPrompt,
            string partner, Color partnerColor, HookIndicatorState hook)
        {
            // Unity's == null also covers parts that have been destroyed; while any part is gone,
            // nothing is updated.
            if (_reticle == null || !_prompt.Exists || !_pullPrompt.Exists || !_unwindPrompt.Exists
                || _partner == null || !_hookIndicator.Exists)
            {
                return;
            }
            _hookIndicator.Show(hook);
            if (showReticle)
            {
                // When no reticle is asked for, the one the game chose stays.
                gui.SetReticle(_reticle);
            }
            _prompt.Show(prompt);
            ShowPair(pullPrompt, unwindPrompt);
            ShowPartner(partner, partnerColor);
        }

        /// <summary>
        /// Its own icon and size, with the position, material and color of the default reticle and the pulse of the
        /// rope reticle. It joins the reticle list so the game switches between it and the others.
        /// </summary>
        private void CreateReticle(GUIManager gui)
        {
            RectTransform vanilla = (RectTransform)gui.reticleDefault.transform;
            _reticle = new GameObject(ReticleName, typeof(RectTransform));
            RectTransform transform = (RectTransform)_reticle.transform;
            transform.SetParent(vanilla.parent, false);
            transform.anchorMin = vanilla.anchorMin;
            transform.anchorMax = vanilla.anchorMax;
            transform.pivot = vanilla.pivot;
            transform.anchoredPosition = vanilla.anchoredPosition;
            transform.sizeDelta = new Vector2(ReticleSize, ReticleSize);
            Image image = _reticle.AddComponent<Image>();
            image.sprite = _sprite;
            image.material = gui.reticleDefaultImage.material;
            image.color = gui.reticleColorDefault;
            image.preserveAspect = true;
            image.raycastTarget = false;
            CopyPulse(gui.reticleRope, _reticle);
            // Starts hidden; it appears when SetReticle selects it.
            _reticle.SetActive(false);
            gui.reticleList.Add(_reticle);
            if (_sprite == null)
            {
                _log.LogWarning("CarabinerHud: carabiner sprite is missing, reticle will be blank");
            }
        }

        /// <summary>Copies the time and the ease of the vanilla pulse.</summary>
        private void CopyPulse(GameObject vanilla, GameObject target)
        {
            ScaleOnEnable source = vanilla.GetComponent<ScaleOnEnable>();
            if (source == null)
            {
                _log.LogWarning("CarabinerHud: vanilla reticle has no ScaleOnEnable, carabiner reticle will not pulse");
                return;
            }
            ScaleOnEnable pulse = target.AddComponent<ScaleOnEnable>();
            pulse.time = source.time;
            // The ease field is not public, so it is copied by reflection.
            FieldInfo ease = AccessTools.Field(typeof(ScaleOnEnable), PulseEaseField);
            ease.SetValue(pulse, ease.GetValue(source));
        }

        /// <summary>
        /// A copy of the rope's name text for the partner's name, kept out of the layout so it can be placed to the
        /// right of the rope's name.
        /// </summary>
        private void CreatePartner(GUIManager gui)
        {
            _ropeName = gui.interactNameText;
            // The original color is kept so it can be restored once no partner is shown.
            _ropeNameColor = _ropeName.color;
            _partner = UnityEngine.Object.Instantiate(_ropeName, _ropeName.transform.parent);
            _partner.name = PartnerName;
            // The copy would translate its own key through the game's language file and overwrite the partner's name.
            foreach (LocalizedText localization in _partner.GetComponentsInChildren<LocalizedText>(true))
            {
                // DestroyImmediate removes the components now, where Destroy would wait until the
                // end of the frame.
                UnityEngine.Object.DestroyImmediate(localization);
            }
            _partner.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            _partner.raycastTarget = false;
            _partner.gameObject.SetActive(false);
        }

        private void ShowPair(HudPromptLine line, HudPromptLine side)
        {
            _pullPrompt.Show(line);
            // The unwind prompt appears beside the pull prompt only when both lines have text.
            if (line.Text == null || side.Text == null)
            {
                _unwindPrompt.Hide();
                return;
            }
            _unwindPrompt.Show(side);
            _unwindPrompt.PlaceRightOf(_pullPrompt, PairGap);
        }

        private void ShowPartner(string partner, Color color)
        {
            // The partner is hidden whenever there is no name or the vanilla prompt or rope name
            // is not showing, and the rope name gets its own color back.
            if (string.IsNullOrEmpty(partner) || !_vanillaPrompt.activeSelf || !_ropeName.gameObject.activeInHierarchy)
            {
                _partner.gameObject.SetActive(false);
                _ropeName.color = _ropeNameColor;
                return;
            }

            // While a partner is shown, the rope's name takes the rope's own color.
            _ropeName.color = color;
            _partner.text = partner;
            _partner.color = color;
            _partner.gameObject.SetActive(true);
            HudPlacement.RightOf(_ropeName.rectTransform, _ropeName, _partner.rectTransform, _partner, PartnerGap);
        }
    }
}
