using System;
using System.Collections.Generic;
using System.Text;

namespace Game.App.Content
{
    /// <summary>
    /// The rewards of each aikotoba code, keyed by the normalised code.
    /// </summary>
    public sealed class AikotobaRewardDatabase
    {
        private readonly Dictionary<string, List<AikotobaReward>> _rewardsByCode =
            new Dictionary<string, List<AikotobaReward>>(StringComparer.Ordinal);

        public AikotobaRewardDatabase(AikotobaDataTable table)
        {
            if (table == null)
            {
                throw new ArgumentNullException(nameof(table));
            }

            for (int i = 0; i < table.Rows.Count; i++)
            {
                var row = table.Rows[i];
                string code = NormalizeCode(row.GetString(AikotobaDataColumn.Code, ""));
                string rewardID = row.GetString(AikotobaDataColumn.RewardID, "").Trim();
                // Rows without a code or a reward are skipped.
                if (code.Length == 0 || rewardID.Length == 0)
                {
                    continue;
                }

                // The type cell takes the enum name or its number; anything else counts as an item.
                Enum.TryParse(row.GetString(AikotobaDataColumn.RewardType, "").Trim(), true, out AikotobaRewardType type);
                if (!_rewardsByCode.TryGetValue(code, out var rewards))
                {
                    rewards = new List<AikotobaReward>();
                    _rewardsByCode.Add(code, rewards);
                }
                rewards.Add(new AikotobaReward(type, rewardID, row.GetInt(AikotobaDataColumn.Count, 1)));
            }
        }

        /// <summary>
        /// Full-width letters and digits become half-width, surrounding spaces go and letters are
        /// upper-cased, so "ｄｉｃｅ " and "DICE" are one code. Null gives an empty string.
        /// </summary>
        public static string NormalizeCode(string code)
        {
            if (code == null)
            {
                return "";
            }

            return code.Normalize(NormalizationForm.FormKC).Trim().ToUpperInvariant();
        }

        public bool TryGetRewards(string code, out IReadOnlyList<AikotobaReward> rewards)
        {
            rewards = null;
            if (!_rewardsByCode.TryGetValue(NormalizeCode(code), out var found))
            {
                return false;
            }

            rewards = found;
            return true;
        }
    }
}
