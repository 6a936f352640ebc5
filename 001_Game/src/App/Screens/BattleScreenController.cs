using System.Collections.Generic;
using System.Linq;
using Game.App.BattleIntroMovie;
using Game.App.Content;
using Game.App.Navigation;
using Game.App.Save;
using Game.Battle;
using Game.Character;
using UnityEngine;

namespace Game.App.Screens
{
    /// <summary>
    /// Battle screen: makes the battle request from the map's payload, opens the battle view after
    /// the intro movie, and keeps the result in the save before going back to the map.
    /// </summary>
    public sealed class BattleScreenController : UIScreenBase
    {
        [SerializeField] private GameObject _battleView;
        private BattleLaunchPayload _payload;
        private BattleStartRequest _request;
        private BattleSceneController _battle;
        private List<BattleUnit> _enemies;
        private readonly List<string> _recruitedCharacterIDs = new List<string>();
        private Camera _menuCamera;

        public override void OnOpened(object payload)
        {
            _payload = (BattleLaunchPayload)payload;
            // The battle view brings its own MainCamera; the menu one rests so Camera.main is the battle's.
            _menuCamera = Camera.main;
            if (_menuCamera != null) _menuCamera.enabled = false;
            _request = CreateRequest();
            BattleStartMovieBridge.PlayMatchedMovieBeforeBattle(
                _request.PlayerCharacters.Select(c => c.CharacterID).ToList(),
                _request.EnemyCharacters.Select(c => c.CharacterID).ToList(),
                OpenBattle);
        }

        public override void OnClosing()
        {
            if (_menuCamera != null) _menuCamera.enabled = true;
        }

        /// <summary>
        /// The formation's own save characters (level-ups land in the save) against the stage's
        /// enemies as they appear for that party.
        /// </summary>
        private BattleStartRequest CreateRequest()
        {
            GameStaticDataService data = Context.StaticData;
            BattleFormationSaveData formation = Context.Save.GetFormation(_payload.FormationID) ?? Context.Save.GetActiveFormation();
            List<OwnedCharacterSaveData> party = formation.CharacterInstanceIDs.Select(Context.Save.FindOwned).Where(c => c != null).ToList();
            var partyIDs = new HashSet<string>(party.Select(c => c.CharacterID));
            var enemies = new List<OwnedCharacterSaveData>();
            foreach (StageEnemyDefinition enemy in _payload.Stage.Enemies)
            {
                StageEnemyDefinition resolved = enemy?.ResolveForParty(partyIDs);
                if (resolved != null)
                {
                    enemies.Add(CharacterStatsFactory.CreateOwnedCharacter(data.Characters.GetRequiredData(resolved.CharacterID), resolved.PotentialRank));
                }
            }
            string stageID = _payload.Stage.StageID;
            return new BattleStartRequest(party, enemies, data.Characters, data.Skills, data.Traits, data.Items,
                stageID, Random.Range(0, int.MaxValue), true, data.GetJapanMapEntry(stageID)?.Name ?? stageID);
        }

        private void OpenBattle()
        {
            // Pending before the view's Start, which takes it and runs the battle.
            BattleStartRequestHolder.SetPending(_request);
            _battle = Instantiate(_battleView, transform, false).GetComponent<BattleSceneController>();
            _battle.SetBattleDifficulty(_payload.Difficulty);
            _battle.ApplyEnemyLevelsFromPlayerAverage(_request);
            _battle.ApplyEnemyDifficultyScaling(_request, _payload.Difficulty);
            // The session is gone by BattleFinished, so its enemies are kept to see who fell.
            _battle.CommandResolved += _ => _enemies ??= new List<BattleUnit>(_battle.Session.EnemyUnits);
            _battle.RecruitCharacterFinished += (accepted, characterID) => { if (accepted) _recruitedCharacterIDs.Add(characterID); };
            _battle.BattleFinished += KeepResult;
        }

        private void KeepResult(BattleResult result)
        {
            GameSaveService save = Context.Save;
            if (result.Outcome == BattleOutcome.PlayerVictory)
            {
                save.MarkStageCleared(_request.StageID, _payload.Stage.NeighborStageIDs);
            }
            if (result.Outcome != BattleOutcome.Escaped && _enemies != null)
            {
                foreach (BattleUnit enemy in _enemies.Where(e => e.IsDead)) save.RegisterCharacterDefeated(enemy.Character.CharacterID);
            }
            foreach (string itemID in result.DroppedItemIDs) save.AddItem(itemID, 1);
            foreach (string characterID in _recruitedCharacterIDs)
            {
                save.Current.OwnedCharacters.Add(CharacterStatsFactory.CreateAcquiredOwnedCharacter(Context.StaticData.Characters.GetRequiredData(characterID), _payload.Difficulty));
                save.RegisterCharacterAcquired(characterID);
            }
            save.Save("Battle");
            Flow.Back(new JapanMapPayload(_payload.Chapter));
        }
    }
}
