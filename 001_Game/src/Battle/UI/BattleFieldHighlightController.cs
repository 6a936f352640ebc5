/*
 * Turns on the first diceCount highlights and turns off the rest. For example, with 3 dice and 5
 * highlights, indexes 0–2 go on and 3–4 go off. Zero or a negative count turns every highlight
 * off, and null entries are skipped.
 */
using UnityEngine;

namespace Game.Battle.UI
{
    /// <summary>
    /// 味方がダイスを振った時、振ったダイスの数だけフィールドのハイライトを点灯する。
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BattleFieldHighlightController : MonoBehaviour
    {
        [SerializeField]
        private GameObject[] _diceHighlights = new GameObject[0];

        public void RegisterDiceRoll(int diceCount)
        {
            for (int i = 0; i < _diceHighlights.Length; i++)
            {
                if (_diceHighlights[i] != null)
                {
                    _diceHighlights[i].SetActive(i < diceCount);
                }
            }
        }
    }
}
