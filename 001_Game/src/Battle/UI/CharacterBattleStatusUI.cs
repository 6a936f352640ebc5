/*
 * Keeps one character's status panel up to date during battle. Initialize subscribes to the
 * character's HP changes and draws the name and HP. BindStatusAilments subscribes to an ailment
 * collection and redraws its names. ShowDiceResult shows a dice total that a coroutine hides after
 * a delay. Clear undoes both subscriptions and the dice display, and Initialize calls it first, so
 * a panel can be rebound to another character without keeping old handlers.
 */
using System.Collections;
using System.Collections.Generic;
using Game.Battle.Character;
using Game.Battle.StatusAilment;
using Game.Character;
using SimpleGameFramework;
using UnityEngine;
using UnityEngine.UI;

namespace Game.Battle.UI
{
    /// <summary>
    /// バトル中のキャラクター1体の名前、HP、状態異常、ダイス出目を表示します。
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CharacterBattleStatusUI : MonoBehaviour
    {
        [Header("Text")]
        [SerializeField] private Text _nameText;
        [SerializeField] private Text _hpText;
        [Tooltip("{0} が現在HP、{1} が最大HPに置き換わります。")]
        [SerializeField] private string _hpFormat = "{0}/{1}";
        [SerializeField] private Text _statusAilmentText;
        [SerializeField] private Text _diceResultText;

        [Header("HP")]
        [Tooltip("0〜1 のHP割合を表示するゲージ。")]
        [SerializeField] private Slider _hpGauge;
        [SerializeField] private UIStatusColorController _hpColorController;
        [SerializeField, Range(0f, 1f)] private float _cautionHpRate = 0.5f;
        /// <summary>
        /// Danger is checked before Caution. If this rate were set above the caution rate, Caution
        /// could never show.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float _dangerHpRate = 0.25f;
        [Tooltip("戦闘不能の間だけ表示する。")]
        [SerializeField] private GameObject _deadRoot;

        [Header("Dice")]
        [SerializeField, Min(0f)] private float _diceResultDuration = 1.5f;

        private BattleCharacter _character;
        private StatusAilmentCollection _statusAilments;
        /// <summary>
        /// The running hide coroutine is kept so that a new result or Clear can stop it before its
        /// delay ends.
        /// </summary>
        private Coroutine _diceResultRoutine;

        public void Initialize(BattleCharacter character)
        {
            // Clear first removes the handler and ailment binding of any previous character.
            Clear();
            // The character must not be null, because the subscription below dereferences it.
            _character = character;
            // HpChanged is raised before Died and Revived, so it alone keeps the display current.
            _character.HpChanged += HandleHpChanged;

            RefreshName();
            RefreshHp();
        }

        /// <summary>
        /// Unsubscribes from the character and the ailments and hides the dice result.
        /// </summary>
        public void Clear()
        {
            // Unbinding the ailments also empties the ailment text.
            BindStatusAilments(null);
            HideDiceResult();

            if (_character == null)
            {
                return;
            }

            _character.HpChanged -= HandleHpChanged;
            _character = null;
        }

        public void BindStatusAilments(StatusAilmentCollection statusAilments)
        {
            // The old collection is unsubscribed first, so binding the same collection again, or
            // another one, never leaves two handlers.
            if (_statusAilments != null)
            {
                _statusAilments.Changed -= RefreshStatusAilments;
            }

            _statusAilments = statusAilments;

            if (_statusAilments != null)
            {
                _statusAilments.Changed += RefreshStatusAilments;
            }

            // The text is redrawn now instead of waiting for the next Changed event.
            RefreshStatusAilments();
        }

        /// <summary>
        /// The name can change during battle, for example with a transformation.
        /// </summary>
        public void RefreshName()
        {
            if (_nameText != null && _character != null)
            {
                _nameText.text = _character.Name;
            }
        }

        /// <summary>
        /// Shows the total for a while, then hides it.
        /// </summary>
        public void ShowDiceResult(int diceTotal)
        {
            // Any earlier hide coroutine is stopped, so the new total stays on screen for the full
            // duration.
            HideDiceResult();

            if (_diceResultText == null)
            {
                return;
            }

            _diceResultText.text = diceTotal.ToString();
            _diceResultText.gameObject.SetActive(true);

            // StartCoroutine needs an active and enabled component. If it is not, the total stays
            // shown until the next ShowDiceResult or Clear hides it.
            if (isActiveAndEnabled)
            {
                _diceResultRoutine = StartCoroutine(HideDiceResultRoutine());
            }
        }

        private void RefreshHp()
        {
            // A character must be bound here. Only Initialize calls this, after it sets the
            // character, along with the HpChanged handler, which is subscribed only while a
            // character is bound.
            CharacterBattleStats stats = _character.Stats;

            if (_hpText != null)
            {
                _hpText.text = string.Format(_hpFormat, stats.Hp, stats.HpMax);
            }

            if (_hpGauge != null)
            {
                // The gauge moves without firing its onValueChanged listeners.
                _hpGauge.SetValueWithoutNotify(stats.HpRate);
            }

            if (_hpColorController != null)
            {
                // With the default rates of 0.5 and 0.25, an HP rate of 0.4 shows Caution, 0.25
                // shows Danger and 0.6 shows Normal.
                _hpColorController.SetStatus(
                    stats.HpRate <= _dangerHpRate ? UIStatusColorType.Danger
                    : stats.HpRate <= _cautionHpRate ? UIStatusColorType.Caution
                    : UIStatusColorType.Normal);
            }

            if (_deadRoot != null)
            {
                _deadRoot.SetActive(stats.IsDead);
            }
        }

        private void RefreshStatusAilments()
        {
            if (_statusAilmentText == null)
            {
                return;
            }

            var names = new List<string>();
            if (_statusAilments != null)
            {
                foreach (StatusAilmentType type in _statusAilments.GetTypes())
                {
                    names.Add(StatusAilmentText.GetDisplayName(type));
                }
            }

            // Each ailment type appears once as its display name, joined with spaces. When there
            // are no ailments, the text is empty.
            _statusAilmentText.text = string.Join(" ", names);
        }

        private void HandleHpChanged(BattleCharacter character, CharacterHpChangeInfo changeInfo)
        {
            RefreshHp();
        }

        private IEnumerator HideDiceResultRoutine()
        {
            // WaitForSeconds uses scaled time, so a time scale of 0 keeps the result on screen.
            yield return new WaitForSeconds(_diceResultDuration);
            // The field is cleared before HideDiceResult runs, so it does not try to stop the
            // coroutine that is already finishing.
            _diceResultRoutine = null;
            HideDiceResult();
        }

        private void HideDiceResult()
        {
            if (_diceResultRoutine != null)
            {
                StopCoroutine(_diceResultRoutine);
                _diceResultRoutine = null;
            }

            if (_diceResultText != null)
            {
                _diceResultText.gameObject.SetActive(false);
            }
        }
    }
}
