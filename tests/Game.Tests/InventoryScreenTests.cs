// The inventory: item list, kiwami elixir, reel shuffle and equipment, played through the player from the Title.
using System.Linq;
using Game.Character;
using Xunit;
using static Game.Tests.PlayerDriver;

namespace Game.Tests
{
    public class InventoryScreenTests
    {
        /// <summary>
        /// The first six skill IDs of an owned character, read here as its first reel; the shuffle
        /// tests compare this before and after each step.
        /// </summary>
        private static string[] Reel1(OwnedCharacterSaveData owned) => owned.SkillIDs.Take(6).ToArray();

        [Fact]
        public void TheItemsPageWithCountsAndAnItemEquipsAndUnequipsACharacter()
        {
            using var player = new PlayerDriver();
            // The two extra items push the list onto a second page: page 1 shows three rows, and
            // the fourth item, 逆さ時計, lands alone on page 2.
            Save.AddItem("miss_kakushi", 1);
            Save.AddItem("reverse_clock", 1);

            string shown = player.FromHome("アイテム");
            Assert.Contains("Page: 1 / 2", shown);
            Assert.Equal(new[] { "スライムゼリー  x3", "魔力の石  x2", "ど根性お守り  x1" }, Rows(shown).Take(3));
            Assert.Equal(new[] { "逆さ時計  x1" }, Rows(player.Run("tap 次へ", "screen")));

            shown = player.Run("tap 次へ", "tap ど根性お守り  x1", "tap 装備する", "screen");
            // The counts line reads owned 1, equipped 0 and equippable 1 before any character
            // wears the item.
            Assert.Contains("所持：1　装備中：0　装備可能：1", shown);
            // Tapping a character row equips the selected item. With only one owned, the other
            // character's row then reads （残りなし）.
            shown = player.Run("tap ダークエルフ  [装備:なし]", "screen");
            Assert.Contains("Text: 【装備中】ダークエルフ  （押すと外す）", shown);
            Assert.Contains("Text: 少女騎士  [装備:なし]  （残りなし）", shown);
            // The save stores the item's ID on the character, not its display name.
            Assert.Equal("dogonjo_omamori", Owned("DarkElf").EquippedItemID);
            // Back on the list, the row label gains the equipped count, so later taps must use
            // that new label.
            Assert.Contains("Text: ど根性お守り  x1  装備中:1", player.Run("tap 戻る", "screen"));

            // Tapping the 【装備中】 row on the equip screen takes the item off again, which
            // HasEquipment confirms.
            player.Run("tap ど根性お守り  x1  装備中:1", "tap 装備する", "tap 【装備中】ダークエルフ  （押すと外す）");
            Assert.False(Owned("DarkElf").HasEquipment);
        }

        [Fact]
        public void TheKiwamiElixirRaisesTheChosenStatToItsMaximumAndIsUsedUp()
        {
            using var player = new PlayerDriver();
            var knight = Owned("GirlKnight");
            // The level-1 HP maximum comes from the data's base HP and the default growth
            // settings, so the test follows whatever range the data gives rather than a fixed
            // number.
            int hpMax = CharacterLevelUpCalculator.GetStatusRangeAtLevel(Data.Characters.GetRequiredData("GirlKnight").Hp, new CharacterLevelUpSettings().HpGrowth, 1).Max;
            // HP is set one below its maximum, and the three values after Reel1SlotCapacity are
            // set to 0; the screen then shows 2リール容量 as 0, at its maximum and unpressable.
            knight.Stats.SetStats(hpMax - 1, knight.Stats.PhysicalAttack, knight.Stats.MagicAttack, knight.Stats.Speed, knight.Stats.Reel1SlotCapacity, 0, 0, 0);
            player.FromHome("設定");
            // The elixir comes from the OTAKARA code in Settings, then the route goes back to Home
            // and into アイテム.
            player.Run("type AikotobaInput OTAKARA", "tap AikotobaReceiveButton", "tap 戻る", "tap アイテム");

            string shown = player.Run("tap 極みのエリクサー  x1", "tap 使う", "tap 少女騎士  [強化可能]", "screen");
            // With an hpMax of 100, for example, the row reads "HP  99 → 100".
            Assert.Contains($"Text: HP  {hpMax - 1} → {hpMax}", shown);
            Assert.Contains("[button: can't press]\nCanvas/Inventory/List/Content/Item(Clone)/Text: 2リール容量  0（最大）", shown);

            // Pressing the HP row uses the elixir up: the message gives the new HP and 0 left, and
            // the character row can no longer be pressed.
            shown = player.Run($"tap HP  {hpMax - 1} → {hpMax}", "screen");
            Assert.Contains($"Body: 少女騎士のHPを{hpMax}まで上げました。\n残り：0", shown);
            Assert.Contains("[button: can't press]\nCanvas/Inventory/List/Content/Item(Clone)/Text: 少女騎士  [強化可能]", shown);
            // Restart reloads from the same data folder, so these checks read what was written.
            player.Restart();
            Assert.Equal(hpMax, Owned("GirlKnight").Stats.HpMax);
            Assert.Equal(0, Save.GetItemCount("kiwami_elixir"));
        }

