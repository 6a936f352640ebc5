/*
 * Converts trait strings to CharacterTraitType and back to display names. Parse trims its input,
 * then accepts a canonical ID from the constants below compared case-insensitively, an exact
 * display name, or, for some traits, extra aliases. Blank input yields None, and any other
 * unrecognised text throws FormatException. GetDisplayName returns the display string for each
 * listed trait and an empty string otherwise. Every string it returns is accepted by Parse,
 * including the empty string, which maps back to None, so a display name can be stored and parsed
 * back to the same value.
 */
using System;

namespace Game.Character
{
    /// <summary>
    /// キャラ特性IDを保存値・内部処理用の enum に変換する。
    /// 画面表示には GetDisplayName() を使う。
    /// </summary>
    public static class CharacterTraitTypeUtility
    {
        /// <summary>
        /// Canonical IDs are lowercase and underscore-separated. Parse matches them with
        /// OrdinalIgnoreCase, so stored values in any letter case resolve to the same trait, and
        /// changing one of these values changes which saved strings parse.
        /// </summary>
        public const string RevengeID = "revenge";
        public const string ChainFireID = "chain_fire";
        public const string ChainAquaID = "chain_aqua";
        public const string MendokusagariID = "mendokusagari";
        public const string KakugoID = "kakugo";
        public const string GuardianID = "guardian";
        public const string KuishinboID = "kuishinbo";
        public const string ShintakuID = "shintaku";
        public const string InochishirazuID = "inochishirazu";
        public const string SekkachiID = "sekkachi";
        public const string KyuushiniisshouID = "kyuushiniisshou";
        public const string DaibakuhatsuID = "daibakuhatsu";
        public const string KunoichiDamashiiID = "kunoichi_damashii";
        public const string KarakasaGuardID = "karakasa_guard";

        /// <summary>
        /// This group is matched by explicit branches in Parse, several of which take an English
        /// alias or an underscore-free spelling.
        /// </summary>
        public const string NumenumeID = "numenume";
        public const string KibunyaID = "kibunya";
        public const string KakuseiID = "kakusei";
        public const string KasokuID = "kasoku";
        public const string ShoukanID = "shoukan";
        public const string SuperGamanID = "super_gaman";
        public const string KansenID = "kansen";

        /// <summary>
        /// These three are matched by explicit branches that add an underscore-free spelling or an
        /// English alias.
        /// </summary>
        public const string MittsukubiID = "mittsukubi";
        public const string MoukinKenoID = "moukin_keno";
        public const string MaryokuChikusekiID = "maryoku_chikuseki";

        /// <summary>
        /// From this group onward, Parse matches through Matches, which accepts only the ID and one
        /// display name.
        /// </summary>
        public const string KyushoKanpaID = "kyusho_kanpa";
        public const string JakushaGariID = "jakusha_gari";
        public const string KaimakuZenryokuID = "kaimaku_zenryoku";
        public const string HaganeNoHifuID = "hagane_no_hifu";
        public const string MahouShouhekiID = "mahou_shouheki";
        public const string GyakkyouDamashiiID = "gyakkyou_damashii";
        public const string SanmiIttaiID = "sanmi_ittai";
        public const string IyashiNoTeID = "iyashi_no_te";
        public const string SaiseitaiID = "saiseitai";
        public const string HankotsushinID = "hankotsushin";
        public const string SaiseikakuID = "saiseikaku";
        public const string KyuketsuID = "kyuketsu";
        public const string KogunFuntoID = "kogun_funto";
        public const string GunrouID = "gunrou";
        public const string BoueiHonnouID = "bouei_honnou";
        public const string KouunTaishitsuID = "kouun_taishitsu";
        public const string ShouriNoBishuID = "shouri_no_bishu";
        public const string TousouHonnouID = "tousou_honnou";
        public const string MaryokuBousouID = "maryoku_bousou";
        public const string ShogekiHissatsuID = "shogeki_hissatsu";
        public const string ShukufukuNoTsubasaID = "shukufuku_no_tsubasa";
        public const string ShugoTenshiID = "shugo_tenshi";
        public const string MukuNaruInoriID = "muku_naru_inori";
        public const string TenNoMichibikiID = "ten_no_michibiki";
        public const string SeikouNoHaneID = "seikou_no_hane";
        public const string FiveChallengesID = "five_challenges";
        public const string SisconID = "siscon";
        public const string JusticeShieldID = "justice_shield";
        public const string YatsugashiraRengekiID = "yatsugashira_rengeki";
        /// <summary>
        /// Parse accepts this trait's display name in two numeral spellings, while GetDisplayName
        /// returns only the digit form.
        /// </summary>
        public const string EightLeggedTransformationID = "eight_legged_transformation";
 
