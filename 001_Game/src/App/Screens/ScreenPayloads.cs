/*
 * Immutable payload objects handed to screens when they open, each carrying only what the
 * receiving screen needs. The map and formation-select payloads pass the chosen chapter and stage
 * along, and the result payload carries display strings. BattleLaunchPayload covers both stage
 * battles and online battles, which it tells apart only by whether an enemy list is present.
 */
using System.Collections.Generic;
using Game.App.Content;
using Game.Character;
using DG.Tweening;
using SimpleGameFramework;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Game.App.Screens
{
    public sealed class JapanMapPayload
    {
        public ChapterDefinition Chapter { get; }

        public JapanMapPayload(ChapterDefinition chapter)
        {
            Chapter = chapter;
        }
    }

    public sealed class FormationSelectPayload
    {
        public ChapterDefinition Chapter { get; }
        public JapanStageDefinition Stage { get; }

        public FormationSelectPayload(ChapterDefinition chapter, JapanStageDefinition stage)
        {
            Chapter = chapter;
            Stage = stage;
        }
    }

    public sealed class OnlineBattleResultPayload
    {
        public string RewardItemName { get; }
        public string FactionResultMessage { get; }

        public OnlineBattleResultPayload(string rewardItemName, string factionResultMessage = "")
        {
            // Null arguments become empty strings, so screens reading these properties need no
            // null checks.
            RewardItemName = rewardItemName ?? "";
            FactionResultMessage = factionResultMessage ?? "";
        }
    }

    public sealed class BattleLaunchPayload
    {
        public ChapterDefinition Chapter { get; }
        public JapanStageDefinition Stage { get; }
        public string FormationID { get; }
        public BattleDifficulty Difficulty { get; }
        public IReadOnlyList<OwnedCharacterSaveData> OnlineEnemies { get; }
        public string OnlineOpponentName { get; }
        public string OnlinePlayerID { get; }
        public string OnlineOpponentID { get; }
        public string OnlineBattleID { get; }
        public string OnlineServerUrl { get; }
        public string OnlineOwnerToken { get; }
        /// <summary>
        /// Online mode depends only on the enemy list, so calling ForOnline with a null enemies
        /// argument yields a payload that reports itself as offline.
        /// </summary>
        public bool IsOnline => OnlineEnemies != null;

        /// <summary>
        /// Stage battles leave every Online* property null rather than empty, and the null
        /// OnlineEnemies keeps IsOnline false.
        /// </summary>
        public BattleLaunchPayload(ChapterDefinition chapter, JapanStageDefinition stage, string formationID, BattleDifficulty difficulty = BattleDifficulty.Take)
        {
            Chapter = chapter;
            Stage = stage;
            FormationID = formationID;
            Difficulty = difficulty;
        }

        /// <summary>
        /// Private, so online payloads can only be built through ForOnline. Chapter and Stage stay
        /// null here, and the id, url and token fields are turned into empty strings when null,
        /// while formationID and opponentName pass through exactly as given.
        /// </summary>
        BattleLaunchPayload(string formationID, string opponentName, IReadOnlyList<OwnedCharacterSaveData> enemies, string playerID, string opponentID, string battleID, string serverUrl, string ownerToken)
        {
            FormationID = formationID;
            OnlineOpponentName = opponentName;
            OnlineEnemies = enemies;
            OnlinePlayerID = playerID ?? "";
            OnlineOpponentID = opponentID ?? "";
            OnlineBattleID = battleID ?? "";
            OnlineServerUrl = serverUrl ?? "";
            OnlineOwnerToken = ownerToken ?? "";
            Difficulty = BattleDifficulty.Take;
        }

        public static BattleLaunchPayload ForOnline(string formationID, string opponentName, IReadOnlyList<OwnedCharacterSaveData> enemies, string playerID = "", string opponentID = "", string battleID = "", string serverUrl = "", string ownerToken = "")
        {
            return new BattleLaunchPayload(formationID, opponentName, enemies, playerID, opponentID, battleID, serverUrl, ownerToken);
        }
    }
}
