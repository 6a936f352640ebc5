// The fusion screen: recipes, slime training, the recipe list and the long press with its faces and a release from it, played through the player from the Title.
using System.Linq;
using Game.Character;
using Xunit;
using static Game.Tests.PlayerDriver;

namespace Game.Tests
{
    /// <summary>
    /// Fusion tests start with the three starting characters and the starting items, with jelly x3,
    /// stone x2 and one dark fragment among them.
    /// </summary>
    public class FusionScreenTests
    {
        [Fact]
        public void TwoItemsFuseIntoANewCharacterAndTheRecipeIsUnlockedAndListed()
        {
            using var player = new PlayerDriver();
            player.FromHome("合成");
            // Before any fusion the recipe list shows its nothing-else-found message.
            Assert.Contains("ほかに見つけたレシピはありません。", player.Run("tap レシピ", "screen"));

            string shown = player.Run("tap 閉じる", "tap スライムゼリー x3", "tap 魔力の石 x2", "screen");
            Assert.Contains("PreviewResultName: スライム\n", shown);
            shown = player.Run("tap 合体", "screen");
            Assert.Contains("Result: スライムができた！", shown);
            // Jelly goes 3 → 1 and stone 2 → 1, so this recipe took two jelly and one stone.
            Assert.Equal(new[] { "スライムゼリー x1", "魔力の石 x1" }, Rows(shown, "Items").Take(2));
            // The new recipe is listed as entry 2, with material and result names coloured.
            Assert.Contains("2. <color=#2674D9>スライムゼリー</color> ＋ <color=#2674D9>魔力の石</color> → <color=#D43B3B>スライム</color>", player.Run("tap レシピ", "screen"));

            player.Restart();
            // The new slime is a second blue slime beside the starting one.
            Assert.Equal(2, Save.Current.OwnedCharacters.Count(c => c.CharacterID == "Slime_Blue"));
            Assert.Equal((1, 1), (Save.GetItemCount("slime_jelly"), Save.GetItemCount("magic_stone")));
            // Recipe Datas[0] is the one unlocked by this fusion.
            Assert.True(Save.IsFusionRecipeUnlocked(Data.Fusions.Datas[0].Key));
        }

        [Fact]
        public void TheTransformBaseEvolvesInPlaceAndKeepsItsFormationSeat()
        {
            using var player = new PlayerDriver();
            var elf = Owned("DarkElf");
            var mao = Data.Characters.GetRequiredData("Mao");
            // Expected stats are taken before the fusion, from the dark elf's current stats.
            var expected = CharacterStatsFactory.CreateEvolutionStats(Data.Characters.GetRequiredData("DarkElf"), mao, elf.Stats, new CharacterLevelUpSettings());
            player.FromHome("合成");

            // ItemNextButton pages the item list to reach the dark fragment.
            Assert.Contains("PreviewResultName: まおう\n", player.Run("tap ダークエルフ  Lv1", "tap ItemNextButton", "tap 闇の欠片 x1", "screen"));
            Assert.Contains("Result: まおうができた！", player.Run("tap 合体", "screen"));
            player.Restart();
            var fused = Save.FindOwned(elf.InstanceID);
            Assert.Equal(("Mao", expected.HpMax, expected.Speed), (fused.CharacterID, fused.Stats.HpMax, fused.Stats.Speed));
            // Unlike evolution, the transformed character takes Mao's initial skills in place of
            // its old ones.
            Assert.Equal(mao.InitialSkillIDs, fused.SkillIDs);
            Assert.Equal(3, Save.Current.OwnedCharacters.Count);
            Assert.Contains(elf.InstanceID, Save.GetActiveFormation().CharacterInstanceIDs);
            // The character count stays 3 and the same instance keeps its seat; only the fragment
            // is used up.
            Assert.Equal(0, Save.GetItemCount("dark_fragment"));
        }

        [Fact]
        public void SlimeTrainingLevelsTheOtherCharacterAndTheSlimeLeavesItsSeat()
        {
            using var player = new PlayerDriver();
            var knight = Owned("GirlKnight");
            string[] skills = knight.SkillIDs.ToArray();
            player.FromHome("合成");

            // Slime plus another character previews a one-level rise for that other character.
            Assert.Contains("PreviewResultName: 少女騎士 Lv1 → Lv2", player.Run("tap スライム  Lv1", "tap 少女騎士  Lv1", "screen"));
            Assert.Contains("Result: レベルが1上がった！", player.Run("tap 合体", "screen"));
            player.Restart();
            Assert.Equal(2, Owned("GirlKnight").Stats.Level);
            Assert.Equal(skills, Owned("GirlKnight").SkillIDs);
            Assert.DoesNotContain(Save.Current.OwnedCharacters, c => c.CharacterID == "Slime_Blue");
            // The slime's seat becomes "" while the other two seats keep their instances.
            Assert.Equal(new[] { knight.InstanceID, Owned("DarkElf").InstanceID, "" }, Save.GetActiveFormation().CharacterInstanceIDs);
        }

