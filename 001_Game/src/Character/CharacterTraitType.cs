/*
 * Trait identifiers with explicit integers. None is 0, and the traits run without gaps from
 * Revenge 1 to EightLeggedTransformation 54, so the next unused value is 55. Blank lines between
 * groups are layout only and do not affect numbering.
 */
using UnityEngine;

namespace Game.Character
{
    /// <summary>
    /// キャラクター特性。
    ///
    /// ID は保存・CSV・検証で共通する安定キーであり、データ移行なしに
    /// 変更しない。0 は特性なし。
    /// </summary>
    public enum CharacterTraitType
    {
        None = 0,

        Revenge = 1,
        ChainFire = 2,
        Mendokusagari = 3,
        Kakugo = 4,
        Guardian = 5,
        Kuishinbo = 6,
        Shintaku = 7,
        Inochishirazu = 8,
        Sekkachi = 9,
        Kyuushiniisshou = 10,
        Daibakuhatsu = 11,
        KunoichiDamashii = 12,
        KarakasaGuard = 13,
        Numenume = 14,
        Kibunya = 15,
        Kakusei = 16,
        Kasoku = 17,
        Shoukan = 18,

        /// <summary>
        /// Numbering carries on at 19 straight after Shoukan 18; the blank line above does not
        /// reset it.
        /// </summary>
        SuperGaman = 19,
        Kansen = 20,
        Mittsukubi = 21,
        MoukinKeno = 22,
        MaryokuChikuseki = 23,
        KyushoKanpa = 24,
        JakushaGari = 25,
        KaimakuZenryoku = 26,
        HaganeNoHifu = 27,
        MahouShouheki = 28,
        GyakkyouDamashii = 29,
        SanmiIttai = 30,
        IyashiNoTe = 31,
        Saiseitai = 32,
        Hankotsushin = 33,
        Saiseikaku = 34,
        Kyuketsu = 35,
        KogunFunto = 36,
        Gunrou = 37,
        BoueiHonnou = 38,
        KouunTaishitsu = 39,
        ShouriNoBishu = 40,
        TousouHonnou = 41,
        MaryokuBousou = 42,
        ShogekiHissatsu = 43,
        ShukufukuNoTsubasa = 44,
        ShugoTenshi = 45,
        MukuNaruInori = 46,
        TenNoMichibiki = 47,
        SeikouNoHane = 48,

        /// <summary>
        /// This group continues at 49 after SeikouNoHane 48.
        /// </summary>
        FiveChallenges = 49,
        ChainAqua = 50,
        Siscon = 51,
        JusticeShield = 52,
        YatsugashiraRengeki = 53,

        /// <summary>
        /// EightLeggedTransformation 54 is the highest value.
        /// </summary>
        EightLeggedTransformation = 54,
    }
}
