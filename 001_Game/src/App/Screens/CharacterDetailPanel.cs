/*
 * Shows one owned character's details and runs the actions offered there: evolving, marking it as
 * a favorite, opening special-skill, status-potential and trait popups, and changing equipment.
 * Awake snapshots the authored popup layout and text styles, then builds missing controls at
 * runtime, many of them by cloning the evolution button or the popup's close button. Show stores
 * the owned save data, static character data and runtime context in fields the handlers read, then
 * fills the labels. One popup object is reused for every view, and each view rearranges rects and
 * fonts and resets what the previous view changed.
 */
using System;
using System.Collections.Generic;
using Game.App.Content;
using Game.App.Save;
using Game.Battle.Skill;
using Game.Character;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Game.App.Screens
{
    /// <summary>
    /// Show must run before the character actions have anything to work on. The handlers that
    /// change or read the character return early while _owned, _data or _context is still null.
    /// </summary>
    public sealed class CharacterDetailPanel : MonoBehaviour
    {
        /// <summary>
        /// _info and _skillGrid are used without null checks in Show and Hide, so both must be
        /// assigned in the Inspector.
        /// </summary>
        [SerializeField] private Game.App.UI.InfoPanelView _info;
        [SerializeField] private Game.App.UI.CharacterSkillGridView _skillGrid;

        /// <summary>
        /// Template for the special-skill, favorite and both confirmation buttons, which are
        /// Instantiate copies of it. When it is unassigned, none of those controls is created and
        /// their Ensure methods return at once.
        /// </summary>
        [SerializeField] private Button _evolutionButton;
        /// <summary>
        /// Set on the first run of EnsureHighQualityEvolutionButtonLabel. A non-null value is also
        /// what stops the TMP label from being built a second time.
        /// </summary>
        private TMPro.TMP_Text _evolutionButtonLabelTmp;
        private GameObject _evolutionConfirmOverlay;
        private Image _evolutionConfirmFace;
        private TMPro.TMP_Text _evolutionConfirmText;
        private Button _specialSkillButton;
        private Button _favoriteButton;

        [SerializeField] private Text _statsText;

        /// <summary>
        /// Each of these texts holds only the value. The reel texts hold "used/capacity", for
        /// example "5/8". The HP, attack, speed and reel texts are also made clickable by
        /// EnsurePotentialValueButtons.
        /// </summary>
        [Header("個別ステータス（ラベルは表側・Textには値のみ入る）")]
        [SerializeField] private Text _descriptionText; // 装備アイテム名ボタン
        [SerializeField] private Text _bodyText;        // 使用しない
        [SerializeField] private Text _levelText;
        [SerializeField] private Text _hpText;
        [SerializeField] private Text _physicalText;
        [SerializeField] private Text _magicText;
        [SerializeField] private Text _speedText;
        [SerializeField] private Text _reel1Text;
        [SerializeField] private Text _reel2Text;
        [SerializeField] private Text _reel3Text;
        [SerializeField] private Text _reel4Text;
        /// <summary>
        /// The trait row is a child of _descriptionText, either found or created at runtime. It
        /// holds the heading text and the clickable trait-name text.
        /// </summary>
        private RectTransform _traitRowRoot;
        private Text _equipmentHeadingText;
        private Button _equipmentNameButton;
        /// <summary>
        /// Each flag makes its one-time font reduction happen once only. The Ensure methods run
        /// again on every Show and would otherwise shrink the font a little more each time.
        /// </summary>
        private bool _equipmentNameFontAdjusted;
        private bool _equipmentHeadingFontAdjusted;
        private Button _equipmentChangeButton;
        private Button _equipmentRemoveButton;
        private Button _equipmentPreviousButton;
        private Button _equipmentNextButton;
        private Button _equipmentSelectionBackButton;
        private Text _equipmentSelectionPageText;
        /// <summary>
        /// Page index into _equipmentOptionItemIDs. That list holds every selectable equipment ID,
        /// while _equipmentOptionButtons holds only EquipmentOptionsPerPage reusable slots whose
        /// labels and handlers are rewritten for each page.
        /// </summary>
        private int _equipmentSelectionPage;
        private const int EquipmentOptionsPerPage = 4;
        private readonly List<Button> _equipmentOptionButtons = new List<Button>();
        private readonly List<string> _equipmentOptionItemIDs = new List<string>();
        /// <summary>
        /// The close button's authored anchoredPosition, captured once. PrepareStandardPopup uses
        /// it to put the button back after the equipment and expanded views have moved it.
        /// </summary>
        private Vector2 _skillPopupCloseDefaultPosition;
        private bool _skillPopupClosePositionCached;
        private Text _traitHeadingText;
        private Text _traitNameText;
        private Button _traitNameButton;
        [SerializeField] private GameObject _skillPopup;
        [SerializeField] private Text _skillPopupName;
        [SerializeField] private Text _skillPopupDesc; // ポップアップの説明
        [SerializeField] private Button _skillPopupClose;
        /// <summary>
        /// TMP texts drawn in place of the legacy popup title and description for TMP-style popups.
        /// The font asset is static, so it is built once and shared by every panel instance.
        /// </summary>
        private TMP_Text _traitPopupNameTmp;
        private TMP_Text _traitPopupDescTmp;
        private static TMP_FontAsset _traitPopupTmpFont;
        private const int SkillPopupDescriptionFontSize = 22;
        /// <summary>
        /// Snapshots of the popup's rects and text styles as authored, taken in Awake before any
        /// method changes them. RestoreInitialEquipmentDetailLayout reapplies them.
        /// </summary>
        private RectTransformSnapshot _initialPopupRect;
        private RectTransformSnapshot _initialPopupNameRect;
        private RectTransformSnapshot _initialPopupDescRect;
        private RectTransformSnapshot _initialPopupCloseRect;
        private bool _initialPopupLayoutCached;
        /// <summary>
        /// Parallel lists: index i of the names and of the descriptions belongs to the same trait.
        /// _traitPopupIndex is -1 when there is no trait, and _traitPopupOpened tells
        /// OpenTraitPopup whether a click should advance to the next trait.
        /// </summary>
        private readonly List<string> _traitPopupNames = new List<string>();
        private readonly List<string> _traitPopupDescriptions = new List<string>();
        private int _traitPopupIndex = -1;
        private bool _traitPopupOpened;
        private TextAppearanceSnapshot _initialPopupNameAppearance;
        private TextAppearanceSnapshot _initialPopupDescAppearance;
        private TextAppearanceSnapshot _initialPopupCloseAppearance;
        private bool _initialPopupTextAppearanceCached;

        /// <summary>
        /// Set by Show. Favorite toggling and evolution change _owned in place before saving.
        /// </summary>
        private OwnedCharacterSaveData _owned;
        private CharacterData _data;
        private GameRuntimeContext _context;

        /// <summary>
        /// EvolutionCompleted is raised after the evolved character is saved and redisplayed.
        /// FavoriteChanged is raised after the save, carrying the new favorite state.
        /// </summary>
        public event Action<OwnedCharacterSaveData, CharacterData> EvolutionCompleted;
        public event Action<OwnedCharacterSaveData, bool> FavoriteChanged;

        /// <summary>
        /// The two Cache calls come first so the snapshots record the popup as authored, before
        /// ConfigureSkillPopupDescription and the popup builders change it.
        /// EnsureEquipmentNameButton runs before EnsureTraitRowUI, so the trait texts copy the
        /// already reduced description font. The special-skill and favorite clones are made before
        /// the TMP label exists, so they lack it. The confirmation buttons are cloned afterwards
        /// and include it.
        /// </summary>
        private void Awake()
        {
            CacheInitialPopupTextAppearance();
            CacheInitialPopupLayout();
            EnsureEquipmentHeading();
            EnsureEquipmentNameButton();
            EnsureEquipmentPopupUI();

            EnsureTraitRowUI();
            EnsureSpecialSkillButton();
            EnsureFavoriteButton();
            EnsureHighQualityEvolutionButtonLabel();
            EnsureEvolutionConfirmationUI();
            EnsurePotentialValueButtons();

            ConfigureSkillPopupDescription();

            // The popup starts hidden. The close listener is added after EnsureEquipmentPopupUI
            // has cloned the close button, and each clone clears its listeners and adds its own
            // handler.
            if (_skillPopup != null)
            {
                _skillPopup.SetActive(false);
            }

            if (_skillPopupClose != null)
            {
                _skillPopupClose.onClick.AddListener(CloseSkillPopup);
            }
        }

        /// <summary>
        /// Replaces the button's legacy Text label with a TextMeshPro label stretched over the
        /// whole button. The legacy Text is only deactivated, not destroyed. Buttons cloned from
        /// _evolutionButton after this carry the TMP label, and that is how
        /// CreateEvolutionConfirmationButton finds a TMP_Text to relabel.
        /// </summary>
        private void EnsureHighQualityEvolutionButtonLabel()
        {
            if (_evolutionButton == null || _evolutionButtonLabelTmp != null)
            {
                return;
            }

            Text originalText = _evolutionButton.GetComponentInChildren<Text>(true);
            if (originalText != null)
            {
                originalText.gameObject.SetActive(false);
            }

            GameObject labelObject = new GameObject("EvolutionButtonLabelTMP", typeof(RectTransform), typeof(TextMeshProUGUI));
            labelObject.transform.SetParent(_evolutionButton.transform, false);
            _evolutionButtonLabelTmp = labelObject.GetComponent<TextMeshProUGUI>();
            _evolutionButtonLabelTmp.text = "進化する";
            _evolutionButtonLabelTmp.font = GetTraitPopupTmpFont();
            _evolutionButtonLabelTmp.fontSize = 17f;
            _evolutionButtonLabelTmp.fontStyle = FontStyles.Normal;
            _evolutionButtonLabelTmp.color = new Color32(50, 50, 50, 255);
            _evolutionButtonLabelTmp.alignment = TextAlignmentOptions.Center;
            _evolutionButtonLabelTmp.textWrappingMode = TextWrappingModes.NoWrap;
            _evolutionButtonLabelTmp.overflowMode = TextOverflowModes.Ellipsis;
            _evolutionButtonLabelTmp.raycastTarget = false;
            var rect = _evolutionButtonLabelTmp.rectTransform;
            // Anchors from zero to one with zero offsets make the label fill the button's rect
            // exactly, whatever size the button is.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Stores the three references, closes any open popup or confirmation, then rebuilds every
        /// label from the owned stats and static data. Evolution also calls this with the evolved
        /// data, so each step here replaces listeners or subscriptions rather than adding to them.
        /// </summary>
        public void Show(OwnedCharacterSaveData owned, CharacterData data, GameRuntimeContext context, bool playVoice)
        {
            _owned = owned;
            _data = data;
            _context = context;

            CloseSkillPopup();
            HideEvolutionConfirmation();

            // An EvolutionLevel of zero or less means there is no level requirement. For example,
            // with EvolutionLevel 20 a level 19 character hides the button and a level 20 one
            // shows it. Evolution checks the same condition again before acting.
            if (_evolutionButton != null)
            {
                bool canEvolution =
                    data.CanEvolution &&
                    (data.EvolutionLevel <= 0 || owned.Stats.Level >= data.EvolutionLevel);

                _evolutionButton.gameObject.SetActive(canEvolution);
                // Clearing before adding keeps exactly one listener, no matter how many times Show
                // runs.
                _evolutionButton.onClick.RemoveAllListeners();
                _evolutionButton.onClick.AddListener(ShowEvolutionConfirmation);
            }

            _info.Show(
                data.Name,
                "",
                ResourceSpriteProvider.CharacterIllust(data.ID),
                false
            );
            // Placed after _info.Show has set up the illustration, because the button's position
            // is computed from the preview image's current rect.
            PositionEvolutionButtonBelowIllustration();

            SetText(_levelText, $"{owned.Stats.Level}");
            SetText(_hpText, $"{owned.Stats.HpMax}");
            SetText(_physicalText, $"{owned.Stats.PhysicalAttack}");
            SetText(_magicText, $"{owned.Stats.MagicAttack}");
            SetText(_speedText, $"{owned.Stats.Speed}");
            // Each reel shows the summed cost of the skills in its slots against its capacity. For
            // example, skills costing 2 and 3 on reel 1 with capacity 8 read "5/8".
            SetText(_reel1Text, $"{GetReelUsedCost(1)}/{owned.Stats.Reel1SlotCapacity}");
            SetText(_reel2Text, $"{GetReelUsedCost(2)}/{owned.Stats.Reel2SlotCapacity}");
            SetText(_reel3Text, $"{GetReelUsedCost(3)}/{owned.Stats.Reel3SlotCapacity}");
            SetText(_reel4Text, $"{GetReelUsedCost(4)}/{owned.Stats.Reel4SlotCapacity}");

            // These repeat Awake's work, and their guards keep repeat calls cheap.
            // EnsureEquipmentNameButton now makes the name clickable, because _owned and _context
            // are set at this point, which they were not in Awake.
            EnsureEquipmentHeading();
            EnsureEquipmentNameButton();
            RefreshEquipmentNameLabel();
            SetText(_bodyText, "");

            EnsureTraitRowUI();
            RefreshTraitRow(data, context);

            if (_statsText != null)
            {
                _statsText.text = "";
            }

            // Unsubscribing first means repeated Show calls leave a single handler, so one click
            // opens the popup once.
            _skillGrid.OnSkillClicked -= OpenSkillPopup;
            _skillGrid.OnSkillClicked += OpenSkillPopup;
            _skillGrid.Show(owned.SkillIDs, context.StaticData.Skills);
            RefreshSpecialSkillButton();
            RefreshFavoriteButton();

            if (playVoice)
            {
                CharacterVoicePlayer.Play(
                    data.ID,
                    ResourceVoiceProvider.VoiceKind.Menu,
                    CharacterVoicePlayer.DefaultVolume
                );
            }
        }

        /// <summary>
        /// Blanks every value text and hides the trait row and the generated buttons, then closes
        /// the popup and confirmation. The stored _owned, _data and _context fields are left as
        /// they are.
        /// </summary>
        public void Hide()
        {
            _info.Hide();

            SetText(_statsText, "");
            SetText(_descriptionText, "");
            // The equipment name is disabled rather than hidden, so its blank label stays in
            // place.
            if (_equipmentNameButton != null)
            {
                _equipmentNameButton.interactable = false;
            }
            SetText(_bodyText, "");
            SetText(_levelText, "");
            SetText(_hpText, "");
            SetText(_physicalText, "");
            SetText(_magicText, "");
            SetText(_speedText, "");
            SetText(_reel1Text, "");
            SetText(_reel2Text, "");
            SetText(_reel3Text, "");
            SetText(_reel4Text, "");

            if (_traitRowRoot != null)
            {
                _traitRowRoot.gameObject.SetActive(false);
            }

            if (_evolutionButton != null)
            {
                _evolutionButton.gameObject.SetActive(false);
            }

            if (_specialSkillButton != null)
            {
                _specialSkillButton.gameObject.SetActive(false);
            }

            if (_favoriteButton != null)
            {
                _favoriteButton.gameObject.SetActive(false);
            }

            CloseSkillPopup();
            HideEvolutionConfirmation();
        }

        /// <summary>
        /// Moves the evolution button under the illustration's parent and gives it a fixed 140×30
        /// size with a top-centre pivot. The illustration's bottom centre is converted from its
        /// local rect to world space and then into the parent's space. The button's top edge sits
        /// 22 units above that point, so with a height of 30 it overlaps the illustration by 22 and
        /// extends 8 below it.
        /// </summary>
        private void PositionEvolutionButtonBelowIllustration()
        {
            if (_evolutionButton == null || _info?.PreviewImage == null)
            {
                return;
            }

            RectTransform illustrationRect = _info.PreviewImage.rectTransform;
            RectTransform buttonRect = _evolutionButton.GetComponent<RectTransform>();
            RectTransform parentRect = illustrationRect.parent as RectTransform;
            if (buttonRect == null || parentRect == null)
            {
                return;
            }

            // SetParent with worldPositionStays false keeps the local values, and all of them are
            // overwritten below anyway.
            buttonRect.SetParent(parentRect, false);
            buttonRect.anchorMin = new Vector2(0.5f, 0.5f);
            buttonRect.anchorMax = new Vector2(0.5f, 0.5f);
            buttonRect.pivot = new Vector2(0.5f, 1f);
            buttonRect.localScale = Vector3.one;
            buttonRect.sizeDelta = new Vector2(140f, 30f);

            Vector3 worldBottomCenter = illustrationRect.TransformPoint(
                new Vector3(illustrationRect.rect.center.x, illustrationRect.rect.yMin, 0f));
            Vector3 localBottomCenter = parentRect.InverseTransformPoint(worldBottomCenter);
            buttonRect.localPosition = new Vector3(
                localBottomCenter.x,
                localBottomCenter.y + 22f,
                0f
            );
        }

        /// <summary>
        /// Builds, once, a full-screen dimming overlay parented to this panel, holding a question
        /// text, the destination character's face and Yes/No buttons. The overlay image is a
        /// raycast target, so while it is active it catches clicks meant for the panel beneath. It
        /// is left inactive, and ShowEvolutionConfirmation fills and shows it.
        /// </summary>
        private void EnsureEvolutionConfirmationUI()
        {
            if (_evolutionConfirmOverlay != null || _evolutionButton == null)
            {
                return;
            }

            _evolutionConfirmOverlay = new GameObject(
                "EvolutionConfirmationOverlay",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image)
            );
            _evolutionConfirmOverlay.transform.SetParent(transform, false);

            RectTransform overlayRect = _evolutionConfirmOverlay.GetComponent<RectTransform>();
            overlayRect.anchorMin = Vector2.zero;
            overlayRect.anchorMax = Vector2.one;
            overlayRect.offsetMin = Vector2.zero;
            overlayRect.offsetMax = Vector2.zero;

            Image overlayImage = _evolutionConfirmOverlay.GetComponent<Image>();
            overlayImage.color = new Color(0f, 0f, 0f, 0.88f);
            overlayImage.raycastTarget = true;

            GameObject textObject = new GameObject(
                "EvolutionConfirmationText",
                typeof(RectTransform),
                typeof(TextMeshProUGUI)
            );
            textObject.transform.SetParent(_evolutionConfirmOverlay.transform, false);
            _evolutionConfirmText = textObject.GetComponent<TextMeshProUGUI>();
            _evolutionConfirmText.font = GetTraitPopupTmpFont();
            _evolutionConfirmText.fontSize = 22f;
            _evolutionConfirmText.fontStyle = FontStyles.Bold;
            _evolutionConfirmText.color = Color.white;
            _evolutionConfirmText.alignment = TextAlignmentOptions.Center;
            _evolutionConfirmText.raycastTarget = false;
            RectTransform textRect = _evolutionConfirmText.rectTransform;
            textRect.anchorMin = new Vector2(0.5f, 0.5f);
            textRect.anchorMax = new Vector2(0.5f, 0.5f);
            textRect.sizeDelta = new Vector2(520f, 80f);
            textRect.anchoredPosition = new Vector2(0f, 180f);

            GameObject faceObject = new GameObject(
                "EvolutionDestinationFace",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image)
            );
            faceObject.transform.SetParent(_evolutionConfirmOverlay.transform, false);
            _evolutionConfirmFace = faceObject.GetComponent<Image>();
            _evolutionConfirmFace.preserveAspect = true;
            _evolutionConfirmFace.raycastTarget = false;
            RectTransform faceRect = _evolutionConfirmFace.rectTransform;
            faceRect.anchorMin = new Vector2(0.5f, 0.5f);
            faceRect.anchorMax = new Vector2(0.5f, 0.5f);
            faceRect.sizeDelta = new Vector2(220f, 220f);
            // Vertical stack around the overlay centre: the text spans y 140 to 220, the face
            // spans −90 to 130, and the 48-tall buttons at y −145 span −169 to −121, so none of
            // them overlap.
            faceRect.anchoredPosition = new Vector2(0f, 20f);

            CreateEvolutionConfirmationButton(
                "EvolutionConfirmYes",
                "はい",
                new Vector2(-100f, -145f),
                ConfirmEvolution);
            CreateEvolutionConfirmationButton(
                "EvolutionConfirmNo",
                "いいえ",
                new Vector2(100f, -145f),
                HideEvolutionConfirmation);

            _evolutionConfirmOverlay.SetActive(false);
        }

        /// <summary>
        /// Clones the evolution button so the choices share its look, then replaces its listeners
        /// and its TMP label text. Instantiate copies the template's active state, which Show may
        /// have set to false, so the clone is activated explicitly.
        /// </summary>
        private void CreateEvolutionConfirmationButton(
            string objectName,
            string labelText,
            Vector2 position,
            UnityEngine.Events.UnityAction onClick)
        {
            Button button = Instantiate(_evolutionButton, _evolutionConfirmOverlay.transform);
            button.name = objectName;
            button.gameObject.SetActive(true);
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(onClick);

            TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
            if (label != null)
            {
                label.text = labelText;
            }

            RectTransform rect = button.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(170f, 48f);
            rect.localScale = Vector3.one;
        }

        /// <summary>
        /// Looks up the evolution target by EvolutionCharacterID and asks for confirmation using
        /// its name and face. The level requirement is not checked here. Show only makes the button
        /// visible when the requirement is met, and Evolution checks it again.
        /// </summary>
        private void ShowEvolutionConfirmation()
        {
            if (_owned == null || _data == null || _context == null || !_data.CanEvolution)
            {
                return;
            }

            CharacterData evolved = _context.StaticData.Characters.GetRequiredData(_data.EvolutionCharacterID);
            // Builds the overlay here if Awake did not. When the overlay already exists, the call
            // returns at once.
            EnsureEvolutionConfirmationUI();
            _evolutionConfirmText.text = evolved.Name + "に進化しますか？";
            _evolutionConfirmFace.sprite = ResourceSpriteProvider.CharacterFace(evolved.ID);
            // The face Image is disabled when no sprite is found, because an Image without a
            // sprite draws a plain rectangle.
            _evolutionConfirmFace.enabled = _evolutionConfirmFace.sprite != null;
            _evolutionConfirmOverlay.SetActive(true);
            // Making the overlay the last sibling draws it over everything else under this panel,
            // including a popup opened before it.
            _evolutionConfirmOverlay.transform.SetAsLastSibling();
        }

        private void HideEvolutionConfirmation()
        {
            if (_evolutionConfirmOverlay != null)
            {
                _evolutionConfirmOverlay.SetActive(false);
            }
        }

        /// <summary>
        /// Hides the overlay before evolving. Evolution also hides it through Show, but its
        /// early-return paths would otherwise leave it open.
        /// </summary>
        private void ConfirmEvolution()
        {
            HideEvolutionConfirmation();
            Evolution();
        }

        /// <summary>
        /// Clones the evolution button beside it as an icon button that opens the special-skill
        /// popup. The legacy label is hidden. When the icon texture loads, a sprite is built over
        /// the whole texture with a centre pivot and 100 pixels per unit. The button is created
        /// hidden, and RefreshSpecialSkillButton decides visibility per character.
        /// </summary>
        private void EnsureSpecialSkillButton()
        {
            if (_specialSkillButton != null || _evolutionButton == null)
            {
                return;
            }

            _specialSkillButton = Instantiate(_evolutionButton, _evolutionButton.transform.parent);
            _specialSkillButton.name = "SpecialSkillDetailButton";
            _specialSkillButton.onClick.RemoveAllListeners();
            _specialSkillButton.onClick.AddListener(OpenSpecialSkillPopup);

            RectTransform rect = _specialSkillButton.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.localScale = Vector3.one;
            rect.sizeDelta = new Vector2(110f, 32f);

            Text buttonText = _specialSkillButton.GetComponentInChildren<Text>(true);
            if (buttonText != null)
            {
                buttonText.gameObject.SetActive(false);
            }

            Texture2D icon = Resources.Load<Texture2D>("GameApp/UI/SpecialSkillButton");
            Image image = _specialSkillButton.GetComponent<Image>();
            if (icon != null && image != null)
            {
                image.sprite = Sprite.Create(
                    icon,
                    new Rect(0f, 0f, icon.width, icon.height),
                    new Vector2(0.5f, 0.5f),
                    100f);
                image.type = Image.Type.Simple;
                image.preserveAspect = true;
                image.color = Color.white;
            }

            PositionSpecialSkillButton();
            _specialSkillButton.gameObject.SetActive(false);
        }

        /// <summary>
        /// Puts the button's pivot on the top centre of the level text in world space, then shifts
        /// it by (−8, 17) in its parent's local units. This places it 17 units up and 8 units left
        /// of that point. It is recomputed on every refresh, not only when the button is created.
        /// </summary>
        private void PositionSpecialSkillButton()
        {
            if (_specialSkillButton == null || _levelText == null)
            {
                return;
            }

            RectTransform rect = _specialSkillButton.GetComponent<RectTransform>();
            rect.sizeDelta = new Vector2(110f, 32f);

            RectTransform levelRect = _levelText.rectTransform;
            Vector3 buttonPosition = levelRect.TransformPoint(
                new Vector3(levelRect.rect.center.x, levelRect.rect.yMax, 0f));
            rect.position = buttonPosition;
            rect.anchoredPosition += new Vector2(-8f, 17f);
        }

        /// <summary>
        /// Visible only when the character names a special skill and the skill table contains it. A
        /// blank or unknown ID hides the button.
        /// </summary>
        private void RefreshSpecialSkillButton()
        {
            EnsureSpecialSkillButton();
            if (_specialSkillButton == null)
            {
                return;
            }

            bool canUseSpecialSkill =
                _data != null &&
                _context != null &&
                !string.IsNullOrWhiteSpace(_data.SpecialSkillID) &&
                _context.StaticData.Skills.GetData(_data.SpecialSkillID) != null;

            PositionSpecialSkillButton();
            _specialSkillButton.gameObject.SetActive(canUseSpecialSkill);
        }

        /// <summary>
        /// Rechecks the visibility conditions because it reads the skill again. The title prefixes
        /// the skill's SlotName, and the body comes from BuildSpecialSkillDescription using the
        /// character's dice cost.
        /// </summary>
        private void OpenSpecialSkillPopup()
        {
            if (_data == null || _context == null || string.IsNullOrWhiteSpace(_data.SpecialSkillID))
            {
                return;
            }

            SkillData skill = _context.StaticData.Skills.GetData(_data.SpecialSkillID);
            if (skill == null)
            {
                return;
            }

            OpenSkillPopup("必殺技：" + skill.SlotName, BuildSpecialSkillDescription(skill, _data.SpecialSkillDiceCost));
        }

        /// <summary>
        /// Clones the evolution button as a small 30×24 star toggle. Unlike the special-skill
        /// clone, it keeps and restyles the legacy Text, which RefreshFavoriteButton fills with a
        /// filled or hollow star. An Outline already on the label is reused, so only one is ever
        /// present.
        /// </summary>
        private void EnsureFavoriteButton()
        {
            if (_favoriteButton != null || _evolutionButton == null)
            {
                return;
            }

            _favoriteButton = Instantiate(_evolutionButton, _evolutionButton.transform.parent);
            _favoriteButton.name = "FavoriteCharacterButton";
            _favoriteButton.onClick.RemoveAllListeners();
            _favoriteButton.onClick.AddListener(ToggleFavorite);

            RectTransform rect = _favoriteButton.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.localScale = Vector3.one;
            rect.sizeDelta = new Vector2(30f, 24f);

            Text label = _favoriteButton.GetComponentInChildren<Text>(true);
            if (label != null)
            {
                label.gameObject.SetActive(true);
                label.fontSize = SkillPopupDescriptionFontSize;
                label.resizeTextForBestFit = false;
                label.alignment = TextAnchor.MiddleCenter;
                label.alignByGeometry = true;
                Outline labelOutline = label.GetComponent<Outline>();
                if (labelOutline == null)
                {
                    labelOutline = label.gameObject.AddComponent<Outline>();
                }
                labelOutline.effectColor = new Color(0f, 0f, 0f, 0.35f);
                labelOutline.effectDistance = new Vector2(0.5f, -0.5f);
            }

            PositionFavoriteButton();
            _favoriteButton.gameObject.SetActive(false);
        }

        /// <summary>
        /// Uses the same anchor point as the special-skill button, the top centre of the level
        /// text, but shifts 74 units left instead of 8, so the two sit side by side.
        /// </summary>
        private void PositionFavoriteButton()
        {
            if (_favoriteButton == null || _levelText == null)
            {
                return;
            }

            RectTransform rect = _favoriteButton.GetComponent<RectTransform>();
            RectTransform levelRect = _levelText.rectTransform;
            Vector3 destination = levelRect.TransformPoint(
                new Vector3(levelRect.rect.center.x, levelRect.rect.yMax, 0f));
            rect.position = destination;
            rect.anchoredPosition += new Vector2(-74f, 17f);
        }

        /// <summary>
        /// The favorite state is the owned character's IsLocked flag. Locked shows ★ on an
        /// orange-gold background, and unlocked shows ☆ on grey. The button stays hidden until Show
        /// has supplied a character and a context.
        /// </summary>
        private void RefreshFavoriteButton()
        {
            EnsureFavoriteButton();
            if (_favoriteButton == null)
            {
                return;
            }

            bool visible = _owned != null && _context != null;
            PositionFavoriteButton();
            _favoriteButton.gameObject.SetActive(visible);

            if (!visible)
            {
                return;
            }

            Text label = _favoriteButton.GetComponentInChildren<Text>(true);
            if (label != null)
            {
                label.text = _owned.IsLocked ? "★" : "☆";
            }

            Image image = _favoriteButton.targetGraphic as Image;
            if (image != null)
            {
                image.color = _owned.IsLocked
                    ? new Color(1f, 0.72f, 0.16f, 1f)
                    : new Color(0.42f, 0.42f, 0.46f, 1f);
            }
        }

        /// <summary>
        /// Flips IsLocked, saves at once with a reason tag, and redraws the star. It then raises
        /// FavoriteChanged with the new value, so listeners see the state that was saved.
        /// </summary>
        private void ToggleFavorite()
        {
            if (_owned == null || _context == null)
            {
                return;
            }

            bool shouldBeFavorite = !_owned.IsLocked;
            _owned.SetLocked(shouldBeFavorite);
            _context.Save.Save("FavoriteCharacterChanged");
            RefreshFavoriteButton();
            FavoriteChanged?.Invoke(_owned, shouldBeFavorite);
        }

        /// <summary>
        /// Writes one line for the dice cost, an optional effect line from the trimmed description,
        /// and one line per damage or heal effect. Other effect types add nothing. Multipliers use
        /// the invariant culture with up to two decimals. For example, cost 12, a magic damage
        /// effect ×1.5 executed 3 times and a heal ×2 give "必要な累計ダイス：12", "威力：魔法 ×1.5 × 3回" and
        /// "回復力：×2".
        /// </summary>
        private static string BuildSpecialSkillDescription(SkillData skill, int diceCost)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.AppendLine($"必要な累計ダイス：{diceCost}");
            if (!string.IsNullOrWhiteSpace(skill.Description))
            {
                builder.Append("効果：");
                builder.AppendLine(skill.Description.Trim());
            }

            for (int i = 0; i < skill.Effects.Count; i++)
            {
                switch (skill.Effects[i])
                {
                    case DamageSkillEffectData damage:
                        string attackName = damage.AttackType == AttackType.Magic ? "魔法" : "物理";
                        builder.Append("威力：" + attackName + " ×" +
                                       damage.Multiplier.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
                        // The repeat count is added only to damage lines, and only when the skill
                        // executes more than once.
                        if (skill.ExecutionCount > 1)
                        {
                            builder.Append($" × {skill.ExecutionCount}回");
                        }
                        builder.AppendLine();
                        break;
                    case HealSkillEffectData heal:
                        builder.AppendLine("回復力：×" +
                                           heal.Multiplier.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
                        break;
                }
            }

            // TrimEnd removes the newline left by the last AppendLine, so the popup text has no
            // trailing blank line.
            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// Null-tolerant setter: a missing Text field is skipped, and a null value is shown as
        /// empty text.
        /// </summary>
        private static void SetText(Text t, string value)
        {
            if (t != null)
            {
                t.text = value ?? "";
            }
        }

        /// <summary>
        /// Makes each HP, attack, speed and reel value text clickable, each opening its own
        /// potential popup. The level text is not included.
        /// </summary>
        private void EnsurePotentialValueButtons()
        {
            ConfigurePotentialValueButton(_hpText, OpenHpPotential);
            ConfigurePotentialValueButton(_physicalText, OpenPhysicalPotential);
            ConfigurePotentialValueButton(_magicText, OpenMagicPotential);
            ConfigurePotentialValueButton(_speedText, OpenSpeedPotential);
            ConfigurePotentialValueButton(_reel1Text, OpenReel1Potential);
            ConfigurePotentialValueButton(_reel2Text, OpenReel2Potential);
            ConfigurePotentialValueButton(_reel3Text, OpenReel3Potential);
            ConfigurePotentialValueButton(_reel4Text, OpenReel4Potential);
        }

        /// <summary>
        /// Reuses a Button already on the text or adds one, and makes the text receive raycasts so
        /// clicks reach it. No transition is used, so the number's colour does not change on hover
        /// or press. Listeners are cleared first, so repeated calls do not stack handlers.
        /// </summary>
        private static void ConfigurePotentialValueButton(Text text, UnityEngine.Events.UnityAction onClick)
        {
            if (text == null)
            {
                return;
            }

            text.raycastTarget = true;
            Button button = text.GetComponent<Button>();
            if (button == null)
            {
                button = text.gameObject.AddComponent<Button>();
            }
            button.targetGraphic = text;
            button.transition = Selectable.Transition.None;
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(onClick);
        }

        /// <summary>
        /// The last argument selects the growth setting and potential rate inside
        /// OpenStatusPotential, and the values used are 1, 2, 3 and 5. A missing owned character or
        /// data yields 0 and a default range, and OpenStatusPotential then returns without showing
        /// anything.
        /// </summary>
        private void OpenHpPotential() => OpenStatusPotential("HP", _owned?.Stats.HpMax ?? 0, _data?.Hp ?? default, 1);
        private void OpenPhysicalPotential() => OpenStatusPotential("物理攻撃", _owned?.Stats.PhysicalAttack ?? 0, _data?.PhysicalAttack ?? default, 2);
        private void OpenMagicPotential() => OpenStatusPotential("魔法攻撃", _owned?.Stats.MagicAttack ?? 0, _data?.MagicAttack ?? default, 3);
        private void OpenSpeedPotential() => OpenStatusPotential("素早さ", _owned?.Stats.Speed ?? 0, _data?.Speed ?? default, 5);

        /// <summary>
        /// Computes the stat's range at the current level and at LevelMax from the character's
        /// initial range and a fresh CharacterLevelUpSettings. EnsurePotentialRates receives the
        /// current-level ranges of all four stats before the stored rate is read. The Lv30 value is
        /// level30Range evaluated at that rate. The rate is passed as fixed, so the grade comes
        /// from the stored rate, not from where the current value falls. An unrecognised selector
        /// gets a default growth and a rate of 1.
        /// </summary>
        private void OpenStatusPotential(string statusName, int currentValue, CharacterStatRange initialRange, int statusSalt)
        {
            if (_owned == null || _data == null)
            {
                return;
            }

            CharacterLevelUpSettings levelUpSettings = new CharacterLevelUpSettings();
            CharacterGrowthRange growth = statusSalt switch
            {
                1 => levelUpSettings.HpGrowth,
                2 => levelUpSettings.PhysicalAttackGrowth,
                3 => levelUpSettings.MagicAttackGrowth,
                5 => levelUpSettings.SpeedGrowth,
                _ => default,
            };
            CharacterStatRange currentRange =
                CharacterLevelUpCalculator.GetStatusRangeAtLevel(initialRange, growth, _owned.Stats.Level);
            CharacterStatRange level30Range =
                CharacterLevelUpCalculator.GetStatusRangeAtLevel(initialRange, growth, CharacterStatsConstants.LevelMax);

            _owned.Stats.EnsurePotentialRates(
                CharacterLevelUpCalculator.GetStatusRangeAtLevel(
                    _data.Hp,
                    levelUpSettings.HpGrowth,
                    _owned.Stats.Level),
                CharacterLevelUpCalculator.GetStatusRangeAtLevel(
                    _data.PhysicalAttack,
                    levelUpSettings.PhysicalAttackGrowth,
                    _owned.Stats.Level),
                CharacterLevelUpCalculator.GetStatusRangeAtLevel(
                    _data.MagicAttack,
                    levelUpSettings.MagicAttackGrowth,
                    _owned.Stats.Level),
                CharacterLevelUpCalculator.GetStatusRangeAtLevel(
                    _data.Speed,
                    levelUpSettings.SpeedGrowth,
                    _owned.Stats.Level));
            float potentialRate = statusSalt switch
            {
                1 => _owned.Stats.HpPotentialRate,
                2 => _owned.Stats.PhysicalPotentialRate,
                3 => _owned.Stats.MagicPotentialRate,
                5 => _owned.Stats.SpeedPotentialRate,
                _ => 1f,
            };
            int level30Value = level30Range.Evaluate(potentialRate);
            OpenPotentialPopup(
                statusName,
                currentValue,
                currentRange.Min,
                currentRange.Max,
                level30Value,
                level30Range.Min,
                level30Range.Max,
                _owned.Stats.Level,
                potentialRate);
        }
        /// <summary>
        /// Reel capacities have no growth. The popup compares the value with the character's fixed
        /// min and max and gets no level-30 arguments, so the Lv30 line repeats the clamped value
        /// and range, and the level shown is the default 1.
        /// </summary>
        private void OpenReel1Potential() => OpenPotentialPopup("1R キャパシティ", _owned?.Stats.Reel1SlotCapacity ?? 0, _data?.Reel1SlotCapacityMin ?? 0, _data?.Reel1SlotCapacityMax ?? 0);
        private void OpenReel2Potential() => OpenPotentialPopup("2R キャパシティ", _owned?.Stats.Reel2SlotCapacity ?? 0, _data?.Reel2SlotCapacityMin ?? 0, _data?.Reel2SlotCapacityMax ?? 0);
        private void OpenReel3Potential() => OpenPotentialPopup("3R キャパシティ", _owned?.Stats.Reel3SlotCapacity ?? 0, _data?.Reel3SlotCapacityMin ?? 0, _data?.Reel3SlotCapacityMax ?? 0);
        private void OpenReel4Potential() => OpenPotentialPopup("4R キャパシティ", _owned?.Stats.Reel4SlotCapacity ?? 0, _data?.Reel4SlotCapacityMin ?? 0, _data?.Reel4SlotCapacityMax ?? 0);

        /// <summary>
        /// Grades a value within a range and shows it in the shared popup. Swapped bounds are
        /// reordered and the value is clamped into them. Without a fixed rate, the rate is the
        /// value's position in the range, or 1 when the range is a single value. A maxValue of zero
        /// or less shows nothing.
        /// </summary>
        private void OpenPotentialPopup(
            string statusName,
            int individualValue,
            int minValue,
            int maxValue,
            int? level30Value = null,
            int? level30Low = null,
            int? level30High = null,
            int displayedLevel = 1,
            float? fixedPotentialRate = null)
        {
            if (_owned == null || _data == null || maxValue <= 0)
            {
                return;
            }

            int low = Mathf.Min(minValue, maxValue);
            int high = Mathf.Max(minValue, maxValue);
            int value = Mathf.Clamp(individualValue, low, high);
            float rate = fixedPotentialRate.HasValue
                ? Mathf.Clamp01(fixedPotentialRate.Value)
                : high == low
                    ? 1f
                    : Mathf.InverseLerp(low, high, value);
            bool isMaximum = fixedPotentialRate.HasValue ? rate >= 0.99995f : value >= high;
            // Grades: below 0.25 is BRONZE, below 0.5 SILVER, below 0.75 GOLD, and PLATINUM
            // otherwise. The maximum is shown as PLATINUM 100%. With range 10–20, value 15 gives
            // rate 0.5 and reads GOLD 50%, while value 20 reads PLATINUM 100%. A percent that is
            // not the maximum is capped at 99, so a fixed rate of 0.998, which rounds to 100,
            // shows 99%.
            string quality = isMaximum
                ? "PLATINUM"
                : rate < 0.25f
                    ? "BRONZE"
                    : rate < 0.5f
                        ? "SILVER"
                        : rate < 0.75f
                            ? "GOLD"
                            : "PLATINUM";
            int percent = isMaximum ? 100 : Mathf.Min(99, Mathf.RoundToInt(rate * 100f));
            string expectedRange = $"{low}～{high}";
            // Level-30 bounds fall back to the current range when they are not given, and the
            // level-30 value is clamped into them.
            int lv30Low = level30Low ?? low;
            int lv30High = level30High ?? high;
            int lv30Unclamped = level30Value ?? value;
            int lv30 = Mathf.Clamp(lv30Unclamped, lv30Low, lv30High);
            string expectedLv30 = $"{lv30}（{lv30Low}～{lv30High}）";
            string header = $"{quality}  {percent}%\n" +
                            $"Lv{displayedLevel}時 ：{value}（{expectedRange}）\n" +
                            $"Lv30時：{expectedLv30}";

            // Opens with the TMP texts shown. Both the legacy and TMP descriptions are then
            // switched to a fixed 24-point, middle-left layout for the three-line header. These
            // lines must come after OpenSkillPopup, which has just applied the normal description
            // style.
            OpenSkillPopup(statusName + " の個体値", header, useRecipeStyleText: true);
            if (_skillPopupDesc != null)
            {
                _skillPopupDesc.resizeTextForBestFit = false;
                _skillPopupDesc.fontSize = 24;
                _skillPopupDesc.lineSpacing = 1.05f;
                _skillPopupDesc.alignment = TextAnchor.MiddleLeft;
            }

            if (_traitPopupDescTmp != null)
            {
                _traitPopupDescTmp.enableAutoSizing = false;
                _traitPopupDescTmp.fontSize = 24f;
                _traitPopupDescTmp.lineSpacing = 1.05f;
                _traitPopupDescTmp.alignment = TextAlignmentOptions.MidlineLeft;
            }
        }

        /// <summary>
        /// Finds the label reading "説明" closest to the description text and turns it into the "装備"
        /// heading. The score is vertical distance ×10 plus horizontal distance, with 10000 added
        /// for labels to the right. A label 40 units left at the same height scores 40, while one 5
        /// units higher and 40 left scores 90. Once renamed, the label no longer matches, so the
        /// cached field is what keeps it.
        /// </summary>
        private void EnsureEquipmentHeading()
        {
            if (_equipmentHeadingText != null)
            {
                _equipmentHeadingText.text = "装備";
                return;
            }

            if (_descriptionText == null)
            {
                return;
            }

            Text[] texts = GetComponentsInChildren<Text>(true);
            Text candidate = null;
            float bestScore = float.MaxValue;
            Vector3 descriptionPosition = _descriptionText.rectTransform.position;
            for (int i = 0; i < texts.Length; i++)
            {
                Text text = texts[i];
                if (text == null || text == _descriptionText)
                {
                    continue;
                }

                if (!string.Equals(text.text?.Trim(), "説明", StringComparison.Ordinal))
                {
                    continue;
                }

                Vector3 offset = text.rectTransform.position - descriptionPosition;
                float score = Mathf.Abs(offset.y) * 10f + Mathf.Abs(offset.x);
                if (offset.x > 0f)
                {
                    score += 10000f;
                }
                if (score >= bestScore)
                {
                    continue;
                }

                candidate = text;
                bestScore = score;
            }

            _equipmentHeadingText = candidate;
            if (_equipmentHeadingText != null)
            {
                _equipmentHeadingText.text = "装備";
                if (!_equipmentHeadingFontAdjusted)
                {
                    // The size is reduced by 2 but not below 18, and the flag stops a second
                    // reduction on later Show calls.
                    _equipmentHeadingText.fontSize = Mathf.Max(18, _equipmentHeadingText.fontSize - 2);
                    _equipmentHeadingFontAdjusted = true;
                }
            }
        }

        /// <summary>
        /// Turns the description text, which shows the equipped item's name, into a button that
        /// opens the equipment popup. The one-time change lowers the size by 4, but not below 18,
        /// then lets best-fit go down to 16. A size of 26 therefore becomes best-fit 16–22. The
        /// colour block is set only when the button is first found or added, but the listeners are
        /// reset on every call.
        /// </summary>
        private void EnsureEquipmentNameButton()
        {
            if (_descriptionText == null)
            {
                return;
            }

            if (!_equipmentNameFontAdjusted)
            {
                // Fit unusually long equipment names within the existing box while
                // keeping the normal horizontal form. Never squeeze horizontally.
                _descriptionText.fontSize = Mathf.Max(18, _descriptionText.fontSize - 4);
                _descriptionText.resizeTextForBestFit = true;
                _descriptionText.resizeTextMinSize = 16;
                _descriptionText.resizeTextMaxSize = _descriptionText.fontSize;
                _equipmentNameFontAdjusted = true;
            }

            _descriptionText.raycastTarget = true;

            if (_equipmentNameButton == null)
            {
                _equipmentNameButton = _descriptionText.GetComponent<Button>();
                if (_equipmentNameButton == null)
                {
                    _equipmentNameButton = _descriptionText.gameObject.AddComponent<Button>();
                }

                _equipmentNameButton.targetGraphic = _descriptionText;
                ColorBlock buttonColors = _equipmentNameButton.colors;
                buttonColors.normalColor = Color.white;
                buttonColors.highlightedColor = new Color(1f, 0.9f, 0.55f, 1f);
                buttonColors.pressedColor = new Color(1f, 0.72f, 0.25f, 1f);
                buttonColors.disabledColor = new Color(0.55f, 0.55f, 0.55f, 1f);
                _equipmentNameButton.colors = buttonColors;
            }

            _equipmentNameButton.onClick.RemoveAllListeners();
            _equipmentNameButton.onClick.AddListener(OpenEquipmentDetail);
            // In Awake, _owned is still null, so the name cannot be clicked until Show has run.
            _equipmentNameButton.interactable = _owned != null && _context != null;
        }

        /// <summary>
        /// Called after each equipment change, so the panel's name label matches the save.
        /// </summary>
        private void RefreshEquipmentNameLabel()
        {
            SetText(_descriptionText, ResolveEquippedItemName(_owned, _context));
            if (_equipmentNameButton != null)
            {
                _equipmentNameButton.interactable = _owned != null && _context != null;
            }
        }

        /// <summary>
        /// Looks the name up in the static item table, then in the config item catalog, then falls
        /// back to the raw item ID. It returns "なし" when nothing is equipped or the ID is blank.
        /// The null-conditional chains let a missing context or table fall through to the next
        /// source.
        /// </summary>
        private static string ResolveEquippedItemName(OwnedCharacterSaveData owned, GameRuntimeContext context)
        {
            if (owned == null || !owned.HasEquipment)
            {
                return "なし";
            }

            string itemID = owned.EquippedItemID;
            Game.Item.ItemData staticItem = context?.StaticData?.Items?.GetData(itemID);
            if (staticItem != null && !string.IsNullOrWhiteSpace(staticItem.Name))
            {
                return staticItem.Name;
            }

            ItemDefinition definition = context?.Config?.ItemCatalog?.Find(itemID);
            if (definition != null && !string.IsNullOrWhiteSpace(definition.Name))
            {
                return definition.Name;
            }

            return string.IsNullOrWhiteSpace(itemID) ? "なし" : itemID;
        }
        /// <summary>
        /// Adds the equipment controls to the shared popup, each once, by cloning its close button:
        /// change, remove, back, previous and next buttons, a page label, and the option slots.
        /// Each creation is guarded by a null check, so later calls from PrepareStandardPopup and
        /// the equipment views only hide the controls again. Nothing is built unless both the popup
        /// and its close button exist.
        /// </summary>
        private void EnsureEquipmentPopupUI()
        {
            if (_skillPopup == null || _skillPopupClose == null)
            {
                return;
            }

            if (!_skillPopupClosePositionCached)
            {
                RectTransform rect = _skillPopupClose.GetComponent<RectTransform>();
                if (rect != null)
                {
                    _skillPopupCloseDefaultPosition = rect.anchoredPosition;
                    _skillPopupClosePositionCached = true;
                }
            }

            if (_equipmentChangeButton == null)
            {
                _equipmentChangeButton = CreatePopupButton(
                    "EquipmentChangeButton",
                    "装備変更",
                    new Vector2(-230f, -150f),
                    new Vector2(200f, 60f),
                    OpenEquipmentSelection);
            }

            if (_equipmentRemoveButton == null)
            {
                _equipmentRemoveButton = CreatePopupButton(
                    "EquipmentRemoveButton",
                    "外す",
                    new Vector2(0f, -150f),
                    new Vector2(180f, 60f),
                    RemoveCurrentEquipment);
            }

            if (_equipmentSelectionBackButton == null)
            {
                _equipmentSelectionBackButton = CreatePopupButton(
                    "EquipmentSelectionBackButton",
                    "詳細へ戻る",
                    new Vector2(0f, -150f),
                    new Vector2(210f, 60f),
                    OpenEquipmentDetail);
            }

            if (_equipmentPreviousButton == null)
            {
                _equipmentPreviousButton = CreatePopupButton(
                    "EquipmentPreviousButton",
                    "◀",
                    new Vector2(-220f, -150f),
                    new Vector2(120f, 60f),
                    PreviousEquipmentPage);
            }

            if (_equipmentNextButton == null)
            {
                _equipmentNextButton = CreatePopupButton(
                    "EquipmentNextButton",
                    "▶",
                    new Vector2(220f, -150f),
                    new Vector2(120f, 60f),
                    NextEquipmentPage);
            }

            if (_equipmentSelectionPageText == null)
            {
                GameObject pageObject = new GameObject(
                    "EquipmentSelectionPageText",
                    typeof(RectTransform),
                    typeof(CanvasRenderer),
                    typeof(Text));
                pageObject.transform.SetParent(_skillPopup.transform, false);
                _equipmentSelectionPageText = pageObject.GetComponent<Text>();
                // The page label copies the popup description's style when that exists, and the
                // panel description's style otherwise.
                CopyTextAppearance(_skillPopupDesc != null ? _skillPopupDesc : _descriptionText, _equipmentSelectionPageText);
                _equipmentSelectionPageText.fontSize = 20;
                _equipmentSelectionPageText.alignment = TextAnchor.MiddleCenter;
                _equipmentSelectionPageText.raycastTarget = false;
                RectTransform pageRect = _equipmentSelectionPageText.rectTransform;
                pageRect.anchorMin = new Vector2(0.5f, 0.5f);
                pageRect.anchorMax = new Vector2(0.5f, 0.5f);
                pageRect.pivot = new Vector2(0.5f, 0.5f);
                pageRect.anchoredPosition = new Vector2(0f, -108f);
                pageRect.sizeDelta = new Vector2(200f, 35f);
            }

            // 4個のスロットだけを初期化時に用意し、ページ切替では表示内容だけを更新する。
            while (_equipmentOptionButtons.Count < EquipmentOptionsPerPage)
            {
                // Slots are stacked from y 82 downward in steps of 50: 82, 32, −18 and −68. Their
                // labels use best-fit between 15 and 22, so long item names shrink instead of
                // overflowing.
                int buttonIndex = _equipmentOptionButtons.Count;
                float y = 82f - (buttonIndex * 50f);
                Button button = CreatePopupButton(
                    $"EquipmentOptionButton{buttonIndex + 1}",
                    "",
                    new Vector2(0f, y),
                    new Vector2(620f, 44f),
                    null);

                Text buttonText = button != null ? button.GetComponentInChildren<Text>(true) : null;
                if (buttonText != null)
                {
                    buttonText.fontSize = SkillPopupDescriptionFontSize;
                    buttonText.resizeTextForBestFit = true;
                    buttonText.resizeTextMinSize = 15;
                    buttonText.resizeTextMaxSize = SkillPopupDescriptionFontSize;
                }

                _equipmentOptionButtons.Add(button);
            }

            SetEquipmentPopupControls(false, false);
        }

        /// <summary>
        /// Clones the close button into the popup, sets its name, label and a centred rect, and
        /// returns it inactive. The name matters, because RecoverExistingEquipmentPopupUI and
        /// HideDuplicateRuntimePopupObjects look controls up by it. A null onClick leaves the clone
        /// with no listener until a page assigns one, which is how the option slots start.
        /// </summary>
        private Button CreatePopupButton(
            string objectName,
            string label,
            Vector2 anchoredPosition,
            Vector2 sizeDelta,
            UnityEngine.Events.UnityAction onClick)
        {
            if (_skillPopupClose == null || _skillPopup == null)
            {
                return null;
            }

            Button button = Instantiate(_skillPopupClose, _skillPopup.transform);
            button.name = objectName;
            button.onClick.RemoveAllListeners();
            if (onClick != null)
            {
                button.onClick.AddListener(onClick);
            }

            Text text = button.GetComponentInChildren<Text>(true);
            if (text != null)
            {
                text.text = label;
            }

            RectTransform rect = button.GetComponent<RectTransform>();
            if (rect != null)
            {
                rect.anchorMin = new Vector2(0.5f, 0.5f);
                rect.anchorMax = new Vector2(0.5f, 0.5f);
                rect.pivot = new Vector2(0.5f, 0.5f);
                rect.anchoredPosition = anchoredPosition;
                rect.sizeDelta = sizeDelta;
            }

            button.gameObject.SetActive(false);
            return button;
        }

        /// <summary>
        /// Rebinds the fields to equipment controls already present under the popup, looking them
        /// up by the names CreatePopupButton gives them. Fields that are already set are kept.
        /// Option slots 1 to 4 are rebound in order, any slot named 5 to 12 is deactivated, and
        /// finally same-named duplicates are hidden.
        /// </summary>
        private void RecoverExistingEquipmentPopupUI()
        {
            if (_skillPopup == null)
            {
                return;
            }

            Transform root = _skillPopup.transform;
            _equipmentChangeButton = RecoverButton(root, "EquipmentChangeButton", _equipmentChangeButton);
            _equipmentRemoveButton = RecoverButton(root, "EquipmentRemoveButton", _equipmentRemoveButton);
            _equipmentSelectionBackButton = RecoverButton(root, "EquipmentSelectionBackButton", _equipmentSelectionBackButton);
            _equipmentPreviousButton = RecoverButton(root, "EquipmentPreviousButton", _equipmentPreviousButton);
            _equipmentNextButton = RecoverButton(root, "EquipmentNextButton", _equipmentNextButton);
            if (_equipmentSelectionPageText == null)
            {
                Transform pageTransform = root.Find("EquipmentSelectionPageText");
                if (pageTransform != null)
                {
                    _equipmentSelectionPageText = pageTransform.GetComponent<Text>();
                }
            }

            _equipmentOptionButtons.Clear();
            // 選択肢UIは最大4個なので、再構築時に5個目以降は表示しない。
            for (int i = 0; i < 12; i++)
            {
                // A missing slot name is skipped. A gap, such as only slots 1 and 3 being present,
                // leaves fewer than four entries in the list.
                string buttonName = $"EquipmentOptionButton{i + 1}";
                Transform buttonTransform = root.Find(buttonName);
                if (buttonTransform == null)
                {
                    continue;
                }

                Button button = buttonTransform.GetComponent<Button>();
                if (i < EquipmentOptionsPerPage)
                {
                    if (button != null)
                    {
                        _equipmentOptionButtons.Add(button);
                    }
                }
                else
                {
                    buttonTransform.gameObject.SetActive(false);
                }
            }

            HideDuplicateRuntimePopupObjects(root);
        }

        /// <summary>
        /// Keeps the current reference when it exists. Otherwise it finds a direct child of root
        /// with the exact name, and returns null if there is none.
        /// </summary>
        private static Button RecoverButton(Transform root, string objectName, Button current)
        {
            if (current != null)
            {
                return current;
            }

            if (root == null)
            {
                return null;
            }

            Transform transform = root.Find(objectName);
            return transform != null ? transform.GetComponent<Button>() : null;
        }

        /// <summary>
        /// Walks the popup's direct children in sibling order and deactivates each equipment
        /// control whose name was already seen. The first child with each name stays, so with two
        /// "EquipmentNextButton" children the later one is hidden. Option slots count by their full
        /// name, so slot 1 and slot 2 are distinct.
        /// </summary>
        private static void HideDuplicateRuntimePopupObjects(Transform root)
        {
            if (root == null)
            {
                return;
            }

            HashSet<string> knownControlNames = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < root.childCount; i++)
            {
                Transform child = root.GetChild(i);
                if (child == null)
                {
                    continue;
                }

                string name = child.name ?? "";
                bool isPopupControl =
                    name == "EquipmentChangeButton" ||
                    name == "EquipmentRemoveButton" ||
                    name == "EquipmentSelectionBackButton" ||
                    name == "EquipmentPreviousButton" ||
                    name == "EquipmentNextButton" ||
                    name == "EquipmentSelectionPageText" ||
                    name.StartsWith("EquipmentOptionButton", StringComparison.Ordinal);

                if (isPopupControl && !knownControlNames.Add(name))
                {
                    child.gameObject.SetActive(false);
                }
            }
        }

        private void SetPopupButtonLabel(Button button, string value)
        {
            if (button == null)
            {
                return;
            }

            Text text = button.GetComponentInChildren<Text>(true);
            if (text != null)
            {
                text.text = value ?? "";
            }
        }

        /// <summary>
        /// Shows the equipped item in the shared popup. It first restores the authored popup layout
        /// and text styles, then fills in the name and description, shows the change and remove
        /// buttons, and lines the three bottom buttons up at x −230, 0 and 230. ShowTraitPopupTmp
        /// then copies the legacy text rects onto the TMP texts and hides the legacy ones. It also
        /// serves as the back target and runs after equipping or removing.
        /// </summary>
        private void OpenEquipmentDetail()
        {
            if (_owned == null || _context == null || _skillPopup == null)
            {
                return;
            }

            EnsureEquipmentPopupUI();
            RestoreInitialEquipmentDetailLayout();
            RefreshEquipmentNameLabel();

            string itemID = _owned.EquippedItemID;
            string itemName;
            string description;
            ResolveEquipmentDisplay(itemID, out itemName, out description);

            if (_skillPopupName != null)
            {
                _skillPopupName.text = itemName;
            }

            if (_skillPopupDesc != null)
            {
                _skillPopupDesc.gameObject.SetActive(true);
                _skillPopupDesc.text = string.IsNullOrWhiteSpace(description) ? "（説明なし）" : description;
            }

            SetEquipmentPopupControls(true, false);
            SetPopupRect(_equipmentChangeButton != null ? _equipmentChangeButton.GetComponent<RectTransform>() : null, new Vector2(-230f, -150f), new Vector2(200f, 60f));
            SetPopupRect(_equipmentRemoveButton != null ? _equipmentRemoveButton.GetComponent<RectTransform>() : null, new Vector2(0f, -150f), new Vector2(180f, 60f));

            // The remove button stays visible but is disabled when nothing is equipped.
            bool hasEquipment = _owned.HasEquipment;
            if (_equipmentRemoveButton != null)
            {
                _equipmentRemoveButton.interactable = hasEquipment;
            }

            MovePopupCloseButton(new Vector2(230f, -150f));
            ShowTraitPopupTmp(itemName, string.IsNullOrWhiteSpace(description) ? "（説明なし）" : description);
            _skillPopup.SetActive(true);
            _skillPopup.transform.SetAsLastSibling();
        }

        /// <summary>
        /// A blank ID gives the no-equipment name and a hint pointing to the change button. An ID
        /// found in the static table uses that entry, falling back to the ID only for a blank name.
        /// Otherwise the config catalog is tried, and an unknown ID shows the ID itself with an
        /// empty description.
        /// </summary>
        private void ResolveEquipmentDisplay(string itemID, out string itemName, out string description)
        {
            if (string.IsNullOrWhiteSpace(itemID))
            {
                itemName = "装備なし";
                description = "現在は何も装備していません。\n「装備変更」から装備を選べます。";
                return;
            }

            Game.Item.ItemData staticItem = _context?.StaticData?.Items?.GetData(itemID);
            if (staticItem != null)
            {
                itemName = string.IsNullOrWhiteSpace(staticItem.Name) ? itemID : staticItem.Name;
                description = staticItem.Description ?? "";
                return;
            }

            ItemDefinition definition = _context?.Config?.ItemCatalog?.Find(itemID);
            itemName = !string.IsNullOrWhiteSpace(definition?.Name) ? definition.Name : itemID;
            description = definition?.Description ?? "";
        }

        /// <summary>
        /// Places previous, back and next at x −220, 0 and 220, and the close button at 370, making
        /// a row of four buttons at y −150.
        /// </summary>
        private void ApplyEquipmentSelectionButtonSpacing()
        {
            if (_equipmentPreviousButton != null)
            {
                RectTransform previousRect = _equipmentPreviousButton.GetComponent<RectTransform>();
                if (previousRect != null)
                {
                    previousRect.anchoredPosition = new Vector2(-220f, -150f);
                }
            }

            if (_equipmentSelectionBackButton != null)
            {
                RectTransform backRect = _equipmentSelectionBackButton.GetComponent<RectTransform>();
                if (backRect != null)
                {
                    backRect.anchoredPosition = new Vector2(0f, -150f);
                }
            }

            if (_equipmentNextButton != null)
            {
                RectTransform nextRect = _equipmentNextButton.GetComponent<RectTransform>();
                if (nextRect != null)
                {
                    nextRect.anchoredPosition = new Vector2(220f, -150f);
                }
            }

            MovePopupCloseButton(new Vector2(370f, -150f));
        }

        /// <summary>
        /// Switches the popup to the paged item list. Hiding the TMP texts reactivates the legacy
        /// title and description, and the description is then hidden again, so only the title and
        /// options remain. The options are rebuilt from the inventory on each open, and the page is
        /// reset to the first.
        /// </summary>
        private void OpenEquipmentSelection()
        {
            if (_owned == null || _context == null || _skillPopup == null)
            {
                return;
            }

            EnsureEquipmentPopupUI();
            SetTraitPopupTmpVisible(false);
            BuildEquipmentOptions();
            _equipmentSelectionPage = 0;

            if (_skillPopupName != null)
            {
                _skillPopupName.text = "装備を変更";
            }

            if (_skillPopupDesc != null)
            {
                _skillPopupDesc.gameObject.SetActive(false);
            }

            SetEquipmentPopupControls(false, true);
            RefreshEquipmentSelectionPage();
            ApplyEquipmentSelectionButtonSpacing();
            _skillPopup.SetActive(true);
            _skillPopup.transform.SetAsLastSibling();
        }

        /// <summary>
        /// Collects distinct equipment IDs from the inventory in inventory order, trimming each ID.
        /// Entries with no count, a blank ID, no static data or a non-equipment item are skipped.
        /// For example, inventory [A×2, B×0, A×1, C as a non-equipment item] yields only [A]. A
        /// missing inventory leaves the list empty.
        /// </summary>
        private void BuildEquipmentOptions()
        {
            _equipmentOptionItemIDs.Clear();
            List<InventoryItemSaveData> inventory = _context?.Save?.Current?.Inventory;
            if (inventory == null)
            {
                return;
            }

            HashSet<string> added = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < inventory.Count; i++)
            {
                InventoryItemSaveData entry = inventory[i];
                if (entry == null || entry.Count <= 0 || string.IsNullOrWhiteSpace(entry.ItemID))
                {
                    continue;
                }

                string itemID = entry.ItemID.Trim();
                Game.Item.ItemData item = _context.StaticData.Items.GetData(itemID);
                if (item == null || !item.IsEquipment || !added.Add(itemID))
                {
                    continue;
                }

                _equipmentOptionItemIDs.Add(itemID);
            }
        }

        /// <summary>
        /// Clamps the page, then fills the slots from that page's slice of the list. With 9 options
        /// there are ceil(9/4) = 3 pages; page index 2 starts at 8, so slot 0 shows option 8 and
        /// slots 1–3 are hidden. With no options, pageCount stays 1, every slot hides and the label
        /// reads "装備アイテムなし".
        /// </summary>
        private void RefreshEquipmentSelectionPage()
        {
            int pageCount = Mathf.Max(1, Mathf.CeilToInt(_equipmentOptionItemIDs.Count / (float)EquipmentOptionsPerPage));
            _equipmentSelectionPage = Mathf.Clamp(_equipmentSelectionPage, 0, pageCount - 1);
            int start = _equipmentSelectionPage * EquipmentOptionsPerPage;

            for (int i = 0; i < _equipmentOptionButtons.Count; i++)
            {
                Button button = _equipmentOptionButtons[i];
                if (button == null)
                {
                    continue;
                }

                int optionIndex = start + i;
                if (optionIndex >= _equipmentOptionItemIDs.Count)
                {
                    button.gameObject.SetActive(false);
                    continue;
                }

                string itemID = _equipmentOptionItemIDs[optionIndex];
                string itemName;
                string description;
                ResolveEquipmentDisplay(itemID, out itemName, out description);

                // An option can be chosen when it is the item already equipped or
                // GetAvailableItemCount reports copies left. An item named X with 2 left reads
                // "X（残り2）".
                bool isEquipped = string.Equals(_owned.EquippedItemID, itemID, StringComparison.Ordinal);
                int remaining = _context.Save.GetAvailableItemCount(itemID);
                string label = isEquipped ? "【装備中】" + itemName : $"{itemName}（残り{remaining}）";
                SetPopupButtonLabel(button, label);

                button.onClick.RemoveAllListeners();
                // itemID is declared inside the loop body, so each lambda captures its own item.
                // The old listener is removed first because slots are reused across pages.
                button.onClick.AddListener(() => EquipSelectedItem(itemID));
                button.interactable = isEquipped || remaining > 0;
                button.gameObject.SetActive(true);
            }

            if (_equipmentSelectionPageText != null)
            {
                _equipmentSelectionPageText.text = _equipmentOptionItemIDs.Count <= 0
                    ? "装備アイテムなし"
                    : $"{_equipmentSelectionPage + 1} / {pageCount}";
            }

            if (_equipmentPreviousButton != null)
            {
                _equipmentPreviousButton.interactable = _equipmentSelectionPage > 0;
            }

            if (_equipmentNextButton != null)
            {
                _equipmentNextButton.interactable = _equipmentSelectionPage < pageCount - 1;
            }
        }

        /// <summary>
        /// Page changes only move the index and redraw. RefreshEquipmentSelectionPage clamps the
        /// index, and the arrow buttons are disabled at either end.
        /// </summary>
        private void PreviousEquipmentPage()
        {
            _equipmentSelectionPage--;
            RefreshEquipmentSelectionPage();
        }

        private void NextEquipmentPage()
        {
            _equipmentSelectionPage++;
            RefreshEquipmentSelectionPage();
        }

        /// <summary>
        /// Equips through the save service using the character's instance ID. It then refreshes the
        /// panel label and returns the popup to the detail view for the new item. Choosing the item
        /// already equipped also calls EquipItem.
        /// </summary>
        private void EquipSelectedItem(string itemID)
        {
            if (_owned == null || _context == null)
            {
                return;
            }

            _context.Save.EquipItem(_owned.InstanceID, itemID);
            RefreshEquipmentNameLabel();
            OpenEquipmentDetail();
        }

        /// <summary>
        /// Follows the same flow as equipping: it unequips through the save service, then returns
        /// to the detail view, which shows the no-equipment text.
        /// </summary>
        private void RemoveCurrentEquipment()
        {
            if (_owned == null || _context == null)
            {
                return;
            }

            _context.Save.UnequipItem(_owned.InstanceID);
            RefreshEquipmentNameLabel();
            OpenEquipmentDetail();
        }

        /// <summary>
        /// Shows either the detail buttons or the selection controls, and passing false for both
        /// hides them all. Option slots are only hidden here. In selection mode they are left to
        /// RefreshEquipmentSelectionPage, which activates only the slots that have an item.
        /// </summary>
        private void SetEquipmentPopupControls(bool detailMode, bool selectionMode)
        {
            SetButtonActive(_equipmentChangeButton, detailMode);
            SetButtonActive(_equipmentRemoveButton, detailMode);
            SetButtonActive(_equipmentPreviousButton, selectionMode);
            SetButtonActive(_equipmentNextButton, selectionMode);
            SetButtonActive(_equipmentSelectionBackButton, selectionMode);

            if (_equipmentSelectionPageText != null)
            {
                _equipmentSelectionPageText.gameObject.SetActive(selectionMode);
            }

            for (int i = 0; i < _equipmentOptionButtons.Count; i++)
            {
                Button button = _equipmentOptionButtons[i];
                if (button != null && !selectionMode)
                {
                    button.gameObject.SetActive(false);
                }
            }
        }

        private static void SetButtonActive(Button button, bool active)
        {
            if (button != null)
            {
                button.gameObject.SetActive(active);
            }
        }

        /// <summary>
        /// Centres the rect on its parent with a centre pivot, sets its position and size, and
        /// resets scale and rotation. The given values then mean exact parent units, whatever
        /// changes were made before.
        /// </summary>
        private static void SetPopupRect(RectTransform rect, Vector2 anchoredPosition, Vector2 sizeDelta)
        {
            if (rect == null)
            {
                return;
            }

            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = anchoredPosition;
            rect.sizeDelta = sizeDelta;
            rect.localScale = Vector3.one;
            rect.localRotation = Quaternion.identity;
        }

        /// <summary>
        /// Resets the popup rect to a fixed size at the parent's centre, offset only vertically,
        /// with unit scale and no rotation.
        /// </summary>
        private void ApplyPixelPerfectPopupScale(RectTransform popupRect, Vector2 pixelSize, float yPixelOffset = 0f)
        {
            if (popupRect == null)
            {
                return;
            }

            popupRect.anchorMin = new Vector2(0.5f, 0.5f);
            popupRect.anchorMax = new Vector2(0.5f, 0.5f);
            popupRect.pivot = new Vector2(0.5f, 0.5f);
            popupRect.anchoredPosition = new Vector2(0f, yPixelOffset);
            popupRect.sizeDelta = pixelSize;
            popupRect.localScale = Vector3.one;
            popupRect.localRotation = Quaternion.identity;
        }

        /// <summary>
        /// Deactivates option slots beyond the first four, both those still in the slot list and
        /// any children named EquipmentOptionButton5 to EquipmentOptionButton12.
        /// </summary>
        private void HideExcessEquipmentOptionButtons()
        {
            if (_skillPopup == null)
            {
                return;
            }

            // 5個目以降の装備選択肢ボタンが残っていれば明示的に隠す。
            Transform root = _skillPopup.transform;
            for (int i = EquipmentOptionsPerPage; i < _equipmentOptionButtons.Count; i++)
            {
                Button oldButton = _equipmentOptionButtons[i];
                if (oldButton != null)
                {
                    oldButton.gameObject.SetActive(false);
                }
            }

            for (int i = EquipmentOptionsPerPage + 1; i <= 12; i++)
            {
                Transform oldTransform = root.Find($"EquipmentOptionButton{i}");
                if (oldTransform != null)
                {
                    oldTransform.gameObject.SetActive(false);
                }
            }
        }
        /// <summary>
        /// Captures the popup, title, description and close-button rects once. The flag stops later
        /// calls from overwriting the authored values with rearranged ones. A missing part yields a
        /// null snapshot, which the ?.Apply calls skip.
        /// </summary>
        private void CacheInitialPopupLayout()
        {
            if (_initialPopupLayoutCached)
            {
                return;
            }

            _initialPopupRect = RectTransformSnapshot.Capture(
                _skillPopup != null ? _skillPopup.transform as RectTransform : null);
            _initialPopupNameRect = RectTransformSnapshot.Capture(
                _skillPopupName != null ? _skillPopupName.rectTransform : null);
            _initialPopupDescRect = RectTransformSnapshot.Capture(
                _skillPopupDesc != null ? _skillPopupDesc.rectTransform : null);
            _initialPopupCloseRect = RectTransformSnapshot.Capture(
                _skillPopupClose != null ? _skillPopupClose.GetComponent<RectTransform>() : null);
            _initialPopupLayoutCached = true;
        }

        /// <summary>
        /// Puts the popup, its title, description and close button back to their authored rects and
        /// text styles. This undoes ExpandReadableSkillPopup's 0.62 scale and font changes. The
        /// Cache calls take effect only if nothing has been cached yet.
        /// </summary>
        private void RestoreInitialEquipmentDetailLayout()
        {
            CacheInitialPopupLayout();
            CacheInitialPopupTextAppearance();
            _initialPopupRect?.Apply(_skillPopup != null ? _skillPopup.transform as RectTransform : null);
            _initialPopupNameRect?.Apply(_skillPopupName != null ? _skillPopupName.rectTransform : null);
            _initialPopupDescRect?.Apply(_skillPopupDesc != null ? _skillPopupDesc.rectTransform : null);
            _initialPopupCloseRect?.Apply(
                _skillPopupClose != null ? _skillPopupClose.GetComponent<RectTransform>() : null);

            _initialPopupNameAppearance?.Apply(_skillPopupName);
            _initialPopupDescAppearance?.Apply(_skillPopupDesc);
            Text closeText = _skillPopupClose != null ? _skillPopupClose.GetComponentInChildren<Text>(true) : null;
            _initialPopupCloseAppearance?.Apply(closeText);
        }

        /// <summary>
        /// The close button's label style captured here is also the base style that
        /// RestoreInitialEquipmentButtonText applies to every cloned popup button.
        /// </summary>
        private void CacheInitialPopupTextAppearance()
        {
            if (_initialPopupTextAppearanceCached)
            {
                return;
            }

            _initialPopupNameAppearance = TextAppearanceSnapshot.Capture(_skillPopupName);
            _initialPopupDescAppearance = TextAppearanceSnapshot.Capture(_skillPopupDesc);
            Text closeText = _skillPopupClose != null ? _skillPopupClose.GetComponentInChildren<Text>(true) : null;
            _initialPopupCloseAppearance = TextAppearanceSnapshot.Capture(closeText);
            _initialPopupTextAppearanceCached = true;
        }

        /// <summary>
        /// Each Restore helper reapplies one authored style, and its callers then override the few
        /// properties their layout needs.
        /// </summary>
        private void RestoreInitialEquipmentPopupTitle()
        {
            CacheInitialPopupTextAppearance();
            _initialPopupNameAppearance?.Apply(_skillPopupName);
        }

        private void RestoreInitialEquipmentPopupDescription()
        {
            CacheInitialPopupTextAppearance();
            _initialPopupDescAppearance?.Apply(_skillPopupDesc);
        }

        /// <summary>
        /// Gives any popup button's label the close button's authored style. Option slots,
        /// recognised by name, then get back the best-fit 15–22 sizing they were built with.
        /// SetAllDirty makes the label rebuild with the new settings.
        /// </summary>
        private void RestoreInitialEquipmentButtonText(Button button)
        {
            if (button == null)
            {
                return;
            }

            CacheInitialPopupTextAppearance();
            Text text = button.GetComponentInChildren<Text>(true);
            _initialPopupCloseAppearance?.Apply(text);

            if (text != null && button.name.StartsWith("EquipmentOptionButton", StringComparison.Ordinal))
            {
                text.fontSize = SkillPopupDescriptionFontSize;
                text.resizeTextForBestFit = true;
                text.resizeTextMinSize = 15;
                text.resizeTextMaxSize = SkillPopupDescriptionFontSize;
                text.SetAllDirty();
            }
        }

        /// <summary>
        /// The page label starts from the description's authored style, then gets back its 20-point
        /// centred settings, matching how EnsureEquipmentPopupUI built it.
        /// </summary>
        private void RestoreInitialEquipmentPageText()
        {
            if (_equipmentSelectionPageText == null)
            {
                return;
            }

            CacheInitialPopupTextAppearance();
            _initialPopupDescAppearance?.Apply(_equipmentSelectionPageText);
            _equipmentSelectionPageText.fontSize = 20;
            _equipmentSelectionPageText.alignment = TextAnchor.MiddleCenter;
            _equipmentSelectionPageText.raycastTarget = false;
            _equipmentSelectionPageText.SetAllDirty();
        }

        private void SetPopupButtonTextStyle(Button button, int fontSize, int minSize)
        {
            // ボタン側の文字は小さくせず、ポップアップ側の呼び出し指定を無視して正本どおりに戻す。
            RestoreInitialEquipmentButtonText(button);
        }

        /// <summary>
        /// Lays the popup out as a fixed 264×176 box centred 3 units below the parent's centre. The
        /// title fills the top band, and a 16-point truncating description sits between 42% and 66%
        /// of the height. Change and remove sit side by side at y −56, with close centred below
        /// them at y −84. ForceUpdateCanvases applies the layout in the same frame.
        /// </summary>
        private void ApplyEquipmentDetailPopupLayout()
        {
            if (_skillPopup == null)
            {
                return;
            }

            RectTransform popupRect = _skillPopup.transform as RectTransform;
            if (popupRect != null)
            {
                popupRect.anchorMin = new Vector2(0.5f, 0.5f);
                popupRect.anchorMax = new Vector2(0.5f, 0.5f);
                popupRect.pivot = new Vector2(0.5f, 0.5f);
                popupRect.anchoredPosition = new Vector2(0f, -3f);
                popupRect.sizeDelta = new Vector2(264f, 176f);
                popupRect.localScale = Vector3.one;
                popupRect.localRotation = Quaternion.identity;
            }

            if (_skillPopupName != null)
            {
                RectTransform nameRect = _skillPopupName.rectTransform;
                nameRect.anchorMin = new Vector2(0.08f, 0.77f);
                nameRect.anchorMax = new Vector2(0.92f, 0.91f);
                nameRect.offsetMin = Vector2.zero;
                nameRect.offsetMax = Vector2.zero;
                nameRect.localScale = Vector3.one;
                RestoreInitialEquipmentPopupTitle();
            }

            if (_skillPopupDesc != null)
            {
                RectTransform descRect = _skillPopupDesc.rectTransform;
                descRect.anchorMin = new Vector2(0.1f, 0.42f);
                descRect.anchorMax = new Vector2(0.9f, 0.66f);
                descRect.offsetMin = Vector2.zero;
                descRect.offsetMax = Vector2.zero;
                descRect.localScale = Vector3.one;
                RestoreInitialEquipmentPopupDescription();
                _skillPopupDesc.fontSize = 16;
                _skillPopupDesc.horizontalOverflow = HorizontalWrapMode.Wrap;
                _skillPopupDesc.verticalOverflow = VerticalWrapMode.Truncate;
                _skillPopupDesc.lineSpacing = 0.92f;
                _skillPopupDesc.SetAllDirty();
            }

            SetPopupRect(
                _equipmentChangeButton != null ? _equipmentChangeButton.GetComponent<RectTransform>() : null,
                new Vector2(-75f, -56f),
                new Vector2(117f, 26f));
            SetPopupRect(
                _equipmentRemoveButton != null ? _equipmentRemoveButton.GetComponent<RectTransform>() : null,
                new Vector2(75f, -56f),
                new Vector2(88f, 26f));
            SetPopupRect(
                _skillPopupClose != null ? _skillPopupClose.GetComponent<RectTransform>() : null,
                new Vector2(0f, -84f),
                new Vector2(93f, 26f));
            SetPopupButtonTextStyle(_equipmentChangeButton, 16, 16);
            SetPopupButtonTextStyle(_equipmentRemoveButton, 16, 16);
            SetPopupButtonTextStyle(_skillPopupClose, 16, 16);
            Canvas.ForceUpdateCanvases();
        }

        /// <summary>
        /// Fixed 350×270 layout for the option list. Slots are 34 tall and placed 44 apart from y
        /// 66, giving rows at 66, 22, −22 and −66 with 10-unit gaps. The page label and arrows
        /// share y −70, and the back and close buttons share y −115.
        /// </summary>
        private void ApplyEquipmentSelectionPopupLayout()
        {
            if (_skillPopup == null)
            {
                return;
            }

            HideExcessEquipmentOptionButtons();

            RectTransform popupRect = _skillPopup.transform as RectTransform;
            // 縮小/回転の影響を毎回打ち消すため、描画スケールは常に1:1へ戻す。
            ApplyPixelPerfectPopupScale(popupRect, new Vector2(350f, 270f), -2f);

            if (_skillPopupName != null)
            {
                RectTransform nameRect = _skillPopupName.rectTransform;
                nameRect.anchorMin = new Vector2(0.08f, 0.85f);
                nameRect.anchorMax = new Vector2(0.92f, 0.94f);
                nameRect.offsetMin = Vector2.zero;
                nameRect.offsetMax = Vector2.zero;
                nameRect.localScale = Vector3.one;
                RestoreInitialEquipmentPopupTitle();
            }

            for (int i = 0; i < _equipmentOptionButtons.Count; i++)
            {
                Button button = _equipmentOptionButtons[i];
                if (button == null)
                {
                    continue;
                }

                if (i >= EquipmentOptionsPerPage)
                {
                    button.gameObject.SetActive(false);
                    continue;
                }

                float y = 66f - (i * 44f);
                SetPopupRect(button.GetComponent<RectTransform>(), new Vector2(0f, y), new Vector2(300f, 34f));
                SetPopupButtonTextStyle(button, SkillPopupDescriptionFontSize, SkillPopupDescriptionFontSize);
            }

            if (_equipmentSelectionPageText != null)
            {
                SetPopupRect(_equipmentSelectionPageText.rectTransform, new Vector2(0f, -70f), new Vector2(80f, 26f));
                RestoreInitialEquipmentPageText();
            }

            SetPopupRect(_equipmentPreviousButton != null ? _equipmentPreviousButton.GetComponent<RectTransform>() : null, new Vector2(-112f, -70f), new Vector2(58f, 30f));
            SetPopupRect(_equipmentNextButton != null ? _equipmentNextButton.GetComponent<RectTransform>() : null, new Vector2(112f, -70f), new Vector2(58f, 30f));
            SetPopupRect(_equipmentSelectionBackButton != null ? _equipmentSelectionBackButton.GetComponent<RectTransform>() : null, new Vector2(-88f, -115f), new Vector2(138f, 32f));
            SetPopupRect(_skillPopupClose != null ? _skillPopupClose.GetComponent<RectTransform>() : null, new Vector2(88f, -115f), new Vector2(116f, 32f));
            SetPopupButtonTextStyle(_equipmentPreviousButton, 20, 20);
            SetPopupButtonTextStyle(_equipmentNextButton, 20, 20);
            SetPopupButtonTextStyle(_equipmentSelectionBackButton, 19, 19);
            SetPopupButtonTextStyle(_skillPopupClose, 20, 20);
            Canvas.ForceUpdateCanvases();
        }
        /// <summary>
        /// Changes only the close button's position and leaves its size and anchors as they are, so
        /// the result depends on the anchors already set.
        /// </summary>
        private void MovePopupCloseButton(Vector2 anchoredPosition)
        {
            if (_skillPopupClose == null)
            {
                return;
            }

            RectTransform closeRect = _skillPopupClose.GetComponent<RectTransform>();
            if (closeRect != null)
            {
                closeRect.anchoredPosition = anchoredPosition;
            }
        }

        /// <summary>
        /// Returns the shared popup to its neutral state: TMP texts hidden and legacy texts active,
        /// standard size, equipment controls hidden, description active, and the close button back
        /// at its cached position. Both OpenSkillPopup and CloseSkillPopup start here, so neither
        /// view carries over the equipment controls.
        /// </summary>
        private void PrepareStandardPopup()
        {
            EnsureEquipmentPopupUI();
            SetTraitPopupTmpVisible(false);
            RestoreStandardPopupSize();
            SetEquipmentPopupControls(false, false);
            if (_skillPopupDesc != null)
            {
                _skillPopupDesc.gameObject.SetActive(true);
            }

            if (_skillPopupClosePositionCached)
            {
                MovePopupCloseButton(_skillPopupCloseDefaultPosition);
            }
        }

        /// <summary>
        /// Builds the trait row under the description text, reusing a suitable existing child or
        /// creating a fallback row. The row's own text is blanked, and two new texts are added: a
        /// heading and a clickable trait name. It returns early when all four parts exist, and
        /// leaves the row hidden until RefreshTraitRow shows it.
        /// </summary>
        private void EnsureTraitRowUI()
        {
            if (_traitRowRoot != null && _traitHeadingText != null && _traitNameText != null && _traitNameButton != null)
            {
                return;
            }

            if (_descriptionText == null)
            {
                return;
            }

            Transform traitRow = FindExistingTraitRow();
            if (traitRow == null)
            {
                traitRow = CreateFallbackTraitRow();
            }

            if (traitRow == null)
            {
                return;
            }

            _traitRowRoot = traitRow as RectTransform;
            if (_traitRowRoot == null)
            {
                return;
            }

            Text existingRowText = traitRow.GetComponent<Text>();
            if (existingRowText != null)
            {
                existingRowText.text = "";
                existingRowText.raycastTarget = false;
            }

            _traitHeadingText = CreateTraitText(
                traitRow,
                "TraitHeadingText",
                Vector2.zero,
                Vector2.one,
                "特性",
                TextAnchor.MiddleCenter);

            _traitNameText = CreateTraitText(
                traitRow,
                "TraitNameText",
                Vector2.zero,
                Vector2.one,
                "なし",
                TextAnchor.MiddleCenter);

            if (_traitHeadingText == null || _traitNameText == null)
            {
                return;
            }

            // 見出しとデータを左右のセルに分け、内容は中央で表示する。
            PlaceTraitHeadingInLeftCell(_traitHeadingText.rectTransform);
            PlaceTraitNameInRightCell(_traitNameText.rectTransform);
            _traitNameText.raycastTarget = true;
            _traitNameText.resizeTextForBestFit = true;
            _traitNameText.resizeTextMinSize = 18;
            _traitNameText.resizeTextMaxSize = Mathf.Max(18, _descriptionText.fontSize);

            _traitNameButton = _traitNameText.gameObject.AddComponent<Button>();
            _traitNameButton.targetGraphic = _traitNameText;
            ColorBlock colors = _traitNameButton.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(1f, 0.9f, 0.55f, 1f);
            colors.pressedColor = new Color(1f, 0.72f, 0.25f, 1f);
            colors.disabledColor = new Color(0.55f, 0.55f, 0.55f, 1f);
            _traitNameButton.colors = colors;
            _traitNameButton.onClick.RemoveAllListeners();
            _traitNameButton.onClick.AddListener(OpenTraitPopup);

            _traitRowRoot.gameObject.SetActive(false);
        }

        /// <summary>
        /// Returns the first direct child of the description text that is named "＿" or "_", or that
        /// carries a Text. A row made earlier by CreateFallbackTraitRow has a Text, so this test
        /// finds it as well.
        /// </summary>
        private Transform FindExistingTraitRow()
        {
            if (_descriptionText == null)
            {
                return null;
            }

            Transform parent = _descriptionText.transform;
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                if (child == null)
                {
                    continue;
                }

                if (child.name == "＿" || child.name == "_" || child.GetComponent<Text>() != null)
                {
                    return child;
                }
            }

            return null;
        }

        /// <summary>
        /// Creates a row the size of the description, anchored to its top-left corner and placed
        /// below it. With a description whose sizeDelta is 300×40, the row's centre is at (150,
        /// −76) from that corner. The row then spans x 0–300, and its top edge lies 16 units below
        /// the description's bottom edge.
        /// </summary>
        private Transform CreateFallbackTraitRow()
        {
            if (_descriptionText == null)
            {
                return null;
            }

            GameObject rowObject = new GameObject(
                "RuntimeTraitRow",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Text));
            rowObject.transform.SetParent(_descriptionText.transform, false);

            RectTransform rowRect = rowObject.GetComponent<RectTransform>();
            RectTransform sourceRect = _descriptionText.rectTransform;

            rowRect.anchorMin = new Vector2(0f, 1f);
            rowRect.anchorMax = new Vector2(0f, 1f);
            rowRect.pivot = new Vector2(0.5f, 0.5f);
            rowRect.sizeDelta = sourceRect.sizeDelta;
            rowRect.anchoredPosition = new Vector2(
                sourceRect.sizeDelta.x * 0.5f,
                -(Mathf.Abs(sourceRect.sizeDelta.y) + 36f));

            Text rowText = rowObject.GetComponent<Text>();
            CopyTextAppearance(_descriptionText, rowText);
            rowText.text = "";
            rowText.raycastTarget = false;

            return rowObject.transform;
        }

        // 見出しを行の左側のセルに置く。
        private void PlaceTraitHeadingInLeftCell(RectTransform headingRect)
        {
            if (headingRect == null)
            {
                return;
            }

            // The heading hangs from the row's left edge with a right-edge pivot, so it extends
            // leftward; it is 8 narrower than the cell and 6 shorter than the row. With a cell
            // width of 168 it is 160 wide, with its right edge 20 units inside the row, spanning x
            // −140 to 20 from the row's left edge.
            float cellWidth = GetTraitCellWidth();
            headingRect.anchorMin = new Vector2(0f, 0f);
            headingRect.anchorMax = new Vector2(0f, 1f);
            headingRect.pivot = new Vector2(1f, 0.5f);
            headingRect.sizeDelta = new Vector2(cellWidth - 8f, -6f);

            headingRect.anchoredPosition = new Vector2(20f, 0f);
        }

        /// <summary>
        /// Stretches the name text over the whole row, inset 5 units horizontally and 3 vertically,
        /// so its text is centred within the row.
        /// </summary>
        private static void PlaceTraitNameInRightCell(RectTransform nameRect)
        {
            if (nameRect == null)
            {
                return;
            }

            nameRect.anchorMin = new Vector2(0f, 0f);
            nameRect.anchorMax = new Vector2(1f, 1f);
            nameRect.pivot = new Vector2(0.5f, 0.5f);
            // 上下左右へ数pxだけ余白を持たせる。
            nameRect.offsetMin = new Vector2(5f, 3f);
            nameRect.offsetMax = new Vector2(-5f, -3f);
        }

        /// <summary>
        /// Uses the row's width, then the description's width, then 168. Widths of 1 or less are
        /// skipped, because a rect that has not been laid out yet can report zero.
        /// </summary>
        private float GetTraitCellWidth()
        {
            if (_traitRowRoot != null)
            {
                float rootWidth = Mathf.Abs(_traitRowRoot.rect.width);
                if (rootWidth > 1f)
                {
                    return rootWidth;
                }
            }

            if (_descriptionText != null)
            {
                float descriptionWidth = Mathf.Abs(_descriptionText.rectTransform.rect.width);
                if (descriptionWidth > 1f)
                {
                    return descriptionWidth;
                }
            }

            return 168f;
        }

        /// <summary>
        /// Creates a text under the row with the given anchors, inset 4 units horizontally and 3
        /// vertically. It is styled from the description text and set to wrap and truncate
        /// vertically. By the time this runs, EnsureEquipmentNameButton has already reduced the
        /// description's size.
        /// </summary>
        private Text CreateTraitText(
            Transform parent,
            string objectName,
            Vector2 anchorMin,
            Vector2 anchorMax,
            string value,
            TextAnchor alignment)
        {
            GameObject textObject = new GameObject(
                objectName,
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Text));
            textObject.transform.SetParent(parent, false);

            RectTransform rect = textObject.GetComponent<RectTransform>();
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = new Vector2(4f, 3f);
            rect.offsetMax = new Vector2(-4f, -3f);

            Text text = textObject.GetComponent<Text>();
            CopyTextAppearance(_descriptionText, text);
            text.text = value;
            text.alignment = alignment;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            return text;
        }

        /// <summary>
        /// Copies only font, size, style, colour, material, line spacing and rich-text support.
        /// Alignment, overflow and best-fit are left for the caller to set.
        /// </summary>
        private static void CopyTextAppearance(Text source, Text target)
        {
            if (source == null || target == null)
            {
                return;
            }

            target.font = source.font;
            target.fontSize = source.fontSize;
            target.fontStyle = source.fontStyle;
            target.color = source.color;
            target.material = source.material;
            target.lineSpacing = source.lineSpacing;
            target.supportRichText = source.supportRichText;
        }

        /// <summary>
        /// Rebuilds the trait lists, naming each trait from the trait table, then the type utility,
        /// then "不明な特性", and using "（説明なし）" for blank descriptions. _traitPopupOpened is reset, so
        /// the next click shows the first trait. The row is shown even with no traits, reading "なし"
        /// with the button disabled. It is moved to the last sibling so it draws over the
        /// description's other children.
        /// </summary>
        private void RefreshTraitRow(CharacterData data, GameRuntimeContext context)
        {
            if (_traitRowRoot == null || _traitHeadingText == null || _traitNameText == null || _traitNameButton == null)
            {
                return;
            }

            _traitPopupNames.Clear();
            _traitPopupDescriptions.Clear();
            _traitPopupIndex = -1;
            _traitPopupOpened = false;

            IReadOnlyList<Game.Character.CharacterTraitType> traits = data?.Traits;
            if (traits != null)
            {
                for (int i = 0; i < traits.Count; i++)
                {
                    Game.Character.CharacterTraitType trait = traits[i];
                    Game.Character.CharacterTraitData traitData = context?.StaticData?.Traits?.GetData(trait);
                    string name = traitData != null && !string.IsNullOrWhiteSpace(traitData.Name)
                        ? traitData.Name
                        : Game.Character.CharacterTraitTypeUtility.GetDisplayName(trait);

                    if (string.IsNullOrWhiteSpace(name))
                    {
                        name = "不明な特性";
                    }

                    string description = traitData?.Description ?? "";
                    _traitPopupNames.Add(name);
                    _traitPopupDescriptions.Add(string.IsNullOrWhiteSpace(description)
                        ? "（説明なし）"
                        : description);
                }
            }

            bool hasTraits = _traitPopupNames.Count > 0;

            _traitHeadingText.text = "特性";
            _traitPopupIndex = hasTraits ? 0 : -1;
            UpdateTraitNameLabel();

            _traitNameButton.interactable = hasTraits;
            _traitRowRoot.gameObject.SetActive(true);
            _traitRowRoot.SetAsLastSibling();
        }

        /// <summary>
        /// An empty list or an out-of-range index shows "なし". With several traits the position is
        /// appended, so the second of three reads "Name (2/3)".
        /// </summary>
        private void UpdateTraitNameLabel()
        {
            if (_traitNameText == null)
            {
                return;
            }

            if (_traitPopupNames.Count <= 0 || _traitPopupIndex < 0 || _traitPopupIndex >= _traitPopupNames.Count)
            {
                _traitNameText.text = "なし";
                return;
            }

            string name = _traitPopupNames[_traitPopupIndex];
            if (_traitPopupNames.Count > 1)
            {
                _traitNameText.text = $"{name} ({_traitPopupIndex + 1}/{_traitPopupNames.Count})";
            }
            else
            {
                _traitNameText.text = name;
            }
        }

        private void OpenTraitPopup()
        {
            if (_traitNameButton == null || !_traitNameButton.interactable || _traitPopupNames.Count <= 0)
            {
                return;
            }

            // The first click after the row is shown opens the trait the row names; each later
            // click moves to the next trait and wraps around, and the popup then shows that trait.
            if (_traitPopupOpened && _traitPopupNames.Count > 1)
            {
                _traitPopupIndex = (_traitPopupIndex + 1) % _traitPopupNames.Count;
            }
            else
            {
                _traitPopupIndex = 0;
            }
            _traitPopupOpened = true;

            // The label is updated first so the row names the trait the popup shows. With three
            // traits, successive clicks show 1/3, 2/3, 3/3, then 1/3 again.
            UpdateTraitNameLabel();
            OpenSkillPopup(
                _traitPopupNames[_traitPopupIndex],
                _traitPopupDescriptions[_traitPopupIndex],
                true);
        }

        /// <summary>
        /// Reels are numbered from 1, and their slots lie one after another in SkillIDs,
        /// SlotsPerReel per reel. Reel r therefore covers indices (r−1)×N to r×N−1. Blank slots add
        /// nothing, and the loop stops at the end of a shorter list. The result is 0 before Show
        /// has set the character.
        /// </summary>
        private int GetReelUsedCost(int reelIndex)
        {
            if (_owned == null || _context == null)
            {
                return 0;
            }

            int start = (reelIndex - 1) * CharacterSkillSlotService.SlotsPerReel;
            int end = start + CharacterSkillSlotService.SlotsPerReel;

            var skills = _owned.SkillIDs;
            int cost = 0;

            for (int i = start; i < end && i < skills.Count; i++)
            {
                if (!string.IsNullOrWhiteSpace(skills[i]))
                {
                    cost += GetSkillCost(skills[i]);
                }
            }

            return cost;
        }

        /// <summary>
        /// An ID missing from the skill table costs 0, so the used-cost display leaves it out.
        /// </summary>
        private int GetSkillCost(string skillID)
        {
            SkillData skill = _context.StaticData.Skills.GetData(skillID);
            if (skill == null)
            {
                return 0;
            }

            return skill.Cost;
        }

        /// <summary>
        /// Reapplied on each skill-popup open, because the potential and equipment layouts change
        /// the description's size, alignment and spacing.
        /// </summary>
        private void ConfigureSkillPopupDescription()
        {
            // 説明欄のフォントサイズ・折り返し・行間を設定する。
            if (_skillPopupDesc == null)
            {
                return;
            }

            _skillPopupDesc.resizeTextForBestFit = false;
            _skillPopupDesc.fontSize = SkillPopupDescriptionFontSize;
            _skillPopupDesc.horizontalOverflow = HorizontalWrapMode.Wrap;
            _skillPopupDesc.verticalOverflow = VerticalWrapMode.Truncate;
            _skillPopupDesc.alignment = TextAnchor.UpperLeft;
            _skillPopupDesc.lineSpacing = 0.9f;
            _skillPopupDesc.supportRichText = true;
        }

        /// <summary>
        /// Stretches the popup over 3%–97% of the parent's width and 25%–60% of its height at half
        /// scale. The title takes the band above 72% and the description runs from 20% to 72%. A
        /// closed popup is left in this state, and OpenSkillPopup replaces it at once with the
        /// expanded layout.
        /// </summary>
        private void RestoreStandardPopupSize()
        {
            if (_skillPopup != null)
            {
                RectTransform popupRect = _skillPopup.transform as RectTransform;
                if (popupRect != null)
                {
                    popupRect.anchorMin = new Vector2(0.03f, 0.25f);
                    popupRect.anchorMax = new Vector2(0.97f, 0.60f);
                    popupRect.anchoredPosition = Vector2.zero;
                    popupRect.sizeDelta = Vector2.zero;
                    popupRect.localScale = new Vector3(0.5f, 0.5f, 1f);
                }
            }

            if (_skillPopupName != null)
            {
                RectTransform nameRect = _skillPopupName.rectTransform;
                nameRect.anchorMin = new Vector2(0.05f, 0.72f);
                nameRect.anchorMax = new Vector2(0.95f, 0.95f);
                nameRect.anchoredPosition = Vector2.zero;
                nameRect.sizeDelta = Vector2.zero;
            }

            if (_skillPopupDesc != null)
            {
                RectTransform descRect = _skillPopupDesc.rectTransform;
                descRect.anchorMin = new Vector2(0.05f, 0.20f);
                descRect.anchorMax = new Vector2(0.95f, 0.72f);
                descRect.anchoredPosition = Vector2.zero;
                descRect.sizeDelta = Vector2.zero;
            }
        }


        /// <summary>
        /// Larger layout used by every popup opened through OpenSkillPopup: scale 0.62 over 2%–98%
        /// by 26%–69%, a 28-point best-fit title that can shrink to 22, and a description from 19%
        /// to 80%. The close button moves to y −152, below the description.
        /// </summary>
        private void ExpandReadableSkillPopup()
        {
            if (_skillPopup != null)
            {
                RectTransform popupRect = _skillPopup.transform as RectTransform;
                if (popupRect != null)
                {
                    popupRect.anchorMin = new Vector2(0.02f, 0.26f);
                    popupRect.anchorMax = new Vector2(0.98f, 0.69f);
                    popupRect.anchoredPosition = Vector2.zero;
                    popupRect.sizeDelta = Vector2.zero;
                    popupRect.localScale = new Vector3(0.62f, 0.62f, 1f);
                }
            }

            if (_skillPopupName != null)
            {
                RectTransform nameRect = _skillPopupName.rectTransform;
                nameRect.anchorMin = new Vector2(0.07f, 0.81f);
                nameRect.anchorMax = new Vector2(0.93f, 0.95f);
                nameRect.anchoredPosition = Vector2.zero;
                nameRect.sizeDelta = Vector2.zero;
                _skillPopupName.fontSize = 28;
                _skillPopupName.resizeTextForBestFit = true;
                _skillPopupName.resizeTextMinSize = SkillPopupDescriptionFontSize;
                _skillPopupName.resizeTextMaxSize = 28;
            }

            if (_skillPopupDesc != null)
            {
                RectTransform descRect = _skillPopupDesc.rectTransform;
                descRect.anchorMin = new Vector2(0.07f, 0.19f);
                descRect.anchorMax = new Vector2(0.93f, 0.80f);
                descRect.anchoredPosition = Vector2.zero;
                descRect.sizeDelta = Vector2.zero;
                ConfigureSkillPopupDescription();
            }

            MovePopupCloseButton(new Vector2(0f, -152f));
        }

        /// <summary>
        /// The two-argument overload uses the TMP texts; the special-skill popup opens through it.
        /// </summary>
        private void OpenSkillPopup(string skillName, string skillDesc)
        {
            OpenSkillPopup(skillName, skillDesc, true);
        }

        /// <summary>
        /// Resets and expands the popup, writes both the legacy and the TMP texts, and shows the
        /// popup above its siblings. A blank description becomes "（説明なし）". When useRecipeStyleText
        /// is false, the legacy texts stay visible, because PrepareStandardPopup hid the TMP texts.
        /// </summary>
        private void OpenSkillPopup(string skillName, string skillDesc, bool useRecipeStyleText)
        {
            if (_skillPopup == null)
            {
                return;
            }

            PrepareStandardPopup();
            ExpandReadableSkillPopup();

            if (_skillPopupName != null)
            {
                _skillPopupName.text = skillName;
            }

            if (_skillPopupDesc != null)
            {
                ConfigureSkillPopupDescription();
                _skillPopupDesc.text = string.IsNullOrWhiteSpace(skillDesc) ? "（説明なし）" : skillDesc;
            }

            if (useRecipeStyleText)
            {
                ShowTraitPopupTmp(skillName, string.IsNullOrWhiteSpace(skillDesc) ? "（説明なし）" : skillDesc);
            }

            _skillPopup.SetActive(true);
            _skillPopup.transform.SetAsLastSibling();
        }

        /// <summary>
        /// Copies the current rects of the legacy title and description onto the TMP texts each
        /// time, so they follow whatever layout the popup has, then shows them in place of the
        /// legacy texts.
        /// </summary>
        private void ShowTraitPopupTmp(string title, string description)
        {
            EnsureTraitPopupTmp();

            if (_traitPopupNameTmp == null || _traitPopupDescTmp == null)
            {
                return;
            }

            CopyPopupTextRect(_skillPopupName, _traitPopupNameTmp.rectTransform);
            CopyPopupTextRect(_skillPopupDesc, _traitPopupDescTmp.rectTransform);

            _traitPopupNameTmp.text = title;
            _traitPopupDescTmp.text = description;
            SetTraitPopupTmpVisible(true);
        }

        /// <summary>
        /// Creates the TMP title and description once, under the popup. The title auto-sizes from
        /// 32 down to 22 on one line with an ellipsis. The description wraps, auto-sizes from 32
        /// down to 18, and truncates. Both have a black outline and ignore raycasts, so clicks
        /// reach the buttons.
        /// </summary>
        private void EnsureTraitPopupTmp()
        {
            if (_traitPopupNameTmp != null && _traitPopupDescTmp != null)
            {
                return;
            }

            TMP_FontAsset font = GetTraitPopupTmpFont();

            GameObject nameObject = new GameObject(
                "TraitPopupNameTMP",
                typeof(RectTransform),
                typeof(TextMeshProUGUI));
            nameObject.transform.SetParent(_skillPopup.transform, false);

            _traitPopupNameTmp = nameObject.GetComponent<TextMeshProUGUI>();
            _traitPopupNameTmp.font = font;
            _traitPopupNameTmp.fontSize = 32;
            _traitPopupNameTmp.color = Color.white;
            _traitPopupNameTmp.outlineColor = Color.black;
            _traitPopupNameTmp.outlineWidth = 0.12f;
            _traitPopupNameTmp.alignment = TextAlignmentOptions.Center;
            _traitPopupNameTmp.textWrappingMode = TextWrappingModes.NoWrap;
            _traitPopupNameTmp.overflowMode = TextOverflowModes.Ellipsis;
            _traitPopupNameTmp.enableAutoSizing = true;
            _traitPopupNameTmp.fontSizeMin = 22;
            _traitPopupNameTmp.fontSizeMax = 32;
            _traitPopupNameTmp.raycastTarget = false;

            GameObject descObject = new GameObject(
                "TraitPopupDescriptionTMP",
                typeof(RectTransform),
                typeof(TextMeshProUGUI));
            descObject.transform.SetParent(_skillPopup.transform, false);

            _traitPopupDescTmp = descObject.GetComponent<TextMeshProUGUI>();
            _traitPopupDescTmp.font = font;
            _traitPopupDescTmp.fontSize = 32;
            _traitPopupDescTmp.color = Color.white;
            _traitPopupDescTmp.outlineColor = Color.black;
            _traitPopupDescTmp.outlineWidth = 0.1f;
            _traitPopupDescTmp.alignment = TextAlignmentOptions.TopLeft;
            _traitPopupDescTmp.textWrappingMode = TextWrappingModes.Normal;
            _traitPopupDescTmp.overflowMode = TextOverflowModes.Truncate;
            _traitPopupDescTmp.lineSpacing = 1.15f;
            _traitPopupDescTmp.enableAutoSizing = true;
            _traitPopupDescTmp.fontSizeMin = 18;
            _traitPopupDescTmp.fontSizeMax = 32;
            _traitPopupDescTmp.raycastTarget = false;

            SetTraitPopupTmpVisible(false);
        }

        /// <summary>
        /// The legacy and TMP texts are mutually exclusive: true shows the TMP texts and hides the
        /// legacy title and description, and false does the reverse.
        /// </summary>
        private void SetTraitPopupTmpVisible(bool visible)
        {
            if (_skillPopupName != null)
            {
                _skillPopupName.gameObject.SetActive(!visible);
            }

            if (_skillPopupDesc != null)
            {
                _skillPopupDesc.gameObject.SetActive(!visible);
            }

            if (_traitPopupNameTmp != null)
            {
                _traitPopupNameTmp.gameObject.SetActive(visible);
            }

            if (_traitPopupDescTmp != null)
            {
                _traitPopupDescTmp.gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// Copies anchors, pivot, position, size, scale and rotation, so a target under the same
        /// parent covers the same area as the source.
        /// </summary>
        private static void CopyPopupTextRect(Text source, RectTransform target)
        {
            if (source == null || target == null)
            {
                return;
            }

            RectTransform sourceRect = source.rectTransform;
            target.anchorMin = sourceRect.anchorMin;
            target.anchorMax = sourceRect.anchorMax;
            target.pivot = sourceRect.pivot;
            target.anchoredPosition = sourceRect.anchoredPosition;
            target.sizeDelta = sourceRect.sizeDelta;
            target.localScale = sourceRect.localScale;
            target.localRotation = sourceRect.localRotation;
        }

        /// <summary>
        /// Builds a TMP font asset from a font in Resources on first use and keeps it in a static
        /// field shared by every panel. It uses sampling size 64, padding 8, SDFAA rendering and a
        /// 1024×1024 atlas filled on demand, with multi-atlas support on. If loading fails, nothing
        /// is cached and the TMP default font is returned, so later calls try the load again.
        /// </summary>
        private static TMP_FontAsset GetTraitPopupTmpFont()
        {
            if (_traitPopupTmpFont != null)
            {
                return _traitPopupTmpFont;
            }

            Font staticFont = Resources.Load<Font>("GameApp/Fonts/madoufmg");
            if (staticFont != null)
            {
                _traitPopupTmpFont = TMP_FontAsset.CreateFontAsset(
                    staticFont,
                    64,
                    8,
                    UnityEngine.TextCore.LowLevel.GlyphRenderMode.SDFAA,
                    1024,
                    1024,
                    AtlasPopulationMode.Dynamic,
                    true);
            }

            return _traitPopupTmpFont != null ? _traitPopupTmpFont : TMP_Settings.defaultFontAsset;
        }


        /// <summary>
        /// Resets the popup to its neutral state before hiding it, so a reopened popup starts
        /// without the equipment controls or the TMP texts.
        /// </summary>
        private void CloseSkillPopup()
        {
            PrepareStandardPopup();

            if (_skillPopup != null)
            {
                _skillPopup.SetActive(false);
            }
        }

        /// <summary>
        /// Repeats the evolution checks, then rewrites the owned character in place as the evolved
        /// one. The old ID is registered as acquired, the evolved stats are derived, and the
        /// character ID is switched. Rarity, stats and level are copied, and the earlier experience
        /// is written back after SetLevel. Skills are fitted to the evolved character's initial
        /// count, then the save is written, the panel redisplayed without voice, and
        /// EvolutionCompleted raised.
        /// </summary>
        private void Evolution()
        {
            if (_owned == null || _data == null || _context == null)
            {
                return;
            }

            if (!_data.CanEvolution)
            {
                return;
            }

            if (_data.EvolutionLevel > 0 && _owned.Stats.Level < _data.EvolutionLevel)
            {
                return;
            }

            CharacterData evolved = _context.StaticData.Characters.GetRequiredData(_data.EvolutionCharacterID);

            _context.Save.RegisterCharacterAcquired(_owned.CharacterID);

            CharacterSaveStats stats = _owned.Stats;
            // Read before any change, so the experience written back after SetLevel is the value
            // from before the evolution.
            int currentExp = stats.Exp;

            // Derived from the old data and stats before SetCharacterID. stats is the same object
            // as _owned.Stats, so the setters below change the owned character directly.
            CharacterSaveStats evolvedStats = CharacterStatsFactory.CreateEvolutionStats(
                _data,
                evolved,
                stats,
                new CharacterLevelUpSettings()
            );

            _owned.SetCharacterID(evolved.ID);

            // 図鑑に進化後のIDを追加する。
            _context.Save.RegisterCharacterAcquired(evolved.ID);

            stats.SetCharaRarity(evolvedStats.CharaRarity);

            stats.SetStats(
                evolvedStats.HpMax,
                evolvedStats.PhysicalAttack,
                evolvedStats.MagicAttack,
                evolvedStats.Speed,
                evolvedStats.Reel1SlotCapacity,
                evolvedStats.Reel2SlotCapacity,
                evolvedStats.Reel3SlotCapacity,
                evolvedStats.Reel4SlotCapacity
            );

            stats.SetLevel(evolvedStats.Level);
            stats.SetExp(currentExp);

            // スキル数を進化後キャラの初期スキル数に合わせ、超過分を外し不足分を初期スキルで補う。
            while (_owned.SkillCount > evolved.InitialSkillIDs.Count)
            {
                _owned.RemoveSkillAt(_owned.SkillCount - 1);
            }

            // For an evolved character with 3 initial skills, owning 5 skills removes the last
            // two, and owning 1 adds the initial skills at indices 1 and 2. Skills that are kept
            // stay in their slots, and only missing positions are filled.
            for (int i = _owned.SkillCount; i < evolved.InitialSkillIDs.Count; i++)
            {
                _owned.AddSkillID(evolved.InitialSkillIDs[i]);
            }

            _context.Save.Save("Evolution");

            // Redisplays with the evolved data, so the buttons, stats and skills show the new form
            // before listeners run.
            Show(_owned, evolved, _context, false);
            EvolutionCompleted?.Invoke(_owned, evolved);
        }

        /// <summary>
        /// Plain copy of the RectTransform values the popup layouts change. Capture returns null
        /// for a missing rect, and Apply ignores a null target.
        /// </summary>
        private sealed class RectTransformSnapshot
        {
            public Vector2 AnchorMin;
            public Vector2 AnchorMax;
            public Vector2 Pivot;
            public Vector2 AnchoredPosition;
            public Vector2 SizeDelta;
            public Vector3 LocalScale;
            public Quaternion LocalRotation;

            public static RectTransformSnapshot Capture(RectTransform rect)
            {
                if (rect == null)
                {
                    return null;
                }

                return new RectTransformSnapshot
                {
                    AnchorMin = rect.anchorMin,
                    AnchorMax = rect.anchorMax,
                    Pivot = rect.pivot,
                    AnchoredPosition = rect.anchoredPosition,
                    SizeDelta = rect.sizeDelta,
                    LocalScale = rect.localScale,
                    LocalRotation = rect.localRotation
                };
            }

            public void Apply(RectTransform rect)
            {
                if (rect == null)
                {
                    return;
                }

                rect.anchorMin = AnchorMin;
                rect.anchorMax = AnchorMax;
                rect.pivot = Pivot;
                rect.anchoredPosition = AnchoredPosition;
                rect.sizeDelta = SizeDelta;
                rect.localScale = LocalScale;
                rect.localRotation = LocalRotation;
            }
        }

        /// <summary>
        /// Copy of the Text settings the popup views change, including the best-fit, overflow and
        /// alignment that CopyTextAppearance leaves out. Apply ends with SetAllDirty, so the text
        /// redraws with the restored settings.
        /// </summary>
        private sealed class TextAppearanceSnapshot
        {
            public Font Font;
            public int FontSize;
            public FontStyle FontStyle;
            public Color Color;
            public Material Material;
            public float LineSpacing;
            public bool SupportRichText;
            public bool ResizeTextForBestFit;
            public int ResizeTextMinSize;
            public int ResizeTextMaxSize;
            public HorizontalWrapMode HorizontalOverflow;
            public VerticalWrapMode VerticalOverflow;
            public TextAnchor Alignment;

            public static TextAppearanceSnapshot Capture(Text source)
            {
                if (source == null)
                {
                    return null;
                }

                return new TextAppearanceSnapshot
                {
                    Font = source.font,
                    FontSize = source.fontSize,
                    FontStyle = source.fontStyle,
                    Color = source.color,
                    Material = source.material,
                    LineSpacing = source.lineSpacing,
                    SupportRichText = source.supportRichText,
                    ResizeTextForBestFit = source.resizeTextForBestFit,
                    ResizeTextMinSize = source.resizeTextMinSize,
                    ResizeTextMaxSize = source.resizeTextMaxSize,
                    HorizontalOverflow = source.horizontalOverflow,
                    VerticalOverflow = source.verticalOverflow,
                    Alignment = source.alignment
                };
            }

            public void Apply(Text target)
            {
                if (target == null)
                {
                    return;
                }

                target.font = Font;
                target.fontSize = FontSize;
                target.fontStyle = FontStyle;
                target.color = Color;
                target.material = Material;
                target.lineSpacing = LineSpacing;
                target.supportRichText = SupportRichText;
                target.resizeTextForBestFit = ResizeTextForBestFit;
                target.resizeTextMinSize = ResizeTextMinSize;
                target.resizeTextMaxSize = ResizeTextMaxSize;
                target.horizontalOverflow = HorizontalOverflow;
                target.verticalOverflow = VerticalOverflow;
                target.alignment = Alignment;
                target.SetAllDirty();
            }
        }
    }
}
