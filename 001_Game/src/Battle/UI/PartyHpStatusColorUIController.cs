/*
 * Sets a colour controller to Normal, Caution or Danger from the HP of the whole party added
 * together. Initialize copies the party into its own list, so later additions to or removals from
 * the caller's list are not seen. RefreshColor must be called again whenever HP changes. Clear
 * empties the list and returns the colour to Normal.
 */
using System.Collections.Generic;
using Game.Character;
using SimpleGameFramework;
using UnityEngine;

namespace Game.Battle.UI
{
    /// <summary>
    /// 味方パーティ全体の残りHP割合に応じて、UIの色を通常・注意・危険へ切り替える。
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PartyHpStatusColorUIController : MonoBehaviour
    {
        [SerializeField]
        private UIStatusColorController _statusColorController;

        [SerializeField, Range(0f, 1f)]
        private float _cautionHpRate = 0.5f;

        [SerializeField, Range(0f, 1f)]
        private float _dangerHpRate = 0.25f;

        private readonly List<CharacterBattleData> _party = new List<CharacterBattleData>();

        public void Initialize(List<CharacterBattleData> party)
        {
            _party.Clear();
            if (party != null)
            {
                _party.AddRange(party);
            }

            RefreshColor();
        }

        /// <summary>
        /// The rate is the party's total HP over its total max HP.
        /// </summary>
        public void RefreshColor()
        {
            if (_statusColorController == null)
            {
                return;
            }

            int hp = 0;
            int hpMax = 0;
            // The party entries must not be null, because each one's Stats is read.
            foreach (CharacterBattleData character in _party)
            {
                hp += character.Stats.Hp;
                hpMax += character.Stats.HpMax;
            }

            // An empty party, or a total max HP of zero, counts as full HP. For example, 30 HP out
            // of 100 gives 0.3, which is Caution with the default rates of 0.5 and 0.25, while 20
            // out of 100 is Danger.
            float rate = hpMax > 0 ? (float)hp / hpMax : 1f;
            _statusColorController.SetStatus(
                rate <= _dangerHpRate ? UIStatusColorType.Danger
                : rate <= _cautionHpRate ? UIStatusColorType.Caution
                : UIStatusColorType.Normal);
        }

        public void Clear()
        {
            _party.Clear();
            if (_statusColorController != null)
            {
                _statusColorController.SetStatus(UIStatusColorType.Normal);
            }
        }
    }
}