        /// <summary>
        /// Checks run top to bottom and the first match wins. An unknown non-blank value throws
        /// rather than returning None, and the message includes the value before trimming.
        /// </summary>
        public static CharacterTraitType Parse(string value)
        {
            // Null, empty and whitespace-only input all mean no trait, so empty saved fields do
            // not throw.
            if (string.IsNullOrWhiteSpace(value))
            {
                return CharacterTraitType.None;
            }

            // Trimming lets padded values match, but inner whitespace is kept, so a value such as
            // "chain fire" with a space matches no branch.
            string trimmed = value.Trim();

            // IDs ignore case, but display names use Ordinal comparison, so a display name must
            // match exactly, including full-width versus half-width characters.
            if (string.Equals(trimmed, RevengeID, StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "リベンジ", StringComparison.Ordinal))
            {
                return CharacterTraitType.Revenge;
            }

            // ChainFire also accepts an underscore-free ID and display names with and without the
            // middle dot; GetDisplayName returns the dotted form.
            if (string.Equals(trimmed, ChainFireID, StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "chainfire", StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "チェイン・ファイア", StringComparison.Ordinal)
                || string.Equals(trimmed, "チェインファイア", StringComparison.Ordinal))
            {
                return CharacterTraitType.ChainFire;
            }

            // Same pattern as ChainFire: an underscore-free ID plus dotted and undotted display
            // names.
            if (string.Equals(trimmed, ChainAquaID, StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "chainaqua", StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "チェイン・アクア", StringComparison.Ordinal)
                || string.Equals(trimmed, "チェインアクア", StringComparison.Ordinal))
            {
                return CharacterTraitType.ChainAqua;
            }

            // Besides its ID and display name, this trait accepts the English alias "lazy", which
            // is also case-insensitive.
            if (string.Equals(trimmed, MendokusagariID, StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "lazy", StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "めんどくさがり", StringComparison.Ordinal))
            {
                return CharacterTraitType.Mendokusagari;
            }

            // Kakugo and Guardian take only their ID and display name, the same check Matches
            // performs further down.
            if (string.Equals(trimmed, KakugoID, StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "覚悟", StringComparison.Ordinal))
            {
                return CharacterTraitType.Kakugo;
            }

            if (string.Equals(trimmed, GuardianID, StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "守護者", StringComparison.Ordinal))
            {
                return CharacterTraitType.Guardian;
            }

            // English aliases such as "glutton" here, and in the next several branches, are
            // compared case-insensitively like the IDs.
            if (string.Equals(trimmed, KuishinboID, StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "glutton", StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "食いしん坊", StringComparison.Ordinal))
            {
                return CharacterTraitType.Kuishinbo;
            }

            if (string.Equals(trimmed, ShintakuID, StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "oracle", StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "神託", StringComparison.Ordinal))
            {
                return CharacterTraitType.Shintaku;
            }

            // "daredevil" is accepted in any letter case alongside the ID and display name.
            if (string.Equals(trimmed, InochishirazuID, StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "daredevil", StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "命知らず", StringComparison.Ordinal))
            {
                return CharacterTraitType.Inochishirazu;
            }

            if (string.Equals(trimmed, SekkachiID, StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "hasty", StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "せっかち", StringComparison.Ordinal))
            {
                return CharacterTraitType.Sekkachi;
            }

            // "survive" is another case-insensitive English alias; input such as "SURVIVE" also
            // resolves here.
            if (string.Equals(trimmed, KyuushiniisshouID, StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "survive", StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "九死に一生", StringComparison.Ordinal))
            {
                return CharacterTraitType.Kyuushiniisshou;
            }

            if (string.Equals(trimmed, DaibakuhatsuID, StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "explosion", StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "大爆発", StringComparison.Ordinal))
            {
                return CharacterTraitType.Daibakuhatsu;
            }

            // For underscored IDs, the underscore-free variant is accepted case-insensitively, so
            // "KunoichiDamashii" also matches.
            if (string.Equals(trimmed, KunoichiDamashiiID, StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "kunoichidamashii", StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "くノ一魂", StringComparison.Ordinal))
            {
                return CharacterTraitType.KunoichiDamashii;
            }

            if (string.Equals(trimmed, KarakasaGuardID, StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "karakasaguard", StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "唐傘ガード", StringComparison.Ordinal))
            {
                return CharacterTraitType.KarakasaGuard;
            }

            // "slimy" is an English alias compared with OrdinalIgnoreCase.
            if (string.Equals(trimmed, NumenumeID, StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "slimy", StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "ぬめぬめ", StringComparison.Ordinal))
            {
                return CharacterTraitType.Numenume;
            }

            // "moody" is accepted as an alias in any letter case.
            if (string.Equals(trimmed, KibunyaID, StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "moody", StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "気分屋", StringComparison.Ordinal))
            {
                return CharacterTraitType.Kibunya;
            }

            // Kakusei, Kasoku and Shoukan accept only their ID and display name.
            if (string.Equals(trimmed, KakuseiID, StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "覚醒", StringComparison.Ordinal))
            {
                return CharacterTraitType.Kakusei;
            }

            if (string.Equals(trimmed, KasokuID, StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "加速", StringComparison.Ordinal))
            {
                return CharacterTraitType.Kasoku;
            }

            if (string.Equals(trimmed, ShoukanID, StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "召喚", StringComparison.Ordinal))
            {
                return CharacterTraitType.Shoukan;
            }

            // The underscore-free "supergaman" is accepted in any letter case.
            if (string.Equals(trimmed, SuperGamanID, StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "supergaman", StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "超ガマン", StringComparison.Ordinal))
            {
                return CharacterTraitType.SuperGaman;
            }

            // "infection" is an English alias compared without regard to case.
            if (string.Equals(trimmed, KansenID, StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "infection", StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "感染", StringComparison.Ordinal))
            {
                return CharacterTraitType.Kansen;
            }

            // Mittsukubi accepts "three_heads" and two display spellings, one with an Arabic digit
            // and one with a kanji numeral; GetDisplayName returns the digit form.
            if (string.Equals(trimmed, MittsukubiID, StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "three_heads", StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "3つ首", StringComparison.Ordinal)
                || string.Equals(trimmed, "三つ首", StringComparison.Ordinal))
            {
                return CharacterTraitType.Mittsukubi;
            }

            // MoukinKeno and MaryokuChikuseki each add an underscore-free spelling of the ID.
            if (string.Equals(trimmed, MoukinKenoID, StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "moukinkeno", StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "猛禽嫌悪", StringComparison.Ordinal))
            {
                return CharacterTraitType.MoukinKeno;
            }

            if (string.Equals(trimmed, MaryokuChikusekiID, StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "maryokuchikuseki", StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "魔力蓄積", StringComparison.Ordinal))
            {
                return CharacterTraitType.MaryokuChikuseki;
            }

            // From here through YatsugashiraRengeki, only the ID (ignoring case) and the display
            // name (exact) are accepted, with no underscore-free or English aliases.
            if (Matches(trimmed, KyushoKanpaID, "急所看破"))
            {
                return CharacterTraitType.KyushoKanpa;
            }

            if (Matches(trimmed, JakushaGariID, "弱者狩り"))
            {
                return CharacterTraitType.JakushaGari;
            }

            if (Matches(trimmed, KaimakuZenryokuID, "開幕全力"))
            {
                return CharacterTraitType.KaimakuZenryoku;
            }

            if (Matches(trimmed, HaganeNoHifuID, "鋼の皮膚"))
            {
                return CharacterTraitType.HaganeNoHifu;
            }

            if (Matches(trimmed, MahouShouhekiID, "魔法障壁"))
            {
                return CharacterTraitType.MahouShouheki;
            }

            if (Matches(trimmed, GyakkyouDamashiiID, "逆境魂"))
            {
                return CharacterTraitType.GyakkyouDamashii;
            }

            if (Matches(trimmed, SanmiIttaiID, "三位一体"))
            {
                return CharacterTraitType.SanmiIttai;
            }

            if (Matches(trimmed, IyashiNoTeID, "癒しの手"))
            {
                return CharacterTraitType.IyashiNoTe;
            }

            if (Matches(trimmed, SaiseitaiID, "再生体"))
            {
                return CharacterTraitType.Saiseitai;
            }

            if (Matches(trimmed, HankotsushinID, "反骨心"))
            {
                return CharacterTraitType.Hankotsushin;
            }

            if (Matches(trimmed, SaiseikakuID, "再生核"))
            {
                return CharacterTraitType.Saiseikaku;
            }

            if (Matches(trimmed, KyuketsuID, "吸血"))
            {
                return CharacterTraitType.Kyuketsu;
            }

            if (Matches(trimmed, KogunFuntoID, "孤軍奮闘"))
            {
                return CharacterTraitType.KogunFunto;
            }

            if (Matches(trimmed, GunrouID, "群狼"))
            {
                return CharacterTraitType.Gunrou;
            }

            if (Matches(trimmed, BoueiHonnouID, "防衛本能"))
            {
                return CharacterTraitType.BoueiHonnou;
            }

            if (Matches(trimmed, KouunTaishitsuID, "幸運体質"))
            {
                return CharacterTraitType.KouunTaishitsu;
            }

            if (Matches(trimmed, ShouriNoBishuID, "勝利の美酒"))
            {
                return CharacterTraitType.ShouriNoBishu;
            }

            if (Matches(trimmed, TousouHonnouID, "闘争本能"))
            {
                return CharacterTraitType.TousouHonnou;
            }

            if (Matches(trimmed, MaryokuBousouID, "魔力暴走"))
            {
                return CharacterTraitType.MaryokuBousou;
            }

            if (Matches(trimmed, ShogekiHissatsuID, "初撃必殺"))
            {
                return CharacterTraitType.ShogekiHissatsu;
            }

            if (Matches(trimmed, ShukufukuNoTsubasaID, "祝福の翼"))
            {
                return CharacterTraitType.ShukufukuNoTsubasa;
            }

            if (Matches(trimmed, ShugoTenshiID, "守護天使"))
            {
                return CharacterTraitType.ShugoTenshi;
            }

            if (Matches(trimmed, MukuNaruInoriID, "無垢なる祈り"))
            {
                return CharacterTraitType.MukuNaruInori;
            }

            if (Matches(trimmed, TenNoMichibikiID, "天の導き"))
            {
                return CharacterTraitType.TenNoMichibiki;
            }

            if (Matches(trimmed, SeikouNoHaneID, "聖光の羽根"))
            {
                return CharacterTraitType.SeikouNoHane;
            }

            if (Matches(trimmed, FiveChallengesID, "五つの難題"))
            {
                return CharacterTraitType.FiveChallenges;
            }

            if (Matches(trimmed, SisconID, "シスコン"))
            {
                return CharacterTraitType.Siscon;
            }

            if (Matches(trimmed, JusticeShieldID, "正義の盾"))
            {
                return CharacterTraitType.JusticeShield;
            }

            if (Matches(trimmed, YatsugashiraRengekiID, "八頭連撃"))
            {
                return CharacterTraitType.YatsugashiraRengeki;
            }

            // The eight-legged trait adds a second display spelling with a kanji numeral;
            // GetDisplayName returns the digit form.
            if (Matches(trimmed, EightLeggedTransformationID, "8本足の大変化")
                || string.Equals(trimmed, "八本足の大変化", StringComparison.Ordinal))
            {
                return CharacterTraitType.EightLeggedTransformation;
            }

            // Reached only for non-blank input that no branch recognised.
            throw new FormatException("Invalid character trait ID: " + value);
        }

