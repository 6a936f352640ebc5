/*
 * Builds default content in code: an item catalog of item definitions and a chapter catalog
 * holding one Japan chapter. That chapter's stages are placed on a map, linked into a neighbor
 * graph and filled with enemies. Each Create method makes a new ScriptableObject instance and
 * passes a list to Initialize, so repeated calls give separate catalogs. The chapter is built in a
 * fixed order: stages first, then land links, sea links and enemies. Link and the Tokyo override
 * look stages up by ID in the list that Add fills.
 */
using System;
using System.Collections.Generic;
using Game.Character;
using UnityEngine;

namespace Game.App.Content
{
    /// <summary>
    /// Scene ownership: none. This script contains no scene references.
    /// It creates the initial item and chapter data at runtime.
    /// </summary>
    public static class RuntimeDefaultContentFactory
    {
        public static ItemCatalog CreateItemCatalog()
        {
            var catalog = ScriptableObject.CreateInstance<ItemCatalog>();
            // Twenty-seven definitions in list order. Only the first four carry an icon Resources
            // path; the rest pass an empty path. This method does not check IDs for duplicates.
            catalog.Initialize(new List<ItemDefinition>
            {
                Item("slime_jelly", "スライムゼリー", "ぷるぷるした合成素材。", "GameApp/Placeholder/item_slime_jelly"),
                Item("magic_stone", "魔力の石", "淡く光る合成素材。", "GameApp/Placeholder/item_magic_stone"),
                Item("knight_emblem", "騎士の紋章", "古い紋章が刻まれた素材。", "GameApp/Placeholder/item_knight_emblem"),
                Item("dark_fragment", "闇の欠片", "少し危険な雰囲気の素材。", "GameApp/Placeholder/item_dark_fragment"),
                Item("dogonjo_omamori", "ど根性お守り", "致死ダメージを受けた時、1戦闘に1回だけHP1で耐える装備。", ""),
                Item("miss_kakushi", "カンニングペーパー", "ミスを使った時、自分の最大HPの20％を回復する装備。", ""),
                Item("reverse_clock", "逆さ時計", "自分より素早い敵へ与えるダメージが1.25倍になる。", ""),
                Item("substitute_doll", "身代わり人形", "戦闘中に1回だけ、受ける攻撃ワザのダメージを0にする。状態異常は防がない。", ""),
                Item("bloodstained_ring", "血染めの指輪", "攻撃ワザで敵を倒すと、最大HPの20％を回復する。", ""),
                Item("rampage_dice", "暴走ダイス", "自分のターン開始時、30％で累計ダイスが1増えるが、最大HPの5％を失う。", ""),
                Item("cracked_grimoire", "割れた魔導書", "魔法攻撃の威力が1.2倍になるが、魔法ワザ使用後に最大HPの5％を失う。", ""),
                Item("provocation_mask", "挑発のお面", "敵の単体・ランダム攻撃に狙われやすくなり、受ける攻撃ダメージを15％軽減する。", ""),
                Item("retaliation_notebook", "仕返しノート", "敵からダメージを受けた後、次に使う攻撃ワザの威力が1.3倍になる。発動後に解除。", ""),
                Item("rescue_whistle", "救命ホイッスル", "味方が倒れた時、HPを30％回復し累計ダイスを2増やす。戦闘中1回。", ""),
                Item("mimic_mirror", "模倣の鏡", "20％の確率で、使用した攻撃ワザを50％の威力でもう一度発動する。", ""),
                Item("dud_bomb", "不発弾", "ミスを使うたび次の攻撃威力を20％蓄積する。最大100％で、攻撃後に解除。", ""),
                Item("gambler_coin", "賭博師のコイン", "攻撃ワザ使用時、50％で威力1.4倍、50％で威力0.8倍になる。", ""),
                Item("poison_eating_pot", "毒喰いの壺", "毒・猛毒を受ける時、無効化して最大HPの15％を回復する。戦闘中1回。", ""),
                Item("echo_bell", "残響の鈴", "全体攻撃を使った後、最も残りHPの低い敵へ威力30％の追撃を行う。", ""),
                Item("empty_crown", "空っぽの王冠", "自分以外の味方が全滅している時、攻撃・魔法攻撃の威力と素早さが1.25倍になる。", ""),
                Item("gekirin_necklace", "逆鱗の首飾り", "一度の攻撃で最大HPの30％以上のダメージを受けると、次の攻撃が1.5倍になる。", ""),
                Item("frugal_wallet", "倹約家の財布", "必殺技に必要な累計ダイスが1少なくなる。最低1。", ""),
                Item("cursed_bandage", "呪われた包帯", "ターン開始時に最大HPの5％を失う代わりに、与える攻撃ダメージが1.25倍になる。", ""),
                Item("balance_earring", "天秤のイヤリング", "自分のHP割合が敵より低い時は与ダメージ1.2倍、高い時は被ダメージ15％軽減。", ""),
                Item("sleepless_pillow", "眠らずの枕", "睡眠を無効化し、睡眠を受けるはずだった時に累計ダイスが1増える。", ""),
                Item("last_trump", "最後の切り札", "HPが20％以下になった時、累計ダイスを必殺技が使える値まで増やす。戦闘中1回。", ""),
                Item("sekkachi_clock", "せっかち時計", "バトル開始時、50％の確率で最初の通常行動を前倒しする。", "")
            });
            return catalog;
        }

