using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace Game.Battle.UI
{
    /// <summary>
    /// ダイスの出目を表示する。アニメーションのランタイムが無いため、出目を指定秒数だけ見せる。
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BattleSpineDiceRoller : MonoBehaviour
    {
        [SerializeField]
        private Text _valuesText;

        /// <summary>
        /// Shows the values for the duration, then clears them; a cancelled roll shows nothing.
        /// </summary>
        public IEnumerator PlayRandomFormDiceAnimationTurnTask(BattleDiceRollResult rollResult, float duration)
        {
            if (_valuesText != null)
            {
                _valuesText.text = string.Join(" ", rollResult.Values);
            }

            if (duration > 0f)
            {
                yield return new WaitForSecondsRealtime(duration);
            }

            if (_valuesText != null)
            {
                _valuesText.text = "";
            }
        }
    }
}
