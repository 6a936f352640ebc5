/*
 * Sets up a randomized test battle when the component is enabled. It loads the data tables from
 * Resources, registers them and builds lookup databases from them. It checks that characters'
 * learnable skills exist, seeds Unity's global random generator, and draws two teams of three
 * owned characters from one shared pool. It can then overwrite every skill slot with one fixed ID
 * before passing a BattleStartRequest to the scene controller. The seed is set before any draw, so
 * a fixed seed reproduces teams, ranks and skills.
 */
using UnityEngine;
using Game.Character;
using Game.Battle;
using Game.Item;
using UniqueLib.Excel2;
using Game.Battle.Skill;
using Game.Map;
using Lib.Basic;
using System;
using System.Collections.Generic;


public sealed class BattleTestStarter : MonoBehaviour
{
    private const int CharacterCountPerTeam = 3;
    /// <summary>
    /// Skill arrays are built in whole blocks of this many slots, and the final block is filtered
    /// differently in CreateRandomSkillIDs.
    /// </summary>
    private const int SkillSlotCount = CharacterStats.SlotsPerReel;
    /// <summary>
    /// Built once, when the type is first used; if no enum member passes the filter, the throw
    /// surfaces as a TypeInitializationException.
    /// </summary>
    private static readonly CharacterPotentialRank[] SelectablePotentialRanks = CreateSelectablePotentialRanks();
    [SerializeField]
    private BattleSceneController _battleSceneController;
    [SerializeField] private int _fixedRandomSeed = 12345;
    [Header("スキル固定設定")]
    [Tooltip("ここで指定すると指定したスキルのみになる。特定のスキルだけテストする場合に使用する。使わない時は空にする。")]
    [SerializeField] private string _skillIdFixed = "こうげき";


    [Header("Random Test Settings")]

    [Tooltip("ONの場合は毎回同じ編成・個体値・バトル乱数になる。不具合の再現確認に使用する。")]
    [SerializeField]
    private bool _useFixedRandomSeed = false;

    [Tooltip("OFFの場合は、味方と敵を合わせた6体で同一キャラを重複させない。登録キャラ数が足りない場合のみ再利用する。")]
    [SerializeField]
    private bool _allowDuplicateCharacters = false;

    /// <summary>
    /// Runs on every enable, so re-enabling the object reloads and re-registers the tables and
    /// starts another battle.
    /// </summary>
    private void OnEnable()
    {
        ResourcesFileLoader fileLoader = new ResourcesFileLoader();
        CharacterDataTable characterDataTable =
            ExcelTableLoader.LoadFromPath<CharacterDataTable>(
                fileLoader,
                "Data/Character");
        DataTables.Register(characterDataTable);

        SkillDataTable skillDataTable =
    ExcelTableLoader.LoadFromPath<SkillDataTable>(
        fileLoader,
        "Data/Skill");
        DataTables.Register(skillDataTable);

        CharacterTraitDataTable traitTable =
                ExcelTableLoader.LoadFromPath<CharacterTraitDataTable>(
                    fileLoader,
                    "Data/Trait");

        DataTables.Register(traitTable);

        ItemDataTable itemDataTable =
        ExcelTableLoader.LoadFromPath<ItemDataTable>(
            fileLoader,
            "Data/Item");
        DataTables.Register(itemDataTable);

        MapDataTable_Japan mapDataTable_Japan = ExcelTableLoader.LoadFromPath<MapDataTable_Japan>(fileLoader, "Data/Map/Japan");
        DataTables.Register(mapDataTable_Japan);
        CharacterDataDatabase characterDatabase =
            new CharacterDataDatabase(characterDataTable);
        SkillDataDatabase skillDataDatabase =
            new SkillDataDatabase(skillDataTable);
        CharacterTraitDataDatabase traitDatabase =
            new CharacterTraitDataDatabase(traitTable);

        ItemDataDatabase itemDatabase =
            new ItemDataDatabase(itemDataTable);

        // Runs before seeding and drawing, so broken character–skill links stop setup before any
        // team is built.
        ValidateDataConnections(
            characterDatabase,
            skillDataDatabase);

        int randomSeed =
            CreateRandomSeed();

        // Every UnityEngine.Random.Range call below draws from this state; the same seed also goes
        // into the request for the battle's own randomness.
        UnityEngine.Random.InitState(randomSeed);

        // One copy shared by both team draws; picks remove entries, so without duplicates the
        // enemies repeat a player character only after the pool runs dry and is refilled.
        List<CharacterData> characterPool =
            new List<CharacterData>(characterDatabase.Datas);

        List<OwnedCharacterSaveData> playerCharacters =
            CreateRandomCharacters(
                characterDatabase,
                skillDataDatabase,
                characterPool,
                CharacterCountPerTeam,
                _allowDuplicateCharacters);

        List<OwnedCharacterSaveData> enemyCharacters =
            CreateRandomCharacters(
                characterDatabase,
                skillDataDatabase,
                characterPool,
                CharacterCountPerTeam,
                _allowDuplicateCharacters);
        // Applied after random creation, so the random skill draws and their slot checks still
        // happen and consume random numbers even when every slot is then replaced.
        SetupAllSkill(playerCharacters);
        SetupAllSkill(enemyCharacters);

        BattleStartRequest request =
            new BattleStartRequest(
                playerCharacters,
                enemyCharacters,
                characterDatabase,
                skillDataDatabase,
                traitDatabase,
                itemDatabase,
                "Tokyo", // 仮のマップ
                randomSeed,
                true,
                "東京");

        Debug.Log(
            $"Battle test started. RandomSeed: {randomSeed}",
            this);

        StartBattle(request);
    }