        public static ChapterCatalog CreateChapterCatalog()
        {
            var catalog = ScriptableObject.CreateInstance<ChapterCatalog>();
            // The catalog holds exactly one chapter.
            catalog.Initialize(new List<ChapterDefinition> { CreateJapanChapter() });
            return catalog;
        }

        /// <summary>
        /// Arguments are positional (id, display name, description, icon path), all strings, so
        /// swapping two of them still compiles.
        /// </summary>
        static ItemDefinition Item(string id, string name, string description, string iconResourcesPath)
        {
            return new ItemDefinition { ID = id, Name = name, Description = description, IconResourcesPath = iconResourcesPath };
        }

        static ChapterDefinition CreateJapanChapter()
        {
            // Insertion order matters. A stage's index in this list sets its enemy rank and enemy
            // rotation in AddDemoEnemies, so inserting or reordering an entry shifts the enemies
            // of every later stage. The 47 stages get 2D map coordinates, which may be negative.
            var stages = new List<JapanStageDefinition>();
            Add(stages, "Hokkaido", 520f, 1350f);
            Add(stages, "Aomori", 430f, 1040f);
            Add(stages, "Iwate", 560f, 850f);
            Add(stages, "Akita", 350f, 860f);
            Add(stages, "Miyagi", 545f, 675f);
            Add(stages, "Yamagata", 350f, 680f);
            Add(stages, "Fukushima", 455f, 510f);
            Add(stages, "Ibaraki", 570f, 300f);
            Add(stages, "Tochigi", 440f, 350f);
            Add(stages, "Gunma", 280f, 350f);
            Add(stages, "Saitama", 365f, 215f);
            Add(stages, "Chiba", 555f, 125f);
            Add(stages, "Tokyo", 405f, 105f);
            Add(stages, "Kanagawa", 320f, 30f);
            Add(stages, "Niigata", 205f, 505f);
            Add(stages, "Toyama", 5f, 405f);
            Add(stages, "Ishikawa", -115f, 420f);
            Add(stages, "Fukui", -175f, 285f);
            Add(stages, "Yamanashi", 205f, 145f);
            Add(stages, "Nagano", 135f, 285f);
            Add(stages, "Gifu", -35f, 205f);
            Add(stages, "Shizuoka", 125f, 10f);
            Add(stages, "Aichi", -45f, 65f);
            Add(stages, "Mie", -165f, -10f);
            Add(stages, "Shiga", -240f, 145f);
            Add(stages, "Kyoto", -340f, 145f);
            Add(stages, "Osaka", -385f, 45f);
            Add(stages, "Hyogo", -500f, 65f);
            Add(stages, "Nara", -275f, 0f);
            Add(stages, "Wakayama", -335f, -100f);
            Add(stages, "Tottori", -610f, 170f);
            Add(stages, "Shimane", -770f, 135f);
            Add(stages, "Okayama", -585f, 35f);
            Add(stages, "Hiroshima", -735f, 0f);
            Add(stages, "Yamaguchi", -895f, -65f);
            Add(stages, "Kagawa", -575f, -95f);
            Add(stages, "Tokushima", -475f, -175f);
            Add(stages, "Ehime", -690f, -205f);
            Add(stages, "Kochi", -585f, -300f);
            Add(stages, "Fukuoka", -985f, -225f);
            Add(stages, "Saga", -1090f, -265f);
            Add(stages, "Nagasaki", -1190f, -320f);
            Add(stages, "Oita", -870f, -330f);
            Add(stages, "Kumamoto", -1020f, -410f);
            Add(stages, "Miyazaki", -875f, -535f);
            Add(stages, "Kagoshima", -1030f, -650f);
            Add(stages, "Okinawa", -1110f, -1120f);
            // Must run after every Add because Link finds stages by ID in this list. A pair naming
            // a stage not yet added would be logged and dropped.
            AddLandBorders(stages);
            AddSeaRoutes(stages);
            AddDemoEnemies(stages);
            // The chapter's ID is the fixed string "Japan". The stage list built above is handed
            // over as is, not copied.
            return new ChapterDefinition { ID = "Japan", Name = "日本巡礼編", Description = "東京から隣接する都道府県へ進むデモルート。島同士は設定済みの海峡ルートで接続する。", JapanStages = stages };
        }

