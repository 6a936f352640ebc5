/*
 * Serializable data shapes for online ranking: a shared formation with owner, update stamp and
 * character list, east and west faction scores, and the request bodies for choosing a faction and
 * starting a battle. Public fields with defaults give "none" as the faction when none is set.
 */
using System;
using System.Collections.Generic;
using Game.Character;

namespace Game.App.Screens
{
    [Serializable]
    public sealed class OnlineFormation
    {
        public string id;
        public string name;
        public string ownerId;
        public string ownerName;
        public long updatedAt;
        public string faction = "none";
        public List<OwnedCharacterSaveData> characters = new List<OwnedCharacterSaveData>();
    }

    [Serializable]
    internal sealed class OnlineFactionStatus
    {
        public int eastScore;
        public int westScore;
        public string faction = "none";
    }

    [Serializable]
    internal sealed class OnlineFactionRequest
    {
        public string ownerId;
        public string faction;
    }

    [Serializable]
    internal sealed class OnlineBattleStartRequest
    {
        public string challengerId;
        public string opponentId;
    }
}
