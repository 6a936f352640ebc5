/*
 * Plain data for an online battle start reply; Serializable lets Unity serialize its public
 * fields.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Application = UnityEngine.Application;

namespace Game.App.Screens
{
    [Serializable]
    internal sealed class OnlineBattleStartResponse
    {
        public bool affectsScore;
        public string battleId = "";
        /// <summary>
        /// Both faction fields start as "none" until assigned.
        /// </summary>
        public string challengerFaction = "none";
        public string opponentFaction = "none";
    }
}