        [Fact]
        public void AnUnknownPairAndFavouritesAreRefusedAndNothingIsUsed()
        {
            using var player = new PlayerDriver();
            player.FromHome("合成");

            Assert.Contains("Result: この組み合わせは合体できません", player.Run("tap 少女騎士  Lv1", "tap ダークエルフ  Lv1", "screen"));
            // The refusal repeats on the fuse tap, and nothing is consumed.
            Assert.Contains("Result: この組み合わせは合体できません", player.Run("tap 合体", "screen"));

            Owned("DarkElf").SetLocked(true);
            Owned("Slime_Blue").SetLocked(true);
            // Both favourites are picked for the dark fragment transform, and the fuse is refused.
            string shown = player.Run("tap SlotB", "tap SlotA", "tap ダークエルフ  Lv1", "tap ItemNextButton", "tap 闇の欠片 x1", "tap 合体", "screen");
            Assert.Contains("Result: お気に入り登録中のキャラクターは通常合体できません。", shown);
            // The favourite's face is framed in its slot and in the preview.
            Assert.NotNull(Player.Find("SlotA/Icon/FavoriteBorder"));
            Assert.NotNull(Player.Find("PreviewMaterialAIcon/FavoriteBorder"));
            shown = player.Run("tap SlotB", "tap SlotA", "tap スライム  Lv1", "tap 少女騎士  Lv1", "tap 合体", "screen");
            // A favourite slime is refused as training material with its own message.
            Assert.Contains("Result: お気に入りのスライムは素材にできません。", shown);
            Assert.Equal(new[] { "GirlKnight", "DarkElf", "Slime_Blue" }, Save.Current.OwnedCharacters.Select(c => c.CharacterID));
            // Neither attempt used a character or the fragment.
            Assert.Equal(1, Save.GetItemCount("dark_fragment"));
        }

        [Fact]
        public void AnEquippedItemIsNotAMaterial()
        {
            using var player = new PlayerDriver();
            // The charm is equipped, so its count stays 1 but none is free to use.
            Save.EquipItem(Owned("GirlKnight").InstanceID, "dogonjo_omamori");
            player.FromHome("合成");

            string shown = player.Run("tap ど根性お守り x1", "tap 魔力の石 x2", "tap 合体", "screen");
            Assert.Contains("Result: 素材が足りません。（ど根性お守り 必要数: 1）", shown);
            // Nothing changed: charm 1, stone 2, and no substitute_doll was made.
            Assert.Equal((1, 2, 0), (Save.GetItemCount("dogonjo_omamori"), Save.GetItemCount("magic_stone"), Save.GetItemCount("substitute_doll")));
        }

        [Fact]
        public void ALongPressOpensTheCharacterDetailAndBackReturnsToTheSameFusion()
        {
            using var player = new PlayerDriver();
            player.FromHome("合成");
            // "press" is the long press, on the first row of the character list.
            player.Run("tap スライムゼリー x3", "tap 魔力の石 x2", "press Characters/Content/Item(Clone)", "wait 1");
            Assert.Equal("OwnedCharacters", player.Screen);
            Assert.Contains("Detail/Info/Name: 少女騎士", player.Run("screen"));

            string shown = player.Run("tap 戻る", "screen");
            Assert.Equal("Fusion", player.Screen);
            Assert.Contains("SlotA/Name: スライムゼリー\n", shown);
            // Back restores both picked materials in their slots.
            Assert.Contains("SlotB/Name: 魔力の石\n", shown);
            Assert.Contains("Result: スライムができた！", player.Run("tap 合体", "screen"));
            // The fusion still works after the round trip: jelly 1, stone 1, and a fourth
            // character.
            Assert.Equal((1, 1, 4), (Save.GetItemCount("slime_jelly"), Save.GetItemCount("magic_stone"), Save.Current.OwnedCharacters.Count));
            player.Run("tap 戻る");
            // The detail is gone from the back stack, so one Back reaches Home.
            Assert.Equal("Home", player.Screen);
        }

        [Fact]
        public void ACharacterReleasedFromItsDetailLeavesItsSlotAndIsNoMaterial()
        {
            using var player = new PlayerDriver();
            player.FromHome("設定");
            player.Run("type AikotobaInput NAKAMA", "tap 受け取る", "tap 戻る", "tap 合成");
            // The spider girl goes into SlotA and the slime into SlotB. A long press on SlotA
            // opens her detail, where she is released.
            player.Run("tap クモ娘  Lv1", "tap スライム  Lv1", "press Canvas/Fusion/SlotA", "wait 1", "tap 逃がす", "tap ReleaseYes");

            string shown = player.Run("tap 戻る", "screen");
            Assert.Contains("SlotA/Name: スライム  Lv1\n", shown);
            // The remaining slime now shows in SlotA and SlotB is empty.
            Assert.Contains("SlotB/Name: 未選択\n", shown);
            Assert.Contains("Result: 素材を2つ選択してください。", player.Run("tap 合体", "screen"));
            // Only the released spider girl left the roster.
            Assert.Equal(new[] { "GirlKnight", "DarkElf", "Slime_Blue" }, Save.Current.OwnedCharacters.Select(c => c.CharacterID));
        }
    }
}