        [Fact]
        public void AReelShuffleUsesNothingUntilConfirmedThenAcceptAppliesThePlanAndRejectKeepsTheSkills()
        {
            using var player = new PlayerDriver();
            var knight = Owned("GirlKnight");
            string[] before = Reel1(knight);
            player.FromHome("アイテム", "リールシャッフル1  x10", "使う");

            // The row label carries the sum of the first reel's skill costs over its capacity,
            // built from the same data so the tap matches the shown text.
            string shown = player.Run($"tap 少女騎士  [1R {before.Sum(id => Data.Skills.GetRequiredData(id).Cost)}/{knight.Stats.Reel1SlotCapacity}]", "screen");
            Assert.Contains("Window/Title: 少女騎士 のリール", shown);
            // Closing the reel view with やめる spends nothing and leaves the reel as it was.
            player.Run("tap やめる");
            Assert.Equal(10, Save.GetItemCount("reel_shuffle_1"));
            Assert.Equal(before, Reel1(knight));

            shown = player.Run("tap Content/Item(Clone)", "tap 1リールの1ワザを変更する", "screen");
            Assert.Contains("Window/Title: 少女騎士：変更候補", shown);
            Assert.Contains("Window/Message: 変更するワザ：", shown);
            // The shuffle is spent as soon as a change is requested, before accept or reject,
            // while the reel is still unchanged.
            Assert.Equal(9, Save.GetItemCount("reel_shuffle_1"));
            Assert.Equal(before, Reel1(knight));
            player.Run("tap このワザに変更する");
            string[] accepted = Reel1(knight);
            // Accepting changes exactly one of the six slots, and the new cost sum stays within
            // the reel's capacity.
            Assert.Single(Enumerable.Range(0, 6), i => accepted[i] != before[i]);
            Assert.True(accepted.Sum(id => Data.Skills.GetRequiredData(id).Cost) <= knight.Stats.Reel1SlotCapacity);

            // A second use ends in 拒否する: it still spends a shuffle (8 left after restart) but
            // keeps the reel accepted before.
            shown = player.Run("tap 閉じる", "tap Content/Item(Clone)", "tap 1リールの1ワザを変更する", "tap 拒否する", "screen");
            Assert.Contains("Window/Title: 少女騎士：変更を拒否しました", shown);
            player.Restart();
            Assert.Equal(accepted, Reel1(Owned("GirlKnight")));
            Assert.Equal(8, Save.GetItemCount("reel_shuffle_1"));
        }

        [Fact]
        public void AReelShuffleIsRefusedForAReelTheCharacterDoesNotHave()
        {
            using var player = new PlayerDriver();

            string shown = player.FromHome("アイテム", "リールシャッフル2  x10", "使う");
            // With no second reel, the character's row for リールシャッフル2 is disabled and gives the
            // reason in its label.
            Assert.Contains("[button: can't press]\nCanvas/Inventory/List/Content/Item(Clone)/Text: 少女騎士  （2リールを所持していません。）", shown);
        }
    }
}