    /// <summary>
    /// Overwrites slots 0 to SkillCount-1 of each character in place.
    /// </summary>
    private void SetupAllSkill(List<OwnedCharacterSaveData> charas)
    {
        if(string.IsNullOrEmpty(_skillIdFixed))
        {
            return;
        }
        foreach (OwnedCharacterSaveData chara in charas)
        {
            for (int index = 0; index < chara.SkillCount; index++)
            {
                chara.SetSkillID(index, _skillIdFixed);
            }
        }
    }
    private void StartBattle(BattleStartRequest request)
    {
        _battleSceneController.StartBattle(request);
    }

    /// <summary>
    /// Picks one character and immediately rolls its rank and skills before the next pick, so
    /// random numbers interleave between picks and their details.
    /// </summary>
    private static List<OwnedCharacterSaveData> CreateRandomCharacters(
        CharacterDataDatabase characterDatabase,
        SkillDataDatabase skillDatabase,
        List<CharacterData> characterPool,
        int count,
        bool allowDuplicateCharacters)
    {
        List<OwnedCharacterSaveData> characters =
            new List<OwnedCharacterSaveData>(count);

        for (int i = 0; i < count; i++)
        {
            CharacterData characterData =
                GetRandomCharacterData(
                    characterDatabase,
                    characterPool,
                    allowDuplicateCharacters);

            characters.Add(
                CreateRandomCharacter(
                    characterData,
                    skillDatabase));
        }

        return characters;
    }

    /// <summary>
    /// With duplicates allowed, the pool is ignored and any entry may come back. Otherwise an entry
    /// is removed per pick, and the pool is refilled with all entries when empty. For example, with
    /// four characters, picks five and six come from a refilled pool: each may match an earlier
    /// pick, but not each other.
    /// </summary>
    private static CharacterData GetRandomCharacterData(
        CharacterDataDatabase characterDatabase,
        List<CharacterData> characterPool,
        bool allowDuplicateCharacters)
    {
        // Without this check an empty database would refill nothing, and indexing the empty pool
        // would fail with a less clear error.
        if (characterDatabase.Datas.Count <= 0)
        {
            throw new InvalidOperationException(
                "Character data is empty.");
        }

        if (allowDuplicateCharacters)
        {
            int duplicateIndex =
                UnityEngine.Random.Range(
                    0,
                    characterDatabase.Datas.Count);

            return characterDatabase.Datas[duplicateIndex];
        }

        if (characterPool.Count <= 0)
        {
            characterPool.AddRange(
                characterDatabase.Datas);
        }

        int remainingIndex =
            UnityEngine.Random.Range(
                0,
                characterPool.Count);

        CharacterData characterData =
            characterPool[remainingIndex];

        characterPool.RemoveAt(remainingIndex);

        return characterData;
    }

    private static OwnedCharacterSaveData CreateRandomCharacter(
        CharacterData characterData,
        SkillDataDatabase skillDatabase)
    {
        // Rank is drawn before skills; swapping the order changes which values a given seed
        // produces.
        CharacterPotentialRank potentialRank =
            GetRandomPotentialRank();

        string[] skillIds =
            CreateRandomSkillIDs(
                characterData.CharacterRarity,
                characterData,
                skillDatabase);

        return CharacterStatsFactory.CreateOwnedCharacter(
            characterData,
            potentialRank,
            skillIds);
    }

