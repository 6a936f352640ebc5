/*
 * Plays frame-by-frame sprite motions for one battle character on top of the generic sprite motion
 * player, handing the base class a path provider built from the root path set in the Inspector.
 * Idle is the only motion started with Play and with true as the third argument. Attack, damage,
 * dead and escape go through PlayTask with false and are returned as IEnumerator, so a caller can
 * run them as a coroutine and yield on them.
 */
using System.Collections;
using SimpleGameFramework.Sprite_;
using UnityEngine;

namespace Game.Battle.Character
{
	[AddComponentMenu("Game/Battle/Character/Battle Character Sprite Animation Player")]
	public sealed class BattleCharacterSpriteAnimationPlayer
		: SpriteMotionPlayerBase<BattleCharacterMotionType>
	{
		/// <summary>
		/// Read only when CreatePathProvider builds the provider, which passes it on as the
		/// provider's root path.
		/// </summary>
		[Header("Resources Path")]
		[Tooltip("Resources直下からCharacterIdまでの任意の親パス。空文字なら Resources/{CharacterId}/{MotionType}/ を使用する。")]
		[SerializeField]
		private string _resourcesRootPath = "";

		protected override ISpriteMotionPathProvider<BattleCharacterMotionType> CreatePathProvider()
		{
			return new BattleCharacterSpriteMotionPathProvider(_resourcesRootPath);
		}

		/// <summary>
		/// Not a coroutine, unlike the other motions, so a caller can start idle without yielding
		/// on it.
		/// </summary>
		public void PlayIdle(float frameInterval = 0.1f)
		{
			Play(
				BattleCharacterMotionType.Idle,
				frameInterval,
				true
			);
		}

		public IEnumerator PlayAttackTask(float frameInterval = 0.1f)
		{
			yield return PlayTask(
				BattleCharacterMotionType.Attack,
				frameInterval,
				false
			);
		}

		public IEnumerator PlayDamageTask(float frameInterval = 0.1f)
		{
			yield return PlayTask(
				BattleCharacterMotionType.Damage,
				frameInterval,
				false
			);
		}

		public IEnumerator PlayDeadTask(float frameInterval = 0.1f)
		{
			yield return PlayTask(
				BattleCharacterMotionType.Dead,
				frameInterval,
				false
			);
		}

		public IEnumerator PlayEscapeTask(float frameInterval = 0.1f)
		{
			yield return PlayTask(
				BattleCharacterMotionType.Escape,
				frameInterval,
				false
			);
		}
	}
}
