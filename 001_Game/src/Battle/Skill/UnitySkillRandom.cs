/*
 * Exposes UnityEngine.Random.Range behind ISkillRandom through a single shared Instance. The int
 * overload is used, so maxExclusive is never returned.
 */
using UnityEngine;

namespace Game.Battle.Skill
{
	public sealed class UnitySkillRandom
		: ISkillRandom
	{
		public static UnitySkillRandom Instance { get; } =
			new UnitySkillRandom();

		private UnitySkillRandom()
		{
		}

		public int Range(int minInclusive, int maxExclusive)
		{
			return UnityEngine.Random.Range(
				minInclusive,
				maxExclusive
			);
		}
	}
}