    private static string[] CreateRandomSkillIDs(
        CharacterRarity characterRarity,
        CharacterData characterData,
        SkillDataDatabase skillDatabase)
    {
        if (characterData.LearnableSkillIDs.Count <= 0)
        {
            throw new InvalidOperationException(
                "Learnable skill is empty. CharacterID: "
                + characterData.ID);
        }

        // Length is SkillSlotCount times the rarity's underlying value plus one: a rarity whose
        // value is 2 gives three blocks.
        string[] skillIds =
            new string[SkillSlotCount * (int)(characterRarity + 1)];

        for (int index = 0; index < skillIds.Length; index++)
        {
            if (HasAllowedSkillForSlot(characterData, index, skillIds.Length) == false)
            {
                throw new InvalidOperationException(
                    "No learnable skill fits skill slot " + index + ". CharacterID: "
                    + characterData.ID);
            }

            int skillIndex =
                UnityEngine.Random.Range(
                    0,
                    characterData.LearnableSkillIDs.Count);

            string skillId =
                characterData.LearnableSkillIDs[skillIndex];

            // The returned data is unused; the call only looks the drawn ID up in the skill table.
            skillDatabase.GetRequiredData(skillId);

            // With two blocks, the first block rejects IDs containing ダイス-3 and the second rejects
            // ダイス+, so a ダイス-3 skill can only land in the final block.
            if (index >= skillIds.Length - SkillSlotCount)
            {
                if (skillId.Contains("ダイス+")) // 最後の6枠ではダイス+のスキルを使わない
                {
                    // Re-rolls the same slot; a slot that rejects every learnable skill throws
                    // before drawing.
                    index--;
                    continue;
                }
                else if (skillIds.Length <= SkillSlotCount && skillId.Contains("ダイス-3")) // 6枠しかない場合はダイス-3のスキルを使わない
                {
                    index--;
                    continue;
                }
            }
            else
            {
                if (skillId.Contains("ダイス-3")) // 最後の6枠より前ではダイス-3のスキルを使わない
                {
                    index--;
                    continue;
                }
            }
            skillIds[index] =
                skillId;
        }

        return skillIds;
    }
    /// <summary>
    /// Returns true as soon as one learnable ID passes the slot's filter. Its conditions must stay
    /// in step with CreateRandomSkillIDs. If that loop rejected an ID this check accepts, a slot
    /// whose only candidates were such IDs would re-roll endlessly.
    /// </summary>
    private static bool HasAllowedSkillForSlot(
        CharacterData characterData,
        int index,
        int slotLength)
    {
        for (int i = 0; i < characterData.LearnableSkillIDs.Count; i++)
        {
            string skillId = characterData.LearnableSkillIDs[i];
            if (index >= slotLength - SkillSlotCount)
            {
                if (skillId.Contains("ダイス+") == false
                    && (slotLength > SkillSlotCount || skillId.Contains("ダイス-3") == false))
                {
                    return true;
                }
            }
            else if (skillId.Contains("ダイス-3") == false)
            {
                return true;
            }
        }
        return false;
    }
    private static CharacterPotentialRank GetRandomPotentialRank()
    {
        int index =
            UnityEngine.Random.Range(
                0,
                SelectablePotentialRanks.Length);

        return SelectablePotentialRanks[index];
    }
    /// <summary>
    /// Walks every declared enum value and keeps those that IsSelectablePotentialRank accepts, in
    /// declaration order.
    /// </summary>
    private static CharacterPotentialRank[] CreateSelectablePotentialRanks()
    {
        Array values =
            Enum.GetValues(typeof(CharacterPotentialRank));

        List<CharacterPotentialRank> ranks =
            new List<CharacterPotentialRank>();

        foreach (CharacterPotentialRank rank in values)
        {
            if (IsSelectablePotentialRank(rank) == false)
            {
                continue;
            }

            ranks.Add(rank);
        }

        if (ranks.Count <= 0)
        {
            throw new InvalidOperationException(
                "Selectable CharacterPotentialRank is empty.");
        }

        return ranks.ToArray();
    }

    /// <summary>
    /// Matches by member name, ignoring case, so a member named NONE or count is excluded too; any
    /// other name is selectable.
    /// </summary>
    private static bool IsSelectablePotentialRank(
        CharacterPotentialRank rank)
    {
        string rankName =
            rank.ToString();

        return
            string.Equals(rankName, "None", StringComparison.OrdinalIgnoreCase) == false
            && string.Equals(rankName, "Invalid", StringComparison.OrdinalIgnoreCase) == false
            && string.Equals(rankName, "Unknown", StringComparison.OrdinalIgnoreCase) == false
            && string.Equals(rankName, "Count", StringComparison.OrdinalIgnoreCase) == false
            && string.Equals(rankName, "Max", StringComparison.OrdinalIgnoreCase) == false;
    }

    private int CreateRandomSeed()
    {
        if (_useFixedRandomSeed)
        {
            return _fixedRandomSeed;
        }

        // Truncated wall-clock ticks XORed with the millisecond tick counter; the result can be
        // any int, negative included.
        return
            (int)DateTime.UtcNow.Ticks
            ^ Environment.TickCount;
    }
    private static void ValidateDataConnections(
        CharacterDataDatabase characterDatabase,
        SkillDataDatabase skillDatabase)
    {
        List<string> errors =
            SkillDataValidator.ValidateCharacterLearnableSkills(
                characterDatabase,
                skillDatabase);

        if (errors.Count <= 0)
        {
            return;
        }

        // All errors are joined one per line into a single exception, which ends OnEnable before
        // the random state is seeded.
        throw new InvalidOperationException(
            "Character and Skill data connection error.\n"
            + string.Join("\n", errors));
    }

}
