/*
 * Builds immutable trait definitions, either from spreadsheet rows or from code, and indexes them
 * by trait type. CharacterTraitDataDatabase builds one CharacterTraitData per table row. It throws
 * on an empty ID or on a second row that resolves to the same trait type. It then adds a fixed set
 * of built-in definitions only for types the sheet did not supply, so sheet rows take precedence.
 * Numeric fields are clamped or floored as they are read. Datas lists sheet rows first, in row
 * order, then built-ins in registration order.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UniqueLib.Excel2;

namespace Game.Character
{
	// キャラクター特性データ。
	public sealed class CharacterTraitData
	{
		public CharacterTraitType TraitType { get; }
		public string ID { get; }
		public string Name { get; }
		public string Description { get; }
		public bool Enabled { get; }
		public int ActivationLimit { get; }
		/// <summary>
		/// Stored as a fraction rather than a percent: a sheet value of 30 becomes 0.3, and 150 is
		/// clamped to 100 and becomes 1.0.
		/// </summary>
		public float ReviveHpRate { get; }
		public bool ClearStatusAilments { get; }
		public string BannerTitle { get; }
		public string BannerDetail { get; }
		public string TriggerSkillNameContains { get; }
		public int AllyDiceBonus { get; }
		public int TriggerChancePercent { get; }
		public float AttackMultiplier { get; }
		public int CriticalHpPercent { get; }
		public int TurnHealHpPercent { get; }
		public int SpeedPenaltyPercent { get; }
		public int AllyHealHpPercent { get; }
		public float LowHpMaxAttackMultiplier { get; }
		public float DeathExplosionAttackMultiplier { get; }
		public int AllyAttackBonusPercent { get; }
		public int AllyAttackMaxBonusPercent { get; }
		/// <summary>
		/// Fraction floored at 0 but with no upper cap, so a sheet value of 150 yields 1.5.
		/// </summary>
		public float MagicReflectRate { get; }
		public int AttackerSpeedPenaltyPercent { get; }
		public int AttackerSpeedPenaltyMaxPercent { get; }
		public int KibunyaAttackPercent { get; }
		public int KibunyaSpeedPercent { get; }
		public int KibunyaDiceAmount { get; }

		/// <summary>
		/// Code path used for the built-in traits. Fields without a parameter get neutral values
		/// (0, 1.0, false or empty). This differs from the row constructor's defaults: ReviveHpRate
		/// is 0 here but 30% from a sheet, and ClearStatusAilments is false here but true from a
		/// sheet.
		/// </summary>
		public CharacterTraitData(
			CharacterTraitType traitType,
			string id,
			string name,
			string description,
			bool enabled,
			int activationLimit,
			int triggerChancePercent,
			string bannerTitle = "特性発動！",
			string bannerDetail = "",
			float attackMultiplier = 1.0f,
			int criticalHpPercent = 0,
			int turnHealHpPercent = 0,
			int allyAttackBonusPercent = 0,
			int allyAttackMaxBonusPercent = 0,
			int allyHealHpPercent = 0
		)
		{
			TraitType = traitType;
			// A null ID becomes empty. Unlike the row constructor, an empty ID is not rejected
			// here.
			ID = id?.Trim() ?? "";
			// Only null falls back to the display name; an empty or whitespace name stays empty
			// after trimming.
			Name = name?.Trim() ?? CharacterTraitTypeUtility.GetDisplayName(traitType);
			Description = description?.Trim() ?? "";
			Enabled = enabled;
			ActivationLimit = Math.Max(0, activationLimit);
			ReviveHpRate = 0f;
			ClearStatusAilments = false;
			// A blank title falls back to the default banner text. A blank detail on the next line
			// falls back to the already trimmed Name.
			BannerTitle = string.IsNullOrWhiteSpace(bannerTitle) ? "特性発動！" : bannerTitle.Trim();
			BannerDetail = string.IsNullOrWhiteSpace(bannerDetail) ? Name : bannerDetail.Trim();
			TriggerSkillNameContains = "";
			AllyDiceBonus = 0;
			TriggerChancePercent = Math.Clamp(triggerChancePercent, 0, 100);
			// Zero or negative multipliers are replaced by 1.0. The row constructor instead floors
			// at 0, so 0 in the sheet means 0 while 0 here means 1.
			AttackMultiplier = attackMultiplier > 0f ? attackMultiplier : 1.0f;
			CriticalHpPercent = Math.Clamp(criticalHpPercent, 0, 100);
			TurnHealHpPercent = Math.Clamp(turnHealHpPercent, 0, 100);
			SpeedPenaltyPercent = 0;
			AllyHealHpPercent = Math.Clamp(allyHealHpPercent, 0, 100);
			LowHpMaxAttackMultiplier = 1.0f;
			DeathExplosionAttackMultiplier = 0f;
			// Ally attack bonuses allow up to 1000 percent, unlike the 0–100 range used by the
			// other percent fields.
			AllyAttackBonusPercent = Math.Clamp(allyAttackBonusPercent, 0, 1000);
			AllyAttackMaxBonusPercent = Math.Clamp(allyAttackMaxBonusPercent, 0, 1000);
			MagicReflectRate = 0f;
			AttackerSpeedPenaltyPercent = 0;
			AttackerSpeedPenaltyMaxPercent = 0;
			KibunyaAttackPercent = 0;
			KibunyaSpeedPercent = 0;
			KibunyaDiceAmount = 0;
		}

		/// <summary>
		/// Reads one sheet row. A row must have a non-blank ID, which also selects the trait type.
		/// Every other column has a default passed to the row getter.
		/// </summary>
		public CharacterTraitData(ExcelRow<CharacterTraitDataColumn> row)
		{
			if (row == null)
			{
				throw new ArgumentNullException(nameof(row));
			}

			ID = row.GetString(CharacterTraitDataColumn.ID, "").Trim();

			// Checked after trimming, so an ID made only of spaces is rejected as well. The
			// message carries the row index to locate the bad row.
			if (string.IsNullOrWhiteSpace(ID))
			{
				throw new InvalidOperationException(
					$"Trait ID is empty. Raw row index: {row.RowIndex}"
				);
			}

			// The type comes from the ID text. Two different IDs that parse to the same type
			// therefore collide in the database.
			TraitType = CharacterTraitTypeUtility.Parse(ID);
			Name = row.GetString(CharacterTraitDataColumn.Name, CharacterTraitTypeUtility.GetDisplayName(TraitType)).Trim();
			Description = row.GetString(CharacterTraitDataColumn.Description, "").Trim();
			// Text that ParseBool does not recognise leaves the trait enabled, because the
			// fallback is true.
			Enabled = ParseBool(row.GetString(CharacterTraitDataColumn.Enabled, "TRUE"), true);
			ActivationLimit = Math.Max(0, row.GetInt(CharacterTraitDataColumn.ActivationLimit, 1));

			// Read as a whole percent, clamped, then converted to a fraction: 30 gives 0.3, -5
			// gives 0.
			int reviveHpPercent = Math.Clamp(row.GetInt(CharacterTraitDataColumn.ReviveHpPercent, 30), 0, 100);
			ReviveHpRate = reviveHpPercent / 100f;
			ClearStatusAilments = ParseBool(row.GetString(CharacterTraitDataColumn.ClearStatusAilments, "TRUE"), true);
			BannerTitle = row.GetString(CharacterTraitDataColumn.BannerTitle, "特性発動！").Trim();
			BannerDetail = row.GetString(CharacterTraitDataColumn.BannerDetail, Name).Trim();
			TriggerSkillNameContains = row.GetString(CharacterTraitDataColumn.TriggerSkillNameContains, "").Trim();
			AllyDiceBonus = Math.Max(0, row.GetInt(CharacterTraitDataColumn.AllyDiceBonus, 0));
			TriggerChancePercent = Math.Clamp(row.GetInt(CharacterTraitDataColumn.TriggerChancePercent, 100), 0, 100);
			// Read as text so decimal multipliers such as 1.25 are accepted. Unparsable text gives
			// 1, and a negative value is floored to 0.
			AttackMultiplier = Math.Max(0f, ParseFloat(row.GetString(CharacterTraitDataColumn.AttackMultiplier, "1"), 1f));
			CriticalHpPercent = Math.Clamp(row.GetInt(CharacterTraitDataColumn.CriticalHpPercent, 0), 0, 100);
			TurnHealHpPercent = Math.Clamp(row.GetInt(CharacterTraitDataColumn.TurnHealHpPercent, 0), 0, 100);
			SpeedPenaltyPercent = Math.Clamp(row.GetInt(CharacterTraitDataColumn.SpeedPenaltyPercent, 0), 0, 100);
			AllyHealHpPercent = Math.Clamp(row.GetInt(CharacterTraitDataColumn.AllyHealHpPercent, 0), 0, 100);
			// Floored at 1, so this field can never lower attack: a sheet value of 0.5 becomes 1.
			LowHpMaxAttackMultiplier = Math.Max(1f, ParseFloat(row.GetString(CharacterTraitDataColumn.LowHpMaxAttackMultiplier, "1"), 1f));
			DeathExplosionAttackMultiplier = Math.Max(0f, ParseFloat(row.GetString(CharacterTraitDataColumn.DeathExplosionAttackMultiplier, "0"), 0f));
			AllyAttackBonusPercent = Math.Clamp(row.GetInt(CharacterTraitDataColumn.AllyAttackBonusPercent, 0), 0, 1000);
			AllyAttackMaxBonusPercent = Math.Clamp(row.GetInt(CharacterTraitDataColumn.AllyAttackMaxBonusPercent, 0), 0, 1000);
			// Percent converted to a fraction after flooring at 0: 25 gives 0.25.
			float magicReflectPercent = Math.Max(0f, ParseFloat(row.GetString(CharacterTraitDataColumn.MagicReflectPercent, "0"), 0f));
			MagicReflectRate = magicReflectPercent / 100f;
			AttackerSpeedPenaltyPercent = Math.Clamp(row.GetInt(CharacterTraitDataColumn.AttackerSpeedPenaltyPercent, 0), 0, 100);
			AttackerSpeedPenaltyMaxPercent = Math.Clamp(row.GetInt(CharacterTraitDataColumn.AttackerSpeedPenaltyMaxPercent, 0), 0, 100);
			KibunyaAttackPercent = Math.Clamp(row.GetInt(CharacterTraitDataColumn.KibunyaAttackPercent, 0), 0, 100);
			KibunyaSpeedPercent = Math.Clamp(row.GetInt(CharacterTraitDataColumn.KibunyaSpeedPercent, 0), 0, 100);
			// Capped at 10 rather than 100, since this is a dice count rather than a percent.
			KibunyaDiceAmount = Math.Clamp(row.GetInt(CharacterTraitDataColumn.KibunyaDiceAmount, 0), 0, 10);
		}

		/// <summary>
		/// Tries the invariant culture first, so "1.5" parses the same in every locale. It then
		/// tries the current culture, so "1,5" can still parse in a comma-decimal locale.
		/// NumberStyles.Float does not allow thousands separators, so the invariant attempt rejects
		/// "1,5". Blank text, or text that both attempts reject, returns the default.
		/// </summary>
		private static float ParseFloat(string value, float defaultValue)
		{
			if (string.IsNullOrWhiteSpace(value))
			{
				return defaultValue;
			}

			if (float.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float result))
			{
				return result;
			}

			if (float.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out result))
			{
				return result;
			}

			return defaultValue;
		}

		/// <summary>
		/// Matching ignores case and surrounding spaces, so "TRUE", " True " and "true" all give
		/// true. English and Japanese yes/no words are accepted. Any other text returns the default
		/// rather than throwing.
		/// </summary>
		private static bool ParseBool(string value, bool defaultValue)
		{
			if (string.IsNullOrWhiteSpace(value))
			{
				return defaultValue;
			}

			string normalized = value.Trim().ToLowerInvariant();

			if (
				normalized == "true" ||
				normalized == "1" ||
				normalized == "yes" ||
				normalized == "on" ||
				normalized == "はい" ||
				normalized == "有効"
			)
			{
				return true;
			}

			if (
				normalized == "false" ||
				normalized == "0" ||
				normalized == "no" ||
				normalized == "off" ||
				normalized == "いいえ" ||
				normalized == "無効"
			)
			{
				return false;
			}

			return defaultValue;
		}
	}

	/// <summary>
	/// Holds every trait definition for lookup by type. It is filled once in the constructor and
	/// never changed afterwards.
	/// </summary>
	public sealed class CharacterTraitDataDatabase
	{
		/// <summary>
		/// Lookup index; at most one definition exists per trait type.
		/// </summary>
		private readonly Dictionary<CharacterTraitType, CharacterTraitData> _dataByType;
		/// <summary>
		/// Same entries as the dictionary, kept in insertion order for Datas.
		/// </summary>
		private readonly List<CharacterTraitData> _datas;

		public IReadOnlyList<CharacterTraitData> Datas
		{
			get { return _datas; }
		}

		public CharacterTraitDataDatabase(CharacterTraitDataTable table)
		{
			if (table == null)
			{
				throw new ArgumentNullException(nameof(table));
			}

			_dataByType = new Dictionary<CharacterTraitType, CharacterTraitData>();
			_datas = new List<CharacterTraitData>();

			// Any row that fails validation throws out of the constructor, so no partial database
			// is produced.
			for (int i = 0; i < table.Rows.Count; i++)
			{
				CharacterTraitData data = new CharacterTraitData(table.Rows[i]);

				// Duplicates are detected by type, not by raw ID text. The message shows the ID of
				// the second row that hit the type.
				if (_dataByType.ContainsKey(data.TraitType))
				{
					throw new InvalidOperationException(
						$"Duplicate trait ID: {data.ID}"
					);
				}

				_dataByType.Add(data.TraitType, data);
				_datas.Add(data);
			}

			// Built-ins are added after the sheet, so a sheet row for the same type replaces them.
			// Positional arguments map to the constructor parameters: the banner title and detail
			// come first, then attack multiplier, critical HP percent, turn heal percent, ally
			// attack bonus, ally attack max bonus and ally heal percent.
			RegisterBuiltInTraitIfMissing(new CharacterTraitData(CharacterTraitType.SuperGaman, "super_gaman", "超ガマン", "致死ダメージを受けた時、50％の確率でHP1で耐える。1戦闘に2回まで発動する。", true, 2, 50, "特性発動！", "超ガマン", 1f, 0, 0, 0, 0, 0));
			RegisterBuiltInTraitIfMissing(new CharacterTraitData(CharacterTraitType.Kansen, "kansen", "感染", "物理攻撃を受けた時、30％の確率で攻撃者を3ターン猛毒状態にする。", true, 0, 30, "特性発動！", "感染", 1f, 0, 0, 0, 0, 0));
			RegisterBuiltInTraitIfMissing(new CharacterTraitData(CharacterTraitType.Mittsukubi, "mittsukubi", "3つ首", "自分が単体・ランダム対象の攻撃ワザを使う時、30％の確率で相手全体攻撃になる。", true, 0, 30, "特性発動！", "3つ首", 1f, 0, 0, 0, 0, 0));
			RegisterBuiltInTraitIfMissing(new CharacterTraitData(CharacterTraitType.MoukinKeno, "moukin_keno", "猛禽嫌悪", "自分以外の生存している味方の名前に「トリ」が含まれている間、攻撃力が1.3倍になる。", true, 0, 100, "特性発動！", "猛禽嫌悪", 1.3f, 0, 0, 0, 0, 0));
			RegisterBuiltInTraitIfMissing(new CharacterTraitData(CharacterTraitType.MaryokuChikuseki, "maryoku_chikuseki", "魔力蓄積", "自分の陣営の累計ダイス3ごとに、魔法攻撃力が3％上昇する。累計ダイスが減ると上昇量も減少する。", true, 0, 100, "特性発動！", "魔力蓄積", 1f, 0, 0, 0, 0, 0));
			RegisterBuiltInTraitIfMissing(new CharacterTraitData(CharacterTraitType.KyushoKanpa, "kyusho_kanpa", "急所看破", "攻撃ワザを使う時、20％の確率でそのワザのダメージが1.5倍になる。", true, 0, 20, "特性発動！", "急所看破", 1.5f, 0, 0, 0, 0, 0));
			RegisterBuiltInTraitIfMissing(new CharacterTraitData(CharacterTraitType.JakushaGari, "jakusha_gari", "弱者狩り", "残りHPが30％以下の敵へ与えるダメージが1.4倍になる。", true, 0, 100, "特性発動！", "弱者狩り", 1.4f, 30, 0, 0, 0, 0));
			RegisterBuiltInTraitIfMissing(new CharacterTraitData(CharacterTraitType.KaimakuZenryoku, "kaimaku_zenryoku", "開幕全力", "HPが満タンの敵へ与えるダメージが1.3倍になる。", true, 0, 100, "特性発動！", "開幕全力", 1.3f, 0, 0, 0, 0, 0));
			RegisterBuiltInTraitIfMissing(new CharacterTraitData(CharacterTraitType.HaganeNoHifu, "hagane_no_hifu", "鋼の皮膚", "物理攻撃で受けるダメージを20％軽減する。", true, 0, 100, "特性発動！", "鋼の皮膚", 0.8f, 0, 0, 0, 0, 0));
			RegisterBuiltInTraitIfMissing(new CharacterTraitData(CharacterTraitType.MahouShouheki, "mahou_shouheki", "魔法障壁", "魔法攻撃で受けるダメージを20％軽減する。", true, 0, 100, "特性発動！", "魔法障壁", 0.8f, 0, 0, 0, 0, 0));
			RegisterBuiltInTraitIfMissing(new CharacterTraitData(CharacterTraitType.GyakkyouDamashii, "gyakkyou_damashii", "逆境魂", "戦闘不能の味方1体につき、自分が与える攻撃ダメージが20％上昇する。", true, 0, 100, "特性発動！", "逆境魂", 1f, 0, 0, 20, 0, 0));
			RegisterBuiltInTraitIfMissing(new CharacterTraitData(CharacterTraitType.SanmiIttai, "sanmi_ittai", "三位一体", "自分を含む味方3体が生存している間、攻撃ダメージが1.2倍になる。", true, 0, 100, "特性発動！", "三位一体", 1.2f, 0, 0, 0, 0, 0));
			RegisterBuiltInTraitIfMissing(new CharacterTraitData(CharacterTraitType.IyashiNoTe, "iyashi_no_te", "癒しの手", "自分が使う回復ワザの回復量が1.3倍になる。", true, 0, 100, "特性発動！", "癒しの手", 1.3f, 0, 0, 0, 0, 0));
			RegisterBuiltInTraitIfMissing(new CharacterTraitData(CharacterTraitType.Saiseitai, "saiseitai", "再生体", "自分のターン開始時、最大HPの8％を回復する。", true, 0, 100, "特性発動！", "再生体", 1f, 0, 8, 0, 0, 0));
			RegisterBuiltInTraitIfMissing(new CharacterTraitData(CharacterTraitType.Hankotsushin, "hankotsushin", "反骨心", "敵からダメージを受けると、次に使う攻撃ワザのダメージが1.25倍になる。重複はしない。", true, 0, 100, "特性発動！", "反骨心", 1.25f, 0, 0, 0, 0, 0));
			RegisterBuiltInTraitIfMissing(new CharacterTraitData(CharacterTraitType.Saiseikaku, "saiseikaku", "再生核", "自分のターン開始時、HPが50％以下なら最大HPの15％を回復する。", true, 0, 100, "特性発動！", "再生核", 1f, 50, 15, 0, 0, 0));
			// Here the critical HP percent of 20 and ally heal percent of 10 carry the
			// description's numbers: 10% of damage dealt, capped at 20% of max HP per move.
			RegisterBuiltInTraitIfMissing(new CharacterTraitData(CharacterTraitType.Kyuketsu, "kyuketsu", "吸血", "攻撃ワザで与えた実ダメージの10％を回復する。1回のワザで最大HPの20％まで。", true, 0, 100, "特性発動！", "吸血", 1f, 20, 0, 0, 0, 10));
			RegisterBuiltInTraitIfMissing(new CharacterTraitData(CharacterTraitType.KogunFunto, "kogun_funto", "孤軍奮闘", "自分以外の味方が全員戦闘不能の時、攻撃ダメージが1.5倍になる。", true, 0, 100, "特性発動！", "孤軍奮闘", 1.5f, 0, 0, 0, 0, 0));
			// An ally attack bonus of 10 with a max of 30 matches the description: 10% per living
			// ally, capped at 30%.
			RegisterBuiltInTraitIfMissing(new CharacterTraitData(CharacterTraitType.Gunrou, "gunrou", "群狼", "自分を含む生存している味方1体につき、攻撃ダメージが10％上昇する。最大30％。", true, 0, 100, "特性発動！", "群狼", 1f, 0, 0, 10, 30, 0));
			RegisterBuiltInTraitIfMissing(new CharacterTraitData(CharacterTraitType.BoueiHonnou, "bouei_honnou", "防衛本能", "HPが30％以下の時、受ける攻撃ダメージを30％軽減する。", true, 0, 100, "特性発動！", "防衛本能", 0.7f, 30, 0, 0, 0, 0));
			RegisterBuiltInTraitIfMissing(new CharacterTraitData(CharacterTraitType.KouunTaishitsu, "kouun_taishitsu", "幸運体質", "敵の攻撃ワザを受ける時、15％の確率でそのワザのダメージを全て回避する。", true, 0, 15, "特性発動！", "幸運体質", 1f, 0, 0, 0, 0, 0));
			RegisterBuiltInTraitIfMissing(new CharacterTraitData(CharacterTraitType.ShouriNoBishu, "shouri_no_bishu", "勝利の美酒", "自分の攻撃で敵を倒すたび、最大HPの15％を回復する。", true, 0, 100, "特性発動！", "勝利の美酒", 1f, 0, 15, 0, 0, 0));
			RegisterBuiltInTraitIfMissing(new CharacterTraitData(CharacterTraitType.TousouHonnou, "tousou_honnou", "闘争本能", "攻撃ワザを使うたび、次回以降の攻撃ダメージが5％上昇する。最大30％。", true, 0, 100, "特性発動！", "闘争本能", 1f, 0, 0, 5, 30, 0));
			RegisterBuiltInTraitIfMissing(new CharacterTraitData(CharacterTraitType.MaryokuBousou, "maryoku_bousou", "魔力暴走", "HPが50％以下の時、魔法攻撃ダメージが1.4倍になる。", true, 0, 100, "特性発動！", "魔力暴走", 1.4f, 50, 0, 0, 0, 0));
			// An activation limit of 1 restricts this to the first attacking move in a battle.
			RegisterBuiltInTraitIfMissing(new CharacterTraitData(CharacterTraitType.ShogekiHissatsu, "shogeki_hissatsu", "初撃必殺", "戦闘中に最初に使う攻撃ワザのダメージが1.5倍になる。", true, 1, 100, "特性発動！", "初撃必殺", 1.5f, 0, 0, 0, 0, 0));
			RegisterBuiltInTraitIfMissing(new CharacterTraitData(CharacterTraitType.ShukufukuNoTsubasa, "shukufuku_no_tsubasa", "祝福の翼", "自分のターン開始時、HP割合が最も低い味方を最大HPの10％回復する。味方全員が満タンなら累計ダイスを1増やす。", true, 0, 100, "特性発動！", "祝福の翼", 1f, 0, 0, 0, 0, 10));
			RegisterBuiltInTraitIfMissing(new CharacterTraitData(CharacterTraitType.ShugoTenshi, "shugo_tenshi", "守護天使", "自分以外の味方が倒れるダメージを受けた時、戦闘中1回だけHP1で耐えさせる。", true, 1, 100, "特性発動！", "守護天使", 1f, 0, 0, 0, 0, 0));
			RegisterBuiltInTraitIfMissing(new CharacterTraitData(CharacterTraitType.MukuNaruInori, "muku_naru_inori", "無垢なる祈り", "味方のHPが30％以下になった時、その味方を最大HPの20％回復する。1人につき1回。", true, 0, 100, "特性発動！", "無垢なる祈り", 1f, 30, 0, 0, 0, 20));
			RegisterBuiltInTraitIfMissing(new CharacterTraitData(CharacterTraitType.TenNoMichibiki, "ten_no_michibiki", "天の導き", "自分のターン開始時、30％の確率で味方全員の素早さを10％上げる。最大30％。", true, 0, 30, "特性発動！", "天の導き", 1f, 0, 0, 10, 30, 0));
			RegisterBuiltInTraitIfMissing(new CharacterTraitData(CharacterTraitType.SeikouNoHane, "seikou_no_hane", "聖光の羽根", "回復ワザを使った後、回復した味方の次の攻撃ダメージを1.2倍にする。", true, 0, 100, "特性発動！", "聖光の羽根", 1.2f, 0, 0, 0, 0, 0));
			// An activation limit of 5 matches the five challenges gained over five turns.
			RegisterBuiltInTraitIfMissing(new CharacterTraitData(CharacterTraitType.FiveChallenges, "five_challenges", "五つの難題", "自分のターン開始時、未獲得の5種類の難題からランダムで1つを得る。同じ効果は重複せず、5ターンで全て揃う。", true, 5, 100, "特性発動！", "五つの難題", 1f, 0, 0, 0, 0, 0));
			RegisterBuiltInTraitIfMissing(new CharacterTraitData(CharacterTraitType.Siscon, "siscon", "シスコン", "味方に天鬼・イブキがいる限り、物理攻撃と魔法攻撃が1.5倍になる。", true, 0, 100, "特性発動！", "シスコン", 1.5f, 0, 0, 0, 0, 0));
			RegisterBuiltInTraitIfMissing(new CharacterTraitData(CharacterTraitType.JusticeShield, "justice_shield", "正義の盾", "物理攻撃で受けるダメージを半分にし、もう半分を攻撃者へ反射する。", true, 0, 100, "特性発動！", "正義の盾", 0.5f, 0, 0, 0, 0, 0));
			RegisterBuiltInTraitIfMissing(new CharacterTraitData(CharacterTraitType.YatsugashiraRengeki, "yatsugashira_rengeki", "八頭連撃", "攻撃ワザを連続使用するたび、物理攻撃力20％の追加攻撃が1回ずつ増える。最大8回。攻撃以外のワザを使うとリセット。", true, 0, 100, "特性発動！", "八頭連撃", 1f, 0, 0, 0, 0, 0));
			RegisterBuiltInTraitIfMissing(new CharacterTraitData(CharacterTraitType.EightLeggedTransformation, "eight_legged_transformation", "8本足の大変化", "自分が倒される時、生存している味方1体に変身してHP100で復活する。味方がいない場合は発動しない。変身はその戦闘中のみ。", true, 1, 100, "特性発動！", "8本足の大変化", 1f, 0, 0, 0, 0, 0));
		}

		/// <summary>
		/// Silently skips null data or a type that is already present, whereas the sheet loop
		/// throws on a duplicate.
		/// </summary>
		private void RegisterBuiltInTraitIfMissing(CharacterTraitData data)
		{
			if (data == null || _dataByType.ContainsKey(data.TraitType))
			{
				return;
			}

			_dataByType.Add(data.TraitType, data);
			_datas.Add(data);
		}

		/// <summary>
		/// Returns null when the type has no definition.
		/// </summary>
		public CharacterTraitData GetData(CharacterTraitType traitType)
		{
			_dataByType.TryGetValue(traitType, out CharacterTraitData data);
			return data;
		}

		/// <summary>
		/// Use this where a missing definition is a setup error. It throws KeyNotFoundException
		/// instead of returning null.
		/// </summary>
		public CharacterTraitData GetRequiredData(CharacterTraitType traitType)
		{
			CharacterTraitData data = GetData(traitType);

			if (data != null)
			{
				return data;
			}

			throw new KeyNotFoundException(
				$"Trait data was not found. Type: {traitType}"
			);
		}

		public bool TryGetData(CharacterTraitType traitType, out CharacterTraitData data)
		{
			return _dataByType.TryGetValue(traitType, out data);
		}
	}
}
