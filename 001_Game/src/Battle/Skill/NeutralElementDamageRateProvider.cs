/*
 * Element rate provider that returns 1.0 for every attack and defense pair, so element never
 * scales damage. Its constructor is private, so Instance is the only instance.
 */
namespace Game.Battle.Skill
{
	public sealed class NeutralElementDamageRateProvider
		: IElementDamageRateProvider
	{
		public static NeutralElementDamageRateProvider Instance { get; } =
			new NeutralElementDamageRateProvider();

		private NeutralElementDamageRateProvider()
		{
		}

		public float GetDamageRate(
			ElementType attackElement,
			ElementType defenseElement
		)
		{
			return 1.0f;
		}
	}
}