        /// <summary>
        /// Each pair is listed once and Link records both directions. These links alone leave
        /// Hokkaido and Okinawa with no neighbors. They also keep the four Shikoku stages (Kagawa,
        /// Tokushima, Ehime, Kochi) and the seven Kyushu stages as groups cut off from the rest;
        /// AddSeaRoutes joins them.
        /// </summary>
        static void AddLandBorders(List<JapanStageDefinition> stages)
        {
            Link(stages, "Aomori", "Iwate"); Link(stages, "Aomori", "Akita");
            Link(stages, "Iwate", "Akita"); Link(stages, "Iwate", "Miyagi");
            Link(stages, "Akita", "Yamagata"); Link(stages, "Miyagi", "Yamagata");
            Link(stages, "Miyagi", "Fukushima"); Link(stages, "Yamagata", "Fukushima");
            Link(stages, "Yamagata", "Niigata"); Link(stages, "Fukushima", "Niigata");
            Link(stages, "Fukushima", "Gunma"); Link(stages, "Fukushima", "Tochigi"); Link(stages, "Fukushima", "Ibaraki");
            Link(stages, "Ibaraki", "Tochigi"); Link(stages, "Ibaraki", "Saitama"); Link(stages, "Ibaraki", "Chiba");
            Link(stages, "Tochigi", "Gunma"); Link(stages, "Tochigi", "Saitama");
            Link(stages, "Gunma", "Saitama"); Link(stages, "Gunma", "Niigata"); Link(stages, "Gunma", "Nagano");
            Link(stages, "Saitama", "Chiba"); Link(stages, "Saitama", "Tokyo"); Link(stages, "Saitama", "Yamanashi"); Link(stages, "Saitama", "Nagano");
            Link(stages, "Chiba", "Tokyo"); Link(stages, "Tokyo", "Kanagawa"); Link(stages, "Tokyo", "Yamanashi");
            Link(stages, "Kanagawa", "Yamanashi"); Link(stages, "Kanagawa", "Shizuoka");
            Link(stages, "Niigata", "Nagano"); Link(stages, "Niigata", "Toyama"); Link(stages, "Toyama", "Ishikawa"); Link(stages, "Toyama", "Nagano"); Link(stages, "Toyama", "Gifu");
            Link(stages, "Ishikawa", "Fukui"); Link(stages, "Ishikawa", "Gifu"); Link(stages, "Fukui", "Gifu"); Link(stages, "Fukui", "Shiga"); Link(stages, "Fukui", "Kyoto");
            Link(stages, "Yamanashi", "Nagano"); Link(stages, "Yamanashi", "Shizuoka"); Link(stages, "Nagano", "Gifu"); Link(stages, "Nagano", "Aichi"); Link(stages, "Nagano", "Shizuoka");
            Link(stages, "Gifu", "Aichi"); Link(stages, "Gifu", "Mie"); Link(stages, "Gifu", "Shiga"); Link(stages, "Shizuoka", "Aichi"); Link(stages, "Aichi", "Mie"); Link(stages, "Mie", "Shiga"); Link(stages, "Mie", "Kyoto"); Link(stages, "Mie", "Nara"); Link(stages, "Mie", "Wakayama");
            Link(stages, "Shiga", "Kyoto"); Link(stages, "Kyoto", "Osaka"); Link(stages, "Kyoto", "Hyogo"); Link(stages, "Kyoto", "Nara");
            Link(stages, "Osaka", "Hyogo"); Link(stages, "Osaka", "Nara"); Link(stages, "Osaka", "Wakayama"); Link(stages, "Nara", "Wakayama");
            Link(stages, "Hyogo", "Tottori"); Link(stages, "Hyogo", "Okayama"); Link(stages, "Tottori", "Shimane"); Link(stages, "Tottori", "Okayama"); Link(stages, "Tottori", "Hiroshima"); Link(stages, "Shimane", "Hiroshima"); Link(stages, "Shimane", "Yamaguchi"); Link(stages, "Okayama", "Hiroshima"); Link(stages, "Hiroshima", "Yamaguchi");
            Link(stages, "Kagawa", "Tokushima"); Link(stages, "Kagawa", "Ehime"); Link(stages, "Tokushima", "Ehime"); Link(stages, "Tokushima", "Kochi"); Link(stages, "Ehime", "Kochi");
            Link(stages, "Fukuoka", "Saga"); Link(stages, "Fukuoka", "Kumamoto"); Link(stages, "Fukuoka", "Oita"); Link(stages, "Saga", "Nagasaki"); Link(stages, "Kumamoto", "Oita"); Link(stages, "Kumamoto", "Miyazaki"); Link(stages, "Kumamoto", "Kagoshima"); Link(stages, "Oita", "Miyazaki"); Link(stages, "Miyazaki", "Kagoshima");
        }

