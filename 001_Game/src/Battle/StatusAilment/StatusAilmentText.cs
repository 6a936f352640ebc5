/*
 * Builds the Japanese display text for status ailments: a short name, a log line for when one is
 * applied, and a log line for when one ends. Each method maps the six known types and sends None
 * and any other value to a generic fallback. The character name is prefixed exactly as given.
 */
namespace Game.Battle.StatusAilment
{
	public static class StatusAilmentText
	{
		public static string GetDisplayName(StatusAilmentType type)
		{
			switch (type)
			{
				case StatusAilmentType.Paralysis:
					return "麻痺";

				case StatusAilmentType.Poison:
					return "毒";

				case StatusAilmentType.SuperPoison:
					return "猛毒";

				case StatusAilmentType.Sleep:
					return "眠り";

				case StatusAilmentType.Confusion:
					return "混乱";

				case StatusAilmentType.Cover:
					return "かばう";

				case StatusAilmentType.None:
				default:
					return "状態異常";
			}
		}

		/// <summary>
		/// For None or an unknown type, the fallback line says that no ailment was applied, rather
		/// than naming a generic ailment.
		/// </summary>
		public static string CreateAppliedLog(
			string characterName,
			StatusAilmentType type
		)
		{
			switch (type)
			{
				case StatusAilmentType.Paralysis:
					return characterName + " は麻痺した！";

				case StatusAilmentType.Poison:
					return characterName + " は毒状態になった！";

				case StatusAilmentType.SuperPoison:
					return characterName + " は猛毒状態になった！";

				case StatusAilmentType.Sleep:
					return characterName + " は眠ってしまった！";

				case StatusAilmentType.Confusion:
					return characterName + " は混乱した！";

				case StatusAilmentType.Cover:
					return characterName + " は味方をかばう体勢に入った！";

				case StatusAilmentType.None:
				default:
					return characterName + " に状態異常は付与されなかった。";
			}
		}

		/// <summary>
		/// For None or an unknown type, the fallback line reports a generic ailment recovery.
		/// </summary>
		public static string CreateRecoveredLog(
			string characterName,
			StatusAilmentType type
		)
		{
			switch (type)
			{
				case StatusAilmentType.Paralysis:
					return characterName + " の麻痺が治った！";

				case StatusAilmentType.Poison:
					return characterName + " の毒が消えた！";

				case StatusAilmentType.SuperPoison:
					return characterName + " の猛毒が消えた！";

				case StatusAilmentType.Sleep:
					return characterName + " は目を覚ました！";

				case StatusAilmentType.Confusion:
					return characterName + " は正気に戻った！";

				case StatusAilmentType.Cover:
					return characterName + " はかばう体勢を解いた！";

				case StatusAilmentType.None:
				default:
					return characterName + " の状態異常が治った！";
			}
		}
	}
}
