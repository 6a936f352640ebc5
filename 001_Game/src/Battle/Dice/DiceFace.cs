/*
 * Numbered die face whose transform up axis serves as its normal.
 */
using UnityEngine;

namespace Game.Battle.Dice
{
    public sealed class DiceFace : MonoBehaviour
    {
        [SerializeField] private int _number = 1;
        public int Number => _number;
        public Vector3 WorldNormal => transform.up;
    }
}
