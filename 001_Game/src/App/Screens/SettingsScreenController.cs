/*
 * Drives the settings screen: on open it loads the BGM, SE and voice volumes into sliders and
 * wires each slider to write straight back to the sound system, with the voice level also mirrored
 * to PlayerPrefs. It builds a code-entry panel at runtime by cloning the back button and its Text,
 * and redeems entered codes against static reward data into the save. The back button flushes
 * PlayerPrefs and leaves the screen.
 */
using System;
using DG.Tweening;
using Game.App.Navigation;
using Game.Character;
using Game.Item;
using Game.App.Content;
using SimpleGameFramework;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Game.App.Screens
{
    public sealed class SettingsScreenController : UIScreenBase
    {
        /// <summary>
        /// PlayerPrefs key holding the voice slider level, which the clamps below keep within 0..1.
        /// </summary>
        public const string DirectVoiceVolumePrefKey = "DiceLegion.DirectVoiceVolume";

        [SerializeField] Slider _bgm;
        [SerializeField] Slider _se;
        [SerializeField] Slider _voice;
        [SerializeField] Button _back;
        InputField _aikotobaInput;
        Text _aikotobaMessage;

        public override void OnOpened(object payload)
        {
            var sound = GameSystem.Instance.Sound;
            _bgm.value = sound.GetVolume(SoundType.Bgm);
            _se.value = sound.GetVolume(SoundType.Se);
            // A stored voice level wins over the sound system's own value, and both are clamped,
            // so a stored 1.4 opens the slider at 1.
            var baseVoice = Mathf.Clamp01(sound.GetVolume(SoundType.Voice));
            var savedVoice = PlayerPrefs.HasKey(DirectVoiceVolumePrefKey)
                ? Mathf.Clamp01(PlayerPrefs.GetFloat(DirectVoiceVolumePrefKey, baseVoice))
                : baseVoice;
            _voice.value = savedVoice;
            // Pushes the chosen level into the sound system and saves it again, so the prefs key
            // exists after the first open even if it was absent before.
            sound.SetVolume(SoundType.Voice, savedVoice, true);
            PlayerPrefs.SetFloat(DirectVoiceVolumePrefKey, savedVoice);
            _bgm.onValueChanged.AddListener(v => sound.SetVolume(SoundType.Bgm, v, true));
            _se.onValueChanged.AddListener(v => sound.SetVolume(SoundType.Se, v, true));
            _voice.onValueChanged.AddListener(v => { var voice = Mathf.Clamp01(v); sound.SetVolume(SoundType.Voice, voice, true); PlayerPrefs.SetFloat(DirectVoiceVolumePrefKey, voice); });
            BuildAikotobaUi();
            // PlayerPrefs.Save flushes the voice level written by the slider listener before the
            // screen is left.
            _back.onClick.AddListener(() => { PlayerPrefs.Save(); Flow.Back(null); });
        }

        void BuildAikotobaUi()
        {
            // The input field doubles as a built flag, so the panel is created at most once. If
            // the back button has no Text child, nothing is built and the attempt repeats on the
            // next open.
            if (_aikotobaInput != null) return;
            var textTemplate = _back.GetComponentInChildren<Text>(true);
            if (textTemplate == null) return;

            // The panel is 760x250, centred and shifted 230 units down, and its children are
            // placed relative to its centre.
            var panel = new GameObject("AikotobaPanel", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            panel.transform.SetParent(transform, false);
            var rt = panel.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(.5f, .5f);
            rt.sizeDelta = new Vector2(760, 250);
            rt.anchoredPosition = new Vector2(0, -230);
            var panelImage = panel.GetComponent<Image>();
            panelImage.color = new Color(.06f, .08f, .13f, .82f);

            CreateText(textTemplate, rt, "AikotobaTitle", "あいことば", 34, new Vector2(0, 91), new Vector2(700, 48));
            var inputObject = new GameObject("AikotobaInput", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(InputField));
            inputObject.transform.SetParent(rt, false);
            var inputRect = inputObject.GetComponent<RectTransform>();
            inputRect.anchorMin = inputRect.anchorMax = new Vector2(.5f, .5f);
            inputRect.sizeDelta = new Vector2(470, 70);
            // The input spans x -340..130 and the receive button (width 190 at x 250) spans
            // 155..345, so both fit inside the panel's ±380 half-width.
            inputRect.anchoredPosition = new Vector2(-105, 24);
            var inputImage = inputObject.GetComponent<Image>();
            inputImage.color = new Color(.03f, .04f, .07f, .95f);

            var textObject = UnityEngine.Object.Instantiate(textTemplate, inputObject.transform);
            textObject.name = "Text";
            textObject.text = "";
            textObject.fontSize = 28;
            textObject.alignment = TextAnchor.MiddleLeft;
            textObject.color = Color.white;
            textObject.rectTransform.anchorMin = Vector2.zero;
            textObject.rectTransform.anchorMax = Vector2.one;
            textObject.rectTransform.offsetMin = new Vector2(18, 5);
            textObject.rectTransform.offsetMax = new Vector2(-18, -5);
            // Cloned after textObject is configured, so the placeholder inherits its stretch
            // anchors, insets, font size and alignment, and only its text and alpha differ.
            var placeholder = UnityEngine.Object.Instantiate(textObject, inputObject.transform);
            placeholder.name = "Placeholder";
            placeholder.text = "あいことばを入力";
            placeholder.color = new Color(1, 1, 1, .42f);

            _aikotobaInput = inputObject.GetComponent<InputField>();
            _aikotobaInput.targetGraphic = inputImage;
            _aikotobaInput.textComponent = textObject;
            _aikotobaInput.placeholder = placeholder;
            _aikotobaInput.characterLimit = 40;

            // Cloning the back button reuses its look, and RemoveAllListeners clears the runtime
            // listeners on the clone before RedeemAikotoba is attached.
            var receiveButton = UnityEngine.Object.Instantiate(_back, rt);
            receiveButton.name = "AikotobaReceiveButton";
            receiveButton.onClick.RemoveAllListeners();
            var receiveRect = receiveButton.GetComponent<RectTransform>();
            receiveRect.anchorMin = receiveRect.anchorMax = new Vector2(.5f, .5f);
            receiveRect.sizeDelta = new Vector2(190, 70);
            receiveRect.anchoredPosition = new Vector2(250, 24);
            var buttonText = receiveButton.GetComponentInChildren<Text>(true);
            if (buttonText != null) { buttonText.text = "受け取る"; buttonText.fontSize = 27; }
            receiveButton.onClick.AddListener(RedeemAikotoba);
            // ShowAikotobaMessage checks this field, so messages are dropped if the panel was
            // never built.
            _aikotobaMessage = CreateText(textTemplate, rt, "AikotobaMessage", "特定のあいことばで報酬を受け取れます", 23, new Vector2(0, -72), new Vector2(700, 58));
            _aikotobaMessage.color = new Color(1, 1, 1, .82f);
        }

        void RedeemAikotoba()
        {
            // NormalizeCode receives the raw text, or null if there is no input field, and the
            // normalized form is then used for every lookup and for the redeemed record.
            var code = AikotobaRewardDatabase.NormalizeCode(_aikotobaInput?.text);
            if (string.IsNullOrEmpty(code)) { ShowAikotobaMessage("あいことばを入力してください", false); return; }
            // Already-redeemed codes are rejected before the reward table is consulted.
            if (Context.Save.HasRedeemedAikotoba(code)) { ShowAikotobaMessage("このあいことばは受取済みです", false); return; }
            if (Context.StaticData.AikotobaRewards == null ||
                !Context.StaticData.AikotobaRewards.TryGetRewards(code, out var rewards))
            {
                ShowAikotobaMessage("あいことばが違います", false);
                return;
            }

            // The first pass only validates: every reward ID must exist in the item or character
            // table, so a single bad entry grants nothing and leaves the code unredeemed.
            foreach (var reward in rewards)
            {
                if (reward.Type == AikotobaRewardType.Item
                    ? Context.StaticData.Items.GetData(reward.RewardID) == null
                    : Context.StaticData.Characters.GetData(reward.RewardID) == null)
                {
                    Debug.LogError($"あいことば '{code}' の報酬IDが見つかりません: {reward.RewardID}");
                    ShowAikotobaMessage("報酬データに誤りがあります", false);
                    return;
                }
            }

            var received = new System.Collections.Generic.List<string>();
            // The second pass grants. For example, an item reward of count 3 adds 3 of that item
            // and lists "Name×3". A character reward of count 2 adds two separately randomized
            // owned characters but registers the acquisition only once.
            foreach (var reward in rewards)
            {
                if (reward.Type == AikotobaRewardType.Item)
                {
                    var item = Context.StaticData.Items.GetData(reward.RewardID);
                    Context.Save.AddItem(reward.RewardID, reward.Count);
                    received.Add($"{item.Name}×{reward.Count}");
                    continue;
                }

                var character = Context.StaticData.Characters.GetData(reward.RewardID);
                for (var i = 0; i < reward.Count; i++)
                    Context.Save.Current.OwnedCharacters.Add(CharacterStatsFactory.CreateFullyRandomOwnedCharacter(character, character.InitialSkillIDs));
                Context.Save.RegisterCharacterAcquired(character.ID);
                received.Add($"{character.Name}×{reward.Count}");
            }
            // The code is marked only after all grants are applied, and is then saved together
            // with the new items and characters.
            Context.Save.MarkAikotobaRedeemed(code);
            Context.Save.Save("AikotobaRedeemed");
            // Clears the field without firing its change events.
            _aikotobaInput.SetTextWithoutNotify("");
            ShowAikotobaMessage("入手しました：" + string.Join("、", received), true);
        }

        void ShowAikotobaMessage(string message, bool success)
        {
            if (_aikotobaMessage == null) return;
            _aikotobaMessage.text = message;
            // A greenish tint marks success and a reddish tint marks errors.
            _aikotobaMessage.color = success ? new Color(.45f,1,.55f) : new Color(1,.55f,.45f);
        }

        /// <summary>
        /// Clones the template under the parent with centre anchors, so position and size are
        /// offsets from the parent's centre. Alignment is always forced to centre.
        /// </summary>
        static Text CreateText(Text template, Transform parent, string objectName, string content, int fontSize, Vector2 position, Vector2 size)
        {
            var text = UnityEngine.Object.Instantiate(template, parent);
            text.name = objectName;
            text.text = content;
            text.fontSize = fontSize;
            text.alignment = TextAnchor.MiddleCenter;
            text.rectTransform.anchorMin = text.rectTransform.anchorMax = new Vector2(.5f, .5f);
            text.rectTransform.sizeDelta = size;
            text.rectTransform.anchoredPosition = position;
            return text;
        }
    }
}
