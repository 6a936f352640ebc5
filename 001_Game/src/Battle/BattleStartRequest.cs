/*
 * Carries what the battle scene needs to start: both teams, four data databases, the stage ID and
 * display name, a random seed and a rewards flag. The constructor validates each team with
 * CopyAndValidateCharacters. That method requires one to CharacterCountPerTeam non-null entries
 * and copies them into a private list, so later adds or removes on the caller's list do not reach
 * the request; the character objects themselves are shared. Every database is required, and the
 * stage strings are trimmed, with null becoming empty.
 */
using System;
using System.Collections.Generic;
using Game.Battle.Skill;
using Game.Character;
using Game.Item;

namespace Game.Battle
{
    /// <summary>
    /// 戦闘シーンへ引き継ぐ開始情報。
    /// </summary>
    public sealed class BattleStartRequest
    {
        /// <summary>
        /// Maximum team size, also used as the initial capacity of each copied list.
        /// </summary>
        public const int CharacterCountPerTeam = 3;

        private readonly List<OwnedCharacterSaveData> _playerCharacters;
        private readonly List<OwnedCharacterSaveData> _enemyCharacters;

        public IReadOnlyList<OwnedCharacterSaveData> PlayerCharacters => _playerCharacters;

        public IReadOnlyList<OwnedCharacterSaveData> EnemyCharacters => _enemyCharacters;

        public CharacterDataDatabase CharacterDatabase { get; }

        public SkillDataDatabase SkillDatabase { get; }

        public CharacterTraitDataDatabase TraitDatabase { get; }

        public ItemDataDatabase ItemDatabase { get; }

        public string StageID { get; }

        public string StageDisplayName { get; }

        public int RandomSeed { get; }

        /// <summary>
        /// false の場合、戦闘後に経験値、Dewa、アイテム、
        /// 戦闘後回復を適用しない読み取り専用プレビューとして扱う。
        /// </summary>
        public bool RewardsEnabled { get; }

        public BattleStartRequest(
            IReadOnlyList<OwnedCharacterSaveData> playerCharacters,
            IReadOnlyList<OwnedCharacterSaveData> enemyCharacters,
            CharacterDataDatabase characterDatabase,
            SkillDataDatabase skillDatabase,
            CharacterTraitDataDatabase traitDatabase,
            ItemDataDatabase itemDatabase,
            string stageID = "",
            int randomSeed = 0,
            bool rewardsEnabled = true,
            string stageDisplayName = "")
        {
            // Players are validated before enemies, and both teams before the databases, so when
            // several arguments are bad the first exception names playerCharacters.
            _playerCharacters = CopyAndValidateCharacters(playerCharacters, nameof(playerCharacters));
            _enemyCharacters = CopyAndValidateCharacters(enemyCharacters, nameof(enemyCharacters));

            CharacterDatabase = characterDatabase ?? throw new ArgumentNullException(nameof(characterDatabase));
            SkillDatabase = skillDatabase ?? throw new ArgumentNullException(nameof(skillDatabase));
            TraitDatabase = traitDatabase ?? throw new ArgumentNullException(nameof(traitDatabase));
            ItemDatabase = itemDatabase ?? throw new ArgumentNullException(nameof(itemDatabase));

            StageID = stageID?.Trim() ?? string.Empty;
            StageDisplayName = stageDisplayName?.Trim() ?? string.Empty;
            // Stored unchanged; the default is 0 when the caller gives none.
            RandomSeed = randomSeed;
            RewardsEnabled = rewardsEnabled;
        }

        private static List<OwnedCharacterSaveData> CopyAndValidateCharacters(
            IReadOnlyList<OwnedCharacterSaveData> characters,
            string parameterName)
        {
            if (characters == null)
            {
                throw new ArgumentNullException(parameterName);
            }

            // A count of 0 or 4 throws, with a message that reports the actual count.
            if (characters.Count < 1 || characters.Count > CharacterCountPerTeam)
            {
                throw new ArgumentException(
                    $"1～{CharacterCountPerTeam}体のキャラクターが必要です。現在：{characters.Count}体",
                    parameterName);
            }

            List<OwnedCharacterSaveData> copiedCharacters = new List<OwnedCharacterSaveData>(CharacterCountPerTeam);

            for (int i = 0; i < characters.Count; i++)
            {
                OwnedCharacterSaveData character = characters[i];

                // A null at any position throws with that index, for example Index: 1, and no
                // partial list is returned.
                if (character == null)
                {
                    throw new ArgumentException(
                        $"Character is null. Index: {i}",
                        parameterName);
                }

                copiedCharacters.Add(character);
            }

            return copiedCharacters;
        }
    }
}
