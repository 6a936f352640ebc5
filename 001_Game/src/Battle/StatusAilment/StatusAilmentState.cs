/*
 * Holds one active ailment: its type, the turns it has left and its source instance ID, with null
 * stored as "". ConsumeTurn counts down and stops at 0. Construction and turn consumption are
 * internal to the assembly.
 */
namespace Game.Battle.StatusAilment
{
	public sealed class StatusAilmentState
	{
		public StatusAilmentType Type { get; }
		public int RemainingTurns { get; private set; }
		public string SourceInstanceID { get; }

		internal StatusAilmentState(
			StatusAilmentType type,
			int remainingTurns,
			string sourceInstanceID
		)
		{
			Type = type;
			RemainingTurns = remainingTurns;
			SourceInstanceID = sourceInstanceID ?? "";
		}

		internal void ConsumeTurn()
		{
			if (RemainingTurns > 0)
				RemainingTurns--;
		}
	}
}
