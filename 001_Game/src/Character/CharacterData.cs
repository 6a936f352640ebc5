/*
 * Turns spreadsheet rows into read-only character definitions and indexes them by ID. The
 * CharacterData constructor reads each column with a default, trims text, zeroes reel capacities
 * the rarity does not allow, applies fixed per-ID corrections to initial skills and traits, clamps
 * drop rates, and finally throws if any stat minimum exceeds its maximum. CharacterDataDatabase
 * builds one CharacterData per table row in row order and rejects duplicate IDs. Its lookups trim
 * the requested ID. Any exception from a row stops the whole database build, while initial skills
 * missing from the learnable list only log warnings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UniqueLib.Excel2;
using UnityEngine;

namespace Game.Character
{
    public sealed class CharacterData
    {
        /// <summary>
        /// Source for CanLearnSkill and for the initial-skill warning check at the end of the
        /// constructor.
        /// </summary>
        private readonly List<string> _learnableSkillIDs;
        private readonly List<string> _initialSkillIDs;
        private readonly List<CharacterTraitType> _traits;
        private readonly List<CharacterItemDrop> _itemDrops;
        /// <summary>
        /// Trimmed; blank means no evolution, which is what CanEvolution tests.
        /// </summary>
        private readonly string _evolutionCharacterID;
        public string ID { get; }
        public string Name { get; }
        public string Description { get; }
        public CharacterRarity CharacterRarity { get; }
        public ElementType Element { get; }
        public int HpMin { get; }
        public int HpMax { get; }
        public int PhysicalAttackMin { get; }
        public int PhysicalAttackMax { get; }
        public int MagicAttackMin { get; }
        public int MagicAttackMax { get; }
        public int SpeedMin { get; }
        public int SpeedMax { get; }
        public int Reel1SlotCapacityMin { get; }
        public int Reel1SlotCapacityMax { get; }
        public int Reel2SlotCapacityMin { get; }
        public int Reel2SlotCapacityMax { get; }
        public int Reel3SlotCapacityMin { get; }
        public int Reel3SlotCapacityMax { get; }
        public int Reel4SlotCapacityMin { get; }
        public int Reel4SlotCapacityMax { get; }
        /// <summary>
        /// Total over the four reels after rarity zeroing, for example 2 + 3 + 0 + 0 = 5.
        /// </summary>
        public int SlotCapacityMin => Reel1SlotCapacityMin
            + Reel2SlotCapacityMin
            + Reel3SlotCapacityMin
            + Reel4SlotCapacityMin;
        public int SlotCapacityMax => Reel1SlotCapacityMax
            + Reel2SlotCapacityMax
            + Reel3SlotCapacityMax
            + Reel4SlotCapacityMax;
        /// <summary>
        /// Builds a new range on every access from the summed reel values.
        /// </summary>
        public CharacterStatRange SlotCapacity =>
                    new CharacterStatRange(SlotCapacityMin, SlotCapacityMax);
        public string EvolutionCharacterID => _evolutionCharacterID;

        // バトルキャラ自身のドロップ率 0～100
        public int CharacterDropRate { get; }

        // ステージ設定から取得出来るキャラ寄与度（キャラ単体） ume
        public int CharacterDropRateUme { get; }
        // ステージ設定から取得出来るキャラ寄与度（キャラ単体） take
        public int CharacterDropRateTake { get; }
        // ステージ設定から取得出来るキャラ寄与度（キャラ単体） matsu
        public int CharacterDropRateMatsu { get; }

        /// <summary>
        /// Read with negative values raised to 0.
        /// </summary>
        public int EvolutionLevel { get; }

        public bool CanEvolution => !string.IsNullOrWhiteSpace(_evolutionCharacterID);

        /// <summary>
        /// Parsed with the invariant culture; blank or unparsable text gives 0.
        /// </summary>
        public float BattleYOffset { get; }
        public CharacterStatRange Hp => new CharacterStatRange(HpMin, HpMax);
        public CharacterStatRange PhysicalAttack =>
            new CharacterStatRange(PhysicalAttackMin, PhysicalAttackMax);
        public CharacterStatRange MagicAttack =>
            new CharacterStatRange(MagicAttackMin, MagicAttackMax);
        public CharacterStatRange Speed => new CharacterStatRange(SpeedMin, SpeedMax);

        /// <summary>
        /// スキル整理画面で割り当て可能なスキル。
        /// </summary>
        public IReadOnlyList<string> LearnableSkillIDs => _learnableSkillIDs;

        /// <summary>
        /// バトル開始時にセットされているスキル。
        /// </summary>
        public IReadOnlyList<string> InitialSkillIDs => _initialSkillIDs;

        /// <summary>
        /// 条件分岐型スキル用の特性。
        /// ほとんどのキャラは未設定。
        /// </summary>
        public IReadOnlyList<CharacterTraitType> Traits => _traits;
        /// <summary>
        /// バトル画面のスペシャルショットボタンから発動する専用スキル。
        /// 未設定の場合は空文字。
        /// 必殺ゲージなどのパラメータでコマンドが使えるスキルとは別。
        /// </summary>
        public string SpecialSkillID { get; }
        /// <summary>
        /// スペシャルスキル発動に必要なダイス数。
        /// </summary>
        public int SpecialSkillDiceCost { get; }

        public int ExperienceDrop { get; }

        /// <summary>
        /// アイテムドロップのIDと確率を最大2つ保持する。
        /// 確率はステージ側で乗算補正する。
        /// </summary>
        public IReadOnlyList<CharacterItemDrop> ItemDrops => _itemDrops;

        /// <summary>
        /// False when both drop slots were blank or had a rate of 0 or less.
        /// </summary>
        public bool HasItemDrop => _itemDrops.Count > 0;

        /// <summary>
        /// Order matters here: ID is read first because later errors and warnings include it, and
        /// the per-ID skill corrections run after the lists are parsed and before the final checks.
        /// </summary>
        public CharacterData(ExcelRow<CharacterDataColumn> row)
        {
            if (row == null)
                throw new ArgumentNullException(nameof(row));

            // A blank ID throws with the row index, and Name falls back to the ID.
            ID = row.GetString(CharacterDataColumn.ID, "").Trim();
            if (string.IsNullOrWhiteSpace(ID))
            {
                throw new InvalidOperationException(
                    $"Character ID is empty. Raw row index: {row.RowIndex}");
            }

            Name = row.GetString(CharacterDataColumn.Name, ID).Trim();
            Description = row.GetString(CharacterDataColumn.Description, "").Trim();
            // A blank cell gives the default; text that is not a defined member throws
            // FormatException.
            CharacterRarity = ParseEnum(
                row,
                CharacterDataColumn.Rarity,
                CharacterRarity.Bronze);
            Element = ParseEnum(row, CharacterDataColumn.Element, ElementType.None);

            HpMin = row.GetInt(CharacterDataColumn.HpMin, 0);
            HpMax = row.GetInt(CharacterDataColumn.HpMax, 0);

            PhysicalAttackMin = row.GetInt(CharacterDataColumn.PhysicalAttackMin, 0);
            PhysicalAttackMax = row.GetInt(CharacterDataColumn.PhysicalAttackMax, 0);

            MagicAttackMin = row.GetInt(CharacterDataColumn.MagicAttackMin, 0);
            MagicAttackMax = row.GetInt(CharacterDataColumn.MagicAttackMax, 0);

            SpeedMin = row.GetInt(CharacterDataColumn.SpeedMin, 0);
            SpeedMax = row.GetInt(CharacterDataColumn.SpeedMax, 0);
            // スロット能力
            Reel1SlotCapacityMin = row.GetInt(CharacterDataColumn.Reel1SlotCapacityMin, 0);
            Reel1SlotCapacityMax = row.GetInt(CharacterDataColumn.Reel1SlotCapacityMax, 0);
            Reel2SlotCapacityMin = row.GetInt(CharacterDataColumn.Reel2SlotCapacityMin, 0);
            Reel2SlotCapacityMax = row.GetInt(CharacterDataColumn.Reel2SlotCapacityMax, 0);
            Reel3SlotCapacityMin = row.GetInt(CharacterDataColumn.Reel3SlotCapacityMin, 0);
            Reel3SlotCapacityMax = row.GetInt(CharacterDataColumn.Reel3SlotCapacityMax, 0);
            Reel4SlotCapacityMin = row.GetInt(CharacterDataColumn.Reel4SlotCapacityMin, 0);
            Reel4SlotCapacityMax = row.GetInt(CharacterDataColumn.Reel4SlotCapacityMax, 0);

            //能力値制限
            if (CharacterRarity < CharacterRarity.Gold)//金
            {
                // Rarities compare by underlying value: below Gold loses reel 4, below Silver also
                // reel 3, below Bronze also reel 2, and reel 1 is always kept.
                Reel4SlotCapacityMin = 0;
                Reel4SlotCapacityMax = 0;
            }
            if (CharacterRarity < CharacterRarity.Silver)//銀
            {
                Reel3SlotCapacityMin = 0;
                Reel3SlotCapacityMax = 0;
            }
            if (CharacterRarity < CharacterRarity.Bronze)//銅
            {
                Reel2SlotCapacityMin = 0;
                Reel2SlotCapacityMax = 0;
            }

            _learnableSkillIDs = ParseIDList(
                row.GetString(CharacterDataColumn.LearnableSkillIDs, ""));

            _initialSkillIDs = ParseIDList(
                row.GetString(CharacterDataColumn.InitialSkillIDs, ""));

            //トビオの初期スキルは固定でセットさせちゃう
            if (string.Equals(ID, "Tori4", StringComparison.Ordinal))
            {
                // The fixed twelve-entry list is used only when the sheet cell is empty; a
                // non-empty cell is kept unchanged, and repeated IDs stay in the list.
                if (_initialSkillIDs.Count == 0)
                {
                    _initialSkillIDs.Add("ミス");
                    _initialSkillIDs.Add("ダイス+1");
                    _initialSkillIDs.Add("見つめる");
                    _initialSkillIDs.Add("切り裂く");
                    _initialSkillIDs.Add("毒のツメ");
                    _initialSkillIDs.Add("痺れるツメ");
                    _initialSkillIDs.Add("ダイス-3");
                    _initialSkillIDs.Add("見つめる");
                    _initialSkillIDs.Add("切り裂く");
                    _initialSkillIDs.Add("毒のツメ");
                    _initialSkillIDs.Add("痺れるツメ");
                    _initialSkillIDs.Add("痺れるツメ");
                }
            }

            //テルンの初期セットに台風一家が来てたら変更してしまう
            if (string.Equals(ID, "Terun", StringComparison.Ordinal))
            {//テルンの初期セット
                // Only the twelfth entry (index 11) is checked, and it is replaced only on an
                // exact ordinal match.
                if (_initialSkillIDs.Count >= 12)
                {
                    if (string.Equals(_initialSkillIDs[11], "台風一家", StringComparison.Ordinal))
                    {
                         _initialSkillIDs[11] = "ダイス-3";
                    }
                }
            }

            if (string.Equals(ID, "Hapi", StringComparison.Ordinal)
                || string.Equals(ID, "Ningyou", StringComparison.Ordinal))
            {//初期セットにダイス+1が来てたら変更してしまう
                // Same idea for these two IDs, checking the eighth entry (index 7).
                if (_initialSkillIDs.Count >= 8)
                {
                    if (string.Equals(_initialSkillIDs[7], "ダイス+1", StringComparison.Ordinal))
                    {
                        _initialSkillIDs[7] = "ダイス-3";
                    }
                }
            }

            SpecialSkillID = row.GetString(CharacterDataColumn.SpecialSkillID, "").Trim();
            // A negative cost is raised to 0.
            SpecialSkillDiceCost =
                Math.Max(0, row.GetInt(CharacterDataColumn.SpecialSkillDiceCost, 0));

            _traits = ParseTraitList(row.GetString(CharacterDataColumn.TraitIDs, ""));

            // Tenki はシートの特性欄に無くても常にシスコン特性を持たせる。
            if (string.Equals(ID, "Tenki", StringComparison.Ordinal))
            {
                // The Contains check keeps the trait list free of duplicates, which ParseTraitList
                // also ensures.
                if (!_traits.Contains(CharacterTraitType.Siscon))
                {
                    _traits.Add(CharacterTraitType.Siscon);
                }
            }

            // Negative experience is raised to 0.
            ExperienceDrop =
                    Math.Max(0, row.GetInt(CharacterDataColumn.ExperienceDrop, 0));


            // バトルキャラ自身のドロップ率
            CharacterDropRate = Math.Clamp(
                row.GetInt(
                    CharacterDataColumn.CharacterDropRate,
                    0),
                0,
                100);

            // ステージ設定から取得出来るキャラ寄与度（キャラ単体）
            CharacterDropRateUme = ReadDifficultyDropRate(
                row,
                CharacterDataColumn.CharacterDropRateUme,
                CharacterDropRate);

            // Each difficulty rate falls back to CharacterDropRate when its cell is blank: with a
            // base of 40, a blank Take cell gives 40 and a Matsu cell of 150 gives 100.
            CharacterDropRateTake = ReadDifficultyDropRate(
                row,
                CharacterDataColumn.CharacterDropRateTake,
                CharacterDropRate);

            CharacterDropRateMatsu = ReadDifficultyDropRate(
                row,
                CharacterDataColumn.CharacterDropRateMatsu,
                CharacterDropRate);
            _evolutionCharacterID = row.GetString(
                CharacterDataColumn.EvolutionCharacterID,
                "").Trim();

            // Negative evolution levels are raised to 0.
            EvolutionLevel = Math.Max(
                0,
                row.GetInt(
                    CharacterDataColumn.EvolutionLevel,
                    0));

            // Read as a string and parsed here so the culture used is fixed.
            BattleYOffset = ParseFloat(
                row.GetString(CharacterDataColumn.BattleYOffset, ""),
                0f);

            // At most two drops, kept in slot order.
            _itemDrops = new List<CharacterItemDrop>();
            AddItemDropSlot(
                row,
                CharacterDataColumn.DropItemID1,
                CharacterDataColumn.DropItemRate1);

            AddItemDropSlot(
                row,
                CharacterDataColumn.DropItemID2,
                CharacterDataColumn.DropItemRate2);


            // Checked only after every field is set; a throw here aborts the CharacterDataDatabase
            // build.
            ValidateRange(
                "HpMin",
                HpMin,
                "HpMax",
                HpMax);

            ValidateRange(
                "PhysicalAttackMin",
                PhysicalAttackMin,
                "PhysicalAttackMax",
                PhysicalAttackMax);

            ValidateRange(
                "MagicAttackMin",
                MagicAttackMin,
                "MagicAttackMax",
                MagicAttackMax);

            ValidateRange(
                "SpeedMin",
                SpeedMin,
                "SpeedMax",
                SpeedMax);

            // 既存データで未整理の場合があるため、起動時データ読み込みでは止めず警告だけ出す。
            foreach (string initialSkillID in _initialSkillIDs)
            {
                // Ordinal comparison through List.Contains; a missing ID listed twice warns twice.
                if (!_learnableSkillIDs.Contains(initialSkillID))
                {
                    Debug.LogWarning(
                        $"[{ID}] InitialSkillID '{initialSkillID}' is not included in LearnableSkillIDs.");
                }
            }
        }

        public bool HasTrait(CharacterTraitType traitType)
        {
            // Traits never contain None because the parser skips it, so None answers false
            // straight away.
            if (traitType == CharacterTraitType.None)
                return false;

            for (int i = 0; i < _traits.Count; i++)
                if (_traits[i] == traitType)
                    return true;

            return false;
        }

        public int GetCharacterDropRate(BattleDifficulty difficulty)
        {
            // Any difficulty other than Ume and Matsu, Take included, uses the Take rate.
            switch (difficulty)
            {
                case BattleDifficulty.Ume:
                    return CharacterDropRateUme;

                case BattleDifficulty.Matsu:
                    return CharacterDropRateMatsu;

                default:
                    return CharacterDropRateTake;
            }
        }

        private static int ReadDifficultyDropRate(
            ExcelRow<CharacterDataColumn> row,
            CharacterDataColumn column,
            int fallback)
        {
            // The cell is read as text first so that a blank cell uses the fallback while an
            // explicit 0 stays 0.
            string value = row.GetString(column, "").Trim();

            if (string.IsNullOrEmpty(value))
                return fallback;

            return Math.Clamp(
                row.GetInt(column, fallback),
                0,
                100);
        }

        public bool CanLearnSkill(string skillID)
        {
            // The argument is trimmed, then compared ordinally (case-sensitive) in a linear scan.
            if (string.IsNullOrWhiteSpace(skillID))
                return false;

            string id = skillID.Trim();

            for (int i = 0; i < _learnableSkillIDs.Count; i++)
            {
                if (string.Equals(
                    _learnableSkillIDs[i],
                    id,
                    StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        private void AddItemDropSlot(
    ExcelRow<CharacterDataColumn> row,
    CharacterDataColumn idColumn,
    CharacterDataColumn rateColumn)
        {
            // A slot with a blank item ID is skipped silently.
            string itemID = row.GetString(idColumn, "").Trim();
            if (string.IsNullOrWhiteSpace(itemID))
                return;

            // The rate is clamped to 0..100; a 0 rate logs a warning and the slot is dropped.
            int itemRate = Math.Clamp(row.GetInt(rateColumn, 0), 0, 100);

            if (itemRate <= 0)
            {
                Debug.LogWarning(
                    $"[{ID}] DropItem '{itemID}' has rate {itemRate}. It will never drop.");
                return;
            }

            _itemDrops.Add(new CharacterItemDrop(itemID, itemRate));
        }

        private static float ParseFloat(string value, float defaultValue)
        {
            if (string.IsNullOrWhiteSpace(value))
                return defaultValue;

            // The invariant culture makes "1.5" parse the same way whatever the machine locale.
            if (float.TryParse(
                value.Trim(),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out float result))
            {
                return result;
            }

            return defaultValue;
        }

        private static List<string> ParseIDList(string value)
        {
            List<string> ids = new List<string>();

            if (string.IsNullOrWhiteSpace(value))
                return ids;

            // Splits on both the ASCII and the full-width semicolon: "A; B；;C" gives A, B, C.
            // Duplicate IDs are kept.
            string[] parts = value.Split(
                new[] { ';', '；' },
                StringSplitOptions.RemoveEmptyEntries);

            foreach (string part in parts)
            {
                string id = part.Trim();
                if (!string.IsNullOrEmpty(id))
                    ids.Add(id);
            }

            return ids;
        }

        private static List<CharacterTraitType> ParseTraitList(string value)
        {
            List<CharacterTraitType> traits = new List<CharacterTraitType>();

            if (string.IsNullOrWhiteSpace(value))
                return traits;

            // Uses the same separators as ParseIDList.
            string[] parts = value.Split(
                new[] { ';', '；' },
                StringSplitOptions.RemoveEmptyEntries);

            foreach (string part in parts)
            {
                string text = part.Trim();
                if (string.IsNullOrEmpty(text))
                    continue;

                CharacterTraitType traitType = CharacterTraitTypeUtility.Parse(text);
                // An unknown trait name throws FormatException from Parse. Duplicates are dropped.
                if (traitType == CharacterTraitType.None)
                    continue;

                if (!traits.Contains(traitType))
                    traits.Add(traitType);
            }

            return traits;
        }

        private static TEnum ParseEnum<TEnum>(
            ExcelRow<CharacterDataColumn> row,
            CharacterDataColumn column,
            TEnum defaultValue)
            where TEnum : struct, Enum
        {
            string value = row.GetString(column, "").Trim();
            if (string.IsNullOrEmpty(value))
                return defaultValue;

            // Matching ignores case; IsDefined rejects numeric text such as "99" that
            // Enum.TryParse accepts but that names no member.
            if (Enum.TryParse(value, true, out TEnum result)
                && Enum.IsDefined(typeof(TEnum), result))
            {
                return result;
            }

            throw new FormatException(
                $"Invalid {typeof(TEnum).Name}. " +
                $"Row: {row.RowIndex}, Column: {column}, Value: {value}");
        }

        private static void ValidateRange(
            string minName,
            int min,
            string maxName,
            int max)
        {
            // Equal minimum and maximum are allowed.
            if (min <= max)
                return;

            throw new InvalidOperationException(
                $"{minName} must be less than or equal to {maxName}. " +
                $"{minName}: {min}, {maxName}: {max}");
        }
    }

    public sealed class CharacterDataDatabase
    {
        /// <summary>
        /// Ordinal comparer, so IDs are case-sensitive.
        /// </summary>
        private readonly Dictionary<string, CharacterData> _dataByID;
        /// <summary>
        /// Keeps table row order for Datas, which the dictionary does not provide.
        /// </summary>
        private readonly List<CharacterData> _datas;

        public IReadOnlyList<CharacterData> Datas => _datas;

        public CharacterDataDatabase(CharacterDataTable table)
        {
            if (table == null)
                throw new ArgumentNullException(nameof(table));

            _dataByID =
                new Dictionary<string, CharacterData>(StringComparer.Ordinal);

            _datas = new List<CharacterData>();

            for (int i = 0; i < table.Rows.Count; i++)
            {
                CharacterData data = new CharacterData(table.Rows[i]);

                // A repeated ID throws, so no database is produced.
                if (_dataByID.ContainsKey(data.ID))
                {
                    throw new InvalidOperationException(
                        $"Duplicate character ID: {data.ID}");
                }

                _dataByID.Add(data.ID, data);
                _datas.Add(data);
            }
        }

        public CharacterData GetData(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
                return null;

            // Blank or unknown IDs give null; the ID is trimmed to match the trimmed keys.
            _dataByID.TryGetValue(id.Trim(), out CharacterData data);
            return data;
        }

        public CharacterData GetRequiredData(string id)
        {
            CharacterData data = GetData(id);
            if (data != null)
                return data;

            // The message shows the ID as passed, before trimming.
            throw new KeyNotFoundException(
                "Character data was not found. ID: " + id);
        }

        public bool TryGetData(string id, out CharacterData data)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                data = null;
                return false;
            }

            // Same trimmed lookup as GetData, reported through the return value instead of null.
            return _dataByID.TryGetValue(id.Trim(), out data);
        }
    }

    public sealed class CharacterDataTable :
        AbstractExcelTable<CharacterDataColumn>
    {
        /// <summary>
        /// The two-dimensional cell array goes straight to the base table, whose Rows the database
        /// reads.
        /// </summary>
        public CharacterDataTable(string[,] cells)
            : base(cells)
        {
        }
    }
}
