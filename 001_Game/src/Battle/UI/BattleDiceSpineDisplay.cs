/*
 * Turns an optional background object on or off for the dice animation. If no background is
 * assigned in the Inspector, SetLocalBackgroundEnabled does nothing.
 */
using UnityEngine;

namespace Game.Battle.UI
{
    /// <summary>
    /// ダイス演出の表示先。演出中だけ自分の背景を表示する。
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BattleDiceSpineDisplay : MonoBehaviour
    {
        [SerializeField]
        private GameObject _localBackground;

        public void SetLocalBackgroundEnabled(bool enabled)
        {
            if (_localBackground != null)
            {
                _localBackground.SetActive(enabled);
            }
        }
    }
}
