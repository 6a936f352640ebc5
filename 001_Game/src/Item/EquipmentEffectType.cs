/*
 * Equipment effect identifiers: None is 0, then 23 effects numbered 1 to 23 without gaps. Values
 * are explicit, so reordering the lines does not change them.
 */
namespace Game.Item
{
    /// <summary>
    /// <para>装備効果種別。</para>
    /// </summary>
    public enum EquipmentEffectType
    {
        /// <summary>
        /// None is 0, so an unset field reads as having no effect type.
        /// </summary>
        None = 0,
        SurviveAtOneHpOnce = 1,
        HealOnMiss20Percent = 2,
        ReverseClock = 3,
        SubstituteDoll = 4,
        BloodstainedRing = 5,
        RampageDice = 6,
        CrackedGrimoire = 7,
        ProvocationMask = 8,
        RetaliationNotebook = 9,
        RescueWhistle = 10,
        MimicMirror = 11,
        DudBomb = 12,
        GamblerCoin = 13,
        PoisonEatingPot = 14,
        EchoBell = 15,
        EmptyCrown = 16,
        GekirinNecklace = 17,
        FrugalWallet = 18,
        CursedBandage = 19,
        BalanceEarring = 20,
        SleeplessPillow = 21,
        LastTrump = 22,
        /// <summary>
        /// SekkachiClock 23 is the highest value, so a new effect would take 24.
        /// </summary>
        SekkachiClock = 23,
    }
}