        /// <summary>
        /// Six crossings join the groups: Hokkaido–Aomori; Shikoku through Hyogo–Tokushima,
        /// Okayama–Kagawa and Hiroshima–Ehime; Kyushu through Yamaguchi–Fukuoka; and Okinawa
        /// through Kagoshima. Removing a lone crossing such as Hokkaido–Aomori leaves that side
        /// unreachable through neighbor links.
        /// </summary>
        static void AddSeaRoutes(List<JapanStageDefinition> stages)
        {
            Link(stages, "Hokkaido", "Aomori"); Link(stages, "Hyogo", "Tokushima"); Link(stages, "Okayama", "Kagawa"); Link(stages, "Hiroshima", "Ehime"); Link(stages, "Yamaguchi", "Fukuoka"); Link(stages, "Kagoshima", "Okinawa");
        }

        /// <summary>
        /// Eight IDs, cycled by stage index in AddDemoEnemies; changing their count or order
        /// changes every stage's lineup.
        /// </summary>
        static readonly string[] EnemyCharacterIDs = { "Slime_Blue", "Slime_Turquoise", "Mimic", "Terun", "GirlKnight", "DarkElf", "KumoMusume", "Mao" };

        static void AddDemoEnemies(List<JapanStageDefinition> stages)
        {
            for (int i = 0; i < stages.Count; i++)
            {
                var stage = stages[i];
                // Each stage takes three consecutive slots, starting at its index modulo 8. Gunma,
                // index 9, gets slots 1, 2, 3 (Slime_Turquoise, Mimic, Terun), so stages next to
                // each other in the list share two of their three IDs.
                for (int j = 0; j < 3; j++)
                {
                    // Rank depends only on the stage index: 0–15 are Silver, 16–34 are Gold, and
                    // 35 and above are Platinum. With the current order Mie (index 23) is Gold and
                    // Kochi (index 38) is Platinum.
                    stage.Enemies.Add(new StageEnemyDefinition
                    {
                        CharacterID = EnemyCharacterIDs[(i + j) % EnemyCharacterIDs.Length],
                        PotentialRank = i > 34 ? CharacterPotentialRank.Platinum : i > 15 ? CharacterPotentialRank.Gold : CharacterPotentialRank.Silver
                    });
                }
            }
            // Tokyo (index 12) is rebuilt after the loop, replacing its three generated Silver
            // enemies with a fixed Bronze trio. The null check matters only if the Tokyo entry is
            // removed.
            var tokyo = stages.Find(x => x.StageID == "Tokyo");
            if (tokyo != null)
            {
                tokyo.Enemies.Clear();
                tokyo.Enemies.Add(new StageEnemyDefinition { CharacterID = "Slime_Blue", PotentialRank = CharacterPotentialRank.Bronze });
                tokyo.Enemies.Add(new StageEnemyDefinition { CharacterID = "DarkElf", PotentialRank = CharacterPotentialRank.Bronze });
                tokyo.Enemies.Add(new StageEnemyDefinition { CharacterID = "Mao", PotentialRank = CharacterPotentialRank.Bronze });
            }
        }

        static void Add(List<JapanStageDefinition> stages, string id, float x, float y)
        {
            // Sets only ID and position. Link and AddDemoEnemies later add to the lists the
            // definition already holds.
            stages.Add(new JapanStageDefinition { StageID = id, MapPosition = new Vector2(x, y) });
        }

        static void Link(List<JapanStageDefinition> stages, string a, string b)
        {
            // Exact ordinal comparison, so "tokyo" would find nothing. Each call scans the list
            // twice.
            var first = stages.Find(stage => string.Equals(stage.StageID, a, StringComparison.Ordinal));
            var second = stages.Find(stage => string.Equals(stage.StageID, b, StringComparison.Ordinal));
            // A missing ID logs an error and skips the whole pair, so neither stage gets a
            // one-sided link.
            if (first == null || second == null)
            {
                Debug.LogError($"Runtime Japan map stage was not found. {a} <-> {b}");
                return;
            }
            // Adding both directions keeps the graph symmetric. A pair listed again, in either
            // order, adds nothing because AddUnique skips IDs already present.
            AddUnique(first.NeighborStageIDs, b);
            AddUnique(second.NeighborStageIDs, a);
        }

        static void AddUnique(List<string> values, string value)
        {
            // A null list is skipped without logging, so that side of the link is not recorded.
            if (values == null || values.Contains(value)) return;
            values.Add(value);
        }
    }
}
