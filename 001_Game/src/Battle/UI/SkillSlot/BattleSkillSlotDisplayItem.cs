/*
 * Drives the on-screen entry for one numbered skill slot. Initialize records the slot number and
 * skill, resets the position and background colour, and fills the texts and category icon through
 * SetSkill. PlaySelected and PlayUnselected move the entry along local Z relative to a base
 * position captured in Awake or Initialize and tint the background. PlaySkillChangedTask plays a
 * punch-scale as a coroutine. These presentations share one tween field, and each stops the
 * running tween first, so only the latest one animates the transform; Show and HideTask use an
 * optional scale effect and otherwise switch the GameObject on or off.
 */
using System;
using System.Collections;
using Game.Battle.Skill;
using SimpleGameFramework;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace Game.Battle.UI.SkillSlot
{
    /// <summary>
    /// Controls one displayed skill-slot entry.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BattleSkillSlotDisplayItem : MonoBehaviour
    {
        [Header("Text")]
        [SerializeField] private Text _slotNumberText;
        [SerializeField] private Text _skillNameText;

        [Header("Image")]
        [SerializeField] private Image _backgroundImage;
        [SerializeField] private Image _categoryIconImage;

        [Header("Category Icon Resources")]
        [Tooltip("Resourcesフォルダからの相対パス。実際の読み込み先は Skill/Icon/{SkillCategory名}。")]
        [SerializeField] private string _categoryIconResourcesRootPath = "Skill/Icon";

        [Header("Show / Hide")]
        [Tooltip("非表示時に縮小演出を再生する。未設定の場合は即時表示・即時非表示になる。")]
        [SerializeField] private ScaleShowHideEffect _scaleShowHideEffect;

        [Header("Selected Presentation")]
        [SerializeField] private Color _selectedColor = Color.white;
        [Tooltip("選択スロットを手前側へ送るローカルZ距離。XY平面配置用。")]
        [SerializeField] private float _selectedScrollLocalZ = 0.1f;
        [SerializeField, Min(0f)] private float _selectedScrollDuration = 0.25f;
        [SerializeField] private Ease _selectedScrollEase = Ease.OutQuad;
        [SerializeField] private Vector3 _selectedPunchScale = new Vector3(0.14f, 0.14f, 0f);
        [SerializeField, Min(0f)] private float _selectedPunchDuration = 0.30f;
        [SerializeField, Min(0f)] private int _selectedPunchVibrato = 8;
        [SerializeField, Range(0f, 1f)] private float _selectedPunchElasticity = 0.75f;

        [Header("Unselected Presentation")]
        [Tooltip("非選択スロットを奥側へ送るローカルZ距離。XY平面配置用。")]
        [SerializeField] private float _unselectedScrollLocalZ = 0.1f;
        [SerializeField, Min(0f)] private float _unselectedScrollDuration = 0.25f;
        [SerializeField] private Ease _unselectedScrollEase = Ease.OutQuad;

        [Header("Skill Change Presentation")]
        [SerializeField] private Vector3 _skillChangedPunchScale = new Vector3(0.20f, 0.20f, 0f);
        [SerializeField, Min(0f)] private float _skillChangedPunchDuration = 0.35f;
        [SerializeField, Min(0f)] private int _skillChangedPunchVibrato = 9;
        [SerializeField, Range(0f, 1f)] private float _skillChangedPunchElasticity = 0.8f;

        /// <summary>
        /// Colour read from the background image in Awake and put back by Initialize and
        /// PlayUnselected; if no image is assigned it keeps its default value, but it is then never
        /// applied.
        /// </summary>
        private Color _defaultBackgroundColor;
        /// <summary>
        /// Base position for both the selected and unselected Z offsets; it is read again in
        /// Initialize so that a slot which has been laid out again scrolls from its new place.
        /// </summary>
        private Vector3 _initialLocalPosition;
        /// <summary>
        /// The one tween shared by the selection, deselection and skill-change presentations; it is
        /// set to null when a tween completes or when KillSelectionTween runs.
        /// </summary>
        private Tween _selectionTween;
        private int _slotNumber;
        private SkillData _skill;

        public int SlotNumber => _slotNumber;
        public SkillData Skill => _skill;

        private void Awake()
        {
            if (_backgroundImage != null)
            {
                _defaultBackgroundColor = _backgroundImage.color;
            }
            _initialLocalPosition = transform.localPosition;
        }

        /// <summary>
        /// Kills any running tween so that DOTween stops animating the transform of an object that
        /// is being destroyed.
        /// </summary>
        private void OnDestroy()
        {
            KillSelectionTween();
        }

        /// <summary>
        /// Slot numbers start at 1, and zero or a negative number throws before any state changes.
        /// Otherwise the method stops any animation, takes the current local position as the new
        /// base and restores the default background, so the entry starts out looking unselected.
        /// </summary>
        public void Initialize(int slotNumber, SkillData skill)
        {
            if (slotNumber <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(slotNumber), slotNumber,
                    "Slot number must be greater than zero.");
            }

            _slotNumber = slotNumber;
            _skill = skill;
            _initialLocalPosition = transform.localPosition;
            KillSelectionTween();
            transform.localPosition = _initialLocalPosition;

            if (_backgroundImage != null)
            {
                _backgroundImage.color = _defaultBackgroundColor;
            }

            if (_slotNumberText != null)
            {
                _slotNumberText.text = slotNumber.ToString();
            }

            SetSkill(skill);
        }

        /// <summary>
        /// A null skill is allowed: the name text becomes empty and the icon lookup uses
        /// SkillCategory.Nothing.
        /// </summary>
        public void SetSkill(SkillData skill)
        {
            _skill = skill;

            if (_skillNameText != null)
            {
                _skillNameText.text = skill?.SlotName ?? "";
            }

            SetCategoryIcon(skill?.SkillCategory ?? SkillCategory.Nothing);
        }

        /// <summary>
        /// Coroutine that a caller can yield on to wait until the punch has finished; with a zero
        /// duration it ends at once, after stopping any selection tween.
        /// </summary>
        public IEnumerator PlaySkillChangedTask()
        {
            KillSelectionTween();

            if (_skillChangedPunchDuration <= 0f)
            {
                yield break;
            }

            _selectionTween = transform.DOPunchScale(
                _skillChangedPunchScale,
                _skillChangedPunchDuration,
                _skillChangedPunchVibrato,
                _skillChangedPunchElasticity);
            yield return _selectionTween.WaitForCompletion();
            _selectionTween = null;
        }

        public void Show()
        {
            if (_scaleShowHideEffect != null)
            {
                _scaleShowHideEffect.Show();
                return;
            }

            gameObject.SetActive(true);
        }

        /// <summary>
        /// Moves the entry by _selectedScrollLocalZ from its base position and then chains a punch
        /// scale once the move completes. The nested OnComplete points _selectionTween at the
        /// punch, so a later kill stops whichever stage is running. For example, a base of (0,0,0)
        /// with the default 0.1 moves to (0,0,0.1).
        /// </summary>
        public void PlaySelected()
        {
            KillSelectionTween();
            var selectedLocalPosition = _initialLocalPosition + new Vector3(0f, 0f, _selectedScrollLocalZ);
            if (_selectedScrollDuration <= 0f)
            {
                transform.localPosition = selectedLocalPosition;
                return;
            }

            if (_backgroundImage != null)
            {
                _backgroundImage.color = _selectedColor;
            }

            if (_selectedPunchDuration <= 0f)
            {
                return;
            }

            _selectionTween = transform.DOLocalMove(
                    selectedLocalPosition,
                    _selectedScrollDuration)
                .SetEase(_selectedScrollEase)
                .OnComplete(() =>
                {
                    _selectionTween = transform.DOPunchScale(
                            _selectedPunchScale,
                            _selectedPunchDuration,
                            _selectedPunchVibrato,
                            _selectedPunchElasticity)
                        .OnComplete(() => _selectionTween = null);
                });
        }

        /// <summary>
        /// Restores the default colour and moves the entry to the base plus
        /// _unselectedScrollLocalZ; a zero or negative duration snaps it there instead.
        /// </summary>
        public void PlayUnselected()
        {
            KillSelectionTween();
            if (_backgroundImage != null)
            {
                _backgroundImage.color = _defaultBackgroundColor;
            }

            var unselectedLocalPosition = _initialLocalPosition + new Vector3(0f, 0f, _unselectedScrollLocalZ);
            if (_unselectedScrollDuration <= 0f)
            {
                transform.localPosition = unselectedLocalPosition;
                return;
            }

            _selectionTween = transform.DOLocalMove(
                    unselectedLocalPosition,
                    _unselectedScrollDuration)
                .SetEase(_unselectedScrollEase)
                .OnComplete(() => _selectionTween = null);
        }

        /// <summary>
        /// Coroutine: without a scale effect the object is deactivated at once; otherwise the
        /// caller waits on the effect's HideRoutine.
        /// </summary>
        public IEnumerator HideTask()
        {
            KillSelectionTween();
            if (_scaleShowHideEffect == null)
            {
                gameObject.SetActive(false);
                yield break;
            }

            yield return _scaleShowHideEffect.HideRoutine();
        }

        /// <summary>
        /// Loads a sprite named after the enum value under the configured Resources root. A blank
        /// root falls back to "Skill/Icon", and a trailing slash is trimmed, so the root
        /// "Skill/Icon/" with category Nothing gives "Skill/Icon/Nothing". If the sprite is not
        /// found, the image is disabled rather than shown empty.
        /// </summary>
        private void SetCategoryIcon(SkillCategory skillCategory)
        {
            if (_categoryIconImage == null)
            {
                return;
            }

            var resourcesRootPath = string.IsNullOrWhiteSpace(_categoryIconResourcesRootPath)
                ? "Skill/Icon"
                : _categoryIconResourcesRootPath.TrimEnd('/');
            var iconPath = $"{resourcesRootPath}/{skillCategory}";
            var icon = Resources.Load<Sprite>(iconPath);
            _categoryIconImage.sprite = icon;
            _categoryIconImage.enabled = icon != null;
        }

        /// <summary>
        /// The IsActive check avoids killing a tween that DOTween has already finished or released;
        /// the field is set to null in either case.
        /// </summary>
        private void KillSelectionTween()
        {
            if (_selectionTween != null && _selectionTween.IsActive())
            {
                _selectionTween.Kill();
            }
            _selectionTween = null;
        }
    }
}
