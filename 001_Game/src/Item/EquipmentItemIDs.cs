/*
 * Collects the string IDs of equipment items, plus a fixed list of IDs granted by the save
 * migration to Version 5. Most of these IDs reuse the spelling of the effect IDs in
 * EquipmentEffectTypeUtility; the first two do not.
 */
namespace Game.Item
{
    /// <summary>
    /// 装備アイテムIDです。
    /// </summary>
    public static class EquipmentItemIDs
    {
        /// <summary>
        /// ItemData reads the effect from a separate column, so these item IDs need not match the
        /// effect strings survive_one_hp_once and heal_on_miss_20.
        /// </summary>
        public const string DokonjoOmamori = "dogonjo_omamori";
        public const string MissKakushi = "miss_kakushi";

        public const string ReverseClock = "reverse_clock";
        public const string SubstituteDoll = "substitute_doll";
        public const string BloodstainedRing = "bloodstained_ring";
        public const string RampageDice = "rampage_dice";
        public const string CrackedGrimoire = "cracked_grimoire";
        public const string ProvocationMask = "provocation_mask";
        public const string RetaliationNotebook = "retaliation_notebook";
        public const string RescueWhistle = "rescue_whistle";
        public const string MimicMirror = "mimic_mirror";
        public const string DudBomb = "dud_bomb";
        public const string GamblerCoin = "gambler_coin";
        public const string PoisonEatingPot = "poison_eating_pot";
        public const string EchoBell = "echo_bell";
        public const string EmptyCrown = "empty_crown";
        public const string GekirinNecklace = "gekirin_necklace";
        public const string FrugalWallet = "frugal_wallet";
        public const string CursedBandage = "cursed_bandage";
        public const string BalanceEarring = "balance_earring";
        public const string SleeplessPillow = "sleepless_pillow";
        public const string LastTrump = "last_trump";
        public const string SekkachiClock = "sekkachi_clock";

        /// <summary>
        /// セーブのVersion 5への移行で全セーブに付与する20個の装備ID一覧です。
        /// ゲーム内識別名は、マスターデータの効果IDと対応づく英語IDにしています。
        /// </summary>
        public static readonly string[] Version5GrantedEquipment =
        {
            ReverseClock,
            SubstituteDoll,
            BloodstainedRing,
            RampageDice,
            CrackedGrimoire,
            ProvocationMask,
            RetaliationNotebook,
            RescueWhistle,
            MimicMirror,
            DudBomb,
            GamblerCoin,
            PoisonEatingPot,
            EchoBell,
            EmptyCrown,
            GekirinNecklace,
            FrugalWallet,
            CursedBandage,
            BalanceEarring,
            SleeplessPillow,
            LastTrump
        };
    }
}