        private static bool Matches(
            string value,
            string id,
            string displayName)
        {
            // The ID comparison ignores case, while the display name comparison is ordinal and
            // case-sensitive, matching the explicit branches above.
            return string.Equals(value, id, StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, displayName, StringComparison.Ordinal);
        }

        /// <summary>
        /// 画面表示用の特性名を返す。
        /// </summary>
        public static string GetDisplayName(CharacterTraitType traitType)
        {
            // Each returned string equals one that Parse accepts for the same trait, so it parses
            // back to the same value.
            switch (traitType)
            {
                case CharacterTraitType.Revenge:
                    return "リベンジ";

                case CharacterTraitType.ChainFire:
                    // Dotted form; Parse also accepts the name without the dot.
                    return "チェイン・ファイア";

                case CharacterTraitType.ChainAqua:
                    return "チェイン・アクア";

                case CharacterTraitType.Mendokusagari:
                    return "めんどくさがり";

                case CharacterTraitType.Kakugo:
                    return "覚悟";

                case CharacterTraitType.Guardian:
                    return "守護者";

                case CharacterTraitType.Kuishinbo:
                    return "食いしん坊";

                case CharacterTraitType.Shintaku:
                    return "神託";

                case CharacterTraitType.Inochishirazu:
                    return "命知らず";

                case CharacterTraitType.Sekkachi:
                    return "せっかち";

                case CharacterTraitType.Kyuushiniisshou:
                    return "九死に一生";

                case CharacterTraitType.Daibakuhatsu:
                    return "大爆発";

                case CharacterTraitType.KunoichiDamashii:
                    return "くノ一魂";

                case CharacterTraitType.KarakasaGuard:
                    return "唐傘ガード";

                case CharacterTraitType.Numenume:
                    return "ぬめぬめ";

                case CharacterTraitType.Kibunya:
                    return "気分屋";

                case CharacterTraitType.Kakusei:
                    return "覚醒";

                case CharacterTraitType.Kasoku:
                    return "加速";

                case CharacterTraitType.Shoukan:
                    return "召喚";

                case CharacterTraitType.SuperGaman:
                    return "超ガマン";

                case CharacterTraitType.Kansen:
                    return "感染";

                case CharacterTraitType.Mittsukubi:
                    // Digit form; Parse also accepts a kanji-numeral spelling for this trait.
                    return "3つ首";

                case CharacterTraitType.MoukinKeno:
                    return "猛禽嫌悪";

                case CharacterTraitType.MaryokuChikuseki:
                    return "魔力蓄積";

                case CharacterTraitType.KyushoKanpa:
                    return "急所看破";

                case CharacterTraitType.JakushaGari:
                    return "弱者狩り";

                case CharacterTraitType.KaimakuZenryoku:
                    return "開幕全力";

                case CharacterTraitType.HaganeNoHifu:
                    return "鋼の皮膚";

                case CharacterTraitType.MahouShouheki:
                    return "魔法障壁";

                case CharacterTraitType.GyakkyouDamashii:
                    return "逆境魂";

                case CharacterTraitType.SanmiIttai:
                    return "三位一体";

                case CharacterTraitType.IyashiNoTe:
                    return "癒しの手";

                case CharacterTraitType.Saiseitai:
                    return "再生体";

                case CharacterTraitType.Hankotsushin:
                    return "反骨心";

                case CharacterTraitType.Saiseikaku:
                    return "再生核";

                case CharacterTraitType.Kyuketsu:
                    return "吸血";

                case CharacterTraitType.KogunFunto:
                    return "孤軍奮闘";

                case CharacterTraitType.Gunrou:
                    return "群狼";

                case CharacterTraitType.BoueiHonnou:
                    return "防衛本能";

                case CharacterTraitType.KouunTaishitsu:
                    return "幸運体質";

                case CharacterTraitType.ShouriNoBishu:
                    return "勝利の美酒";

                case CharacterTraitType.TousouHonnou:
                    return "闘争本能";

                case CharacterTraitType.MaryokuBousou:
                    return "魔力暴走";

                case CharacterTraitType.ShogekiHissatsu:
                    return "初撃必殺";

                case CharacterTraitType.ShukufukuNoTsubasa:
                    return "祝福の翼";

                case CharacterTraitType.ShugoTenshi:
                    return "守護天使";

                case CharacterTraitType.MukuNaruInori:
                    return "無垢なる祈り";

                case CharacterTraitType.TenNoMichibiki:
                    return "天の導き";

                case CharacterTraitType.SeikouNoHane:
                    return "聖光の羽根";

                case CharacterTraitType.FiveChallenges:
                    return "五つの難題";

                case CharacterTraitType.Siscon:
                    return "シスコン";

                case CharacterTraitType.JusticeShield:
                    return "正義の盾";

                case CharacterTraitType.YatsugashiraRengeki:
                    return "八頭連撃";

                case CharacterTraitType.EightLeggedTransformation:
                    // Digit form; Parse also accepts the kanji-numeral spelling.
                    return "8本足の大変化";

                // None, and any enum value without a case, returns an empty string. A trait added
                // to the enum needs its own case here, or its name displays as empty.
                default:
                    return "";
            }
        }
    }
}
