/*
 * Maps each BattleDifficulty value to an enemy HP multiplier, an enemy attack multiplier and a
 * one-character display label. All three switches follow one rule: Ume scales enemies down, Matsu
 * scales them up, and every other value, including any undefined cast, takes the default branch.
 */
namespace Game
{
    /// <summary>
    /// 戦闘難易度に応じた補正値をまとめます。
    /// </summary>
    public static class BattleDifficultySettings
    {
        /// <summary>
        /// 難易度に応じた敵HP倍率を取得します。
        /// </summary>
        public static float GetEnemyHpMultiplier(BattleDifficulty difficulty)
        {
            // Any enum value other than Ume or Matsu gets the neutral 1.0 here, so it behaves as
            // the middle setting unless it is given its own case.
            switch (difficulty)
            {
                case BattleDifficulty.Ume:
                    return 0.8f;

                case BattleDifficulty.Matsu:
                    return 1.5f;

                default:
                    return 1.0f;
            }
        }

        /// <summary>
        /// 難易度に応じた敵攻撃力倍率を取得します。
        /// </summary>
        public static float GetEnemyAttackMultiplier(BattleDifficulty difficulty)
        {
            switch (difficulty)
            {
                case BattleDifficulty.Ume:
                    return 0.85f;

                case BattleDifficulty.Matsu:
                    return 1.5f;

                default:
                    return 1.0f;
            }
        }

        /// <summary>
        /// UI表示用の難易度名を取得します。
        /// </summary>
        public static string GetDisplayName(BattleDifficulty difficulty)
        {
            switch (difficulty)
            {
                case BattleDifficulty.Ume:
                    return "梅";

                case BattleDifficulty.Matsu:
                    return "松";

                default:
                    return "竹";
            }
        }
    }
}
