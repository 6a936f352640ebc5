/*
 * Fixed checks that other code consults before offering online battle or a stage; nothing here
 * changes at run time.
 */
using System.Collections.Generic;

namespace Game.App
{
    /// <summary>
    /// 体験版の制限。オンライン対戦は使えず、遊べるステージは関東地方のみ。
    /// </summary>
    public static class DemoBuildRules
    {
        private static readonly HashSet<string> PlayableStageIDs = new HashSet<string>
        {
            "Ibaraki", "Tochigi", "Gunma", "Saitama", "Chiba", "Tokyo", "Kanagawa",
        };

        public static bool CanUseOnlineBattle => false;

        public static bool CanPlayStage(string stageID)
        {
            // Exact, case-sensitive match: "Tokyo" passes, but "tokyo" and null do not.
            return PlayableStageIDs.Contains(stageID);
        }
    }
}
