/*
 * Gives each battle motion a path segment equal to its enum name, so Attack maps to "Attack", and
 * passes the root path, empty by default, on to the base provider.
 */
using SimpleGameFramework.Sprite_;

namespace Game.Battle.Character
{
	public sealed class BattleCharacterSpriteMotionPathProvider
		: SpriteMotionPathProviderBase<BattleCharacterMotionType>
	{
		public BattleCharacterSpriteMotionPathProvider(string rootPath = "")
			: base(rootPath)
		{
		}

		protected override string GetMotionPath(
			BattleCharacterMotionType motion
		)
		{
			return motion.ToString();
		}
	}
}
