// Owned characters and the character detail with the list faces, played through the player from the Title.
using System.Linq;
using Game.App.Content;
using Game.Character;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Game.Tests.PlayerDriver;

namespace Game.Tests
{
    /// <summary>
    /// Every test builds its own PlayerDriver in a using declaration, so the driver is disposed
    /// when the test ends. Save, Data, Owned, Rows and Player come from the static import of
    /// PlayerDriver. The checks compare against the text that "screen" returns.
    /// </summary>
    public class CharacterScreensTests
    {
        [Fact]
        public void TheListPagesTheSortCyclesAndATapShowsTheDetailWithTheMenuVoice()
        {
            using var player = new PlayerDriver();
            // Six Mimics join the three starting characters, which makes nine. The list shows
            // eight rows per page, so page 2 holds exactly one (9 − 8 = 1).
            for (int i = 0; i < 6; i++) Save.Current.OwnedCharacters.Add(CharacterStatsFactory.CreateOwnedCharacter(Data.Characters.GetRequiredData("Mimic"), CharacterPotentialRank.Silver));
            // Level 5 is what lets the level sort put the dark elf first.
            Owned("DarkElf").Stats.SetLevel(5);
            var formation = Save.GetActiveFormation().CharacterInstanceIDs;
            (formation[0], formation[2]) = (formation[2], formation[0]);

            string shown = player.FromHome("キャラクター");
            Assert.Contains("Page: 1 / 2", shown);
            // The first three rows match the swapped seats: slime, dark elf, then knight.
            Assert.Equal(new[] { "スライム  Lv1", "ダークエルフ  Lv5", "少女騎士  Lv1" }, Rows(shown).Take(3));
            // With nine characters, page 1 is full at eight rows.
            Assert.Equal(8, Rows(shown).Length);
            Assert.Single(Rows(player.Run("tap 次へ", "screen")));

            // Each tap names the sort button by the label the previous tap left on it. If any of
            // these lines is moved or removed, the next tap finds no button.
            Assert.Equal(new[] { "ダークエルフ  Lv5", "少女騎士  Lv1", "スライム  Lv1" }, Rows(player.Run("tap 並び替え：編成順", "screen")).Take(3));
            Assert.Equal(new[] { "ダークエルフ  Lv5", "少女騎士  Lv1", "ミミック  Lv1" }, Rows(player.Run("tap 並び替え：レベル順", "screen")).Take(3));
            Assert.Equal(new[] { "少女騎士  Lv1", "ダークエルフ  Lv5", "スライム  Lv1" }, Rows(player.Run("tap 並び替え：種類順", "screen")).Take(3));
            // Only the first row is checked for this order, because the Mimics added above follow
            // the starting three.
            Assert.Equal("スライム  Lv1", Rows(player.Run("tap 並び替え：入手順", "screen"))[0]);

            shown = player.Run("tap 少女騎士  Lv1", "screen");
            Assert.Contains("Detail/Info/Name: 少女騎士", shown);
            // The voice check reads the static CharacterVoicePlayer right after the tap, before
            // any wait.
            Assert.True(CharacterVoicePlayer.IsPlaying);
        }

        [Fact]
        public void TheDetailShowsStatsReelsEquipmentTraitsAndSkillsAndItsPopups()
        {
            using var player = new PlayerDriver();
            var slime = Owned("Slime_Blue");
            var data = Data.Characters.GetRequiredData("Slime_Blue");
            // The Reel1 readout is used/capacity, and "used" is the summed cost of the first six
            // skills.
            int reel1Cost = slime.SkillIDs.Take(6).Sum(id => Data.Skills.GetRequiredData(id).Cost);
            // Trait names are kept in the data's order, because the trait button shows the current
            // one as "name (index/count)".
            string[] traits = data.Traits.Select(t => Data.Traits.GetData(t).Name).ToArray();
            player.FromHome("キャラクター");

            string shown = player.Run("tap スライム  Lv1", "screen");
            Assert.Contains("Info/Level: 1\n", shown);
            Assert.Contains($"Info/Hp [button]: {slime.Stats.HpMax}\n", shown);
            Assert.Contains($"Info/Speed [button]: {slime.Stats.Speed}\n", shown);
            Assert.Contains($"Info/Reel1 [button]: {reel1Cost}/{slime.Stats.Reel1SlotCapacity}\n", shown);
            // At level 1 the second reel has neither cost nor capacity, so it reads 0/0.
            Assert.Contains("Info/Reel2 [button]: 0/0\n", shown);
            Assert.Contains("Info/EquipmentHeading: 装備\n", shown);
            Assert.Contains("Info/Equipment [button]: なし\n", shown);
            Assert.Contains($"TraitNameText [button]: {traits[0]} (1/{traits.Length})", shown);
            // The Skills list rows are the skills' slot names, in the order of the character's
            // SkillIDs.
            Assert.Equal(slime.SkillIDs.Select(id => Data.Skills.GetRequiredData(id).SlotName), Rows(shown, "Skills"));

            shown = player.Run("tap Detail/Info/Hp", "screen");
            Assert.Contains("TraitPopupNameTMP: HP の個体値", shown);
            // The pattern leaves the rank and the percentage open. It pins only the Lv1 value to
            // the character's HpMax, followed by the 60～90 range.
            Assert.Matches($"TraitPopupDescriptionTMP: (BRONZE|SILVER|GOLD|PLATINUM)  \\d+%\nLv1時 ：{slime.Stats.HpMax}（60～90）\nLv30時：", shown);

            // The first tap opens the trait the row names; the next moves on.
            shown = player.Run("tap 閉じる", "tap TraitNameText", "screen");
            Assert.Contains($"TraitNameText [button]: {traits[0]} (1/{traits.Length})", shown);
            Assert.Contains("TraitPopupNameTMP: " + traits[0], shown);
            shown = player.Run("tap 閉じる", "tap TraitNameText", "screen");
            // The second tap advances the label to index 2 and the popup to the second trait,
            // description included.
            Assert.Contains($"TraitNameText [button]: {traits[1]} (2/{traits.Length})", shown);
            Assert.Contains("TraitPopupNameTMP: " + traits[1], shown);
            Assert.Contains("TraitPopupDescriptionTMP: " + Data.Traits.GetData(data.Traits[1]).Description, shown);

            // The tap resolves to the first row of the skill list, which is why the popup is
            // checked against SkillIDs[0].
            shown = player.Run("tap 閉じる", "tap Skills/Content/Item(Clone)", "screen");
            var skill = Data.Skills.GetRequiredData(slime.SkillIDs[0]);
            // Name and description must be adjacent lines under SkillPopup, so this also checks
            // that they belong to the same popup.
            Assert.Contains($"TraitPopupNameTMP: {skill.SlotName}\nCanvas/OwnedCharacters/Detail/SkillPopup/TraitPopupDescriptionTMP: {skill.Description}", shown);

            shown = player.Run("tap 閉じる", "tap SpecialSkillDetailButton", "screen");
            Assert.Contains("TraitPopupNameTMP: 必殺技：スライムプレス", shown);
            // Only the first line of the special skill's description is pinned, and it ends at the
            // newline.
            Assert.Contains("TraitPopupDescriptionTMP: 必要な累計ダイス：3\n", shown);
        }

        [Fact]
        public void ACharacterAtItsEvolutionLevelEvolvesAfterYesAndNoChangesNothing()
        {
            using var player = new PlayerDriver();
            var slime = Owned("Slime_Blue");
            // Level 3 is where this test expects the blue slime's evolve button to appear.
            slime.Stats.SetLevel(3);
            // The skills are copied before evolving, because the evolved character keeps them and
            // appends more.
            string[] oldSkills = slime.SkillIDs.ToArray();
            var before = Data.Characters.GetRequiredData("Slime_Blue");
            var after = Data.Characters.GetRequiredData("Slime_Turquoise");
            // Expected stats come from the same factory with default level-up settings. They are
            // built from the pre-evolution stats, before any tap changes them.
            var expected = CharacterStatsFactory.CreateEvolutionStats(before, after, slime.Stats, new CharacterLevelUpSettings());
            player.FromHome("キャラクター");
            // The knight at level 1 gets no evolve button.
            Assert.DoesNotContain("進化する", player.Run("tap 少女騎士  Lv1", "screen"));

            Assert.Contains("EvolutionConfirmationText: ターコイズスライムに進化しますか？", player.Run("tap スライム  Lv3", "tap 進化する", "screen"));
            player.Run("tap いいえ");
            // Answering no leaves the same instance with its old character ID.
            Assert.Equal("Slime_Blue", slime.CharacterID);

            string shown = player.Run("tap 進化する", "tap はい", "screen");
            Assert.Contains("Detail/Info/Name: ターコイズスライム", shown);
            Assert.Contains("Text: ターコイズスライム  Lv3", shown);
            // After Restart the checks read the character back through Save, so they cover what
            // was persisted.
            player.Restart();
            var evolved = Save.FindOwned(slime.InstanceID);
            Assert.Equal("Slime_Turquoise", evolved.CharacterID);
            Assert.Equal((expected.HpMax, expected.Speed, expected.Reel2SlotCapacity, 3), (evolved.Stats.HpMax, evolved.Stats.Speed, evolved.Stats.Reel2SlotCapacity, evolved.Stats.Level));
            // The evolved skills are the old six followed by the new form's initial skills past
            // the sixth.
            Assert.Equal(oldSkills.Concat(after.InitialSkillIDs.Skip(6)), evolved.SkillIDs);
            Assert.True(Save.IsCharacterAcquired("Slime_Turquoise"));
        }

        [Fact]
        public void TheStarTogglesTheFavouriteAndSavesIt()
        {
            using var player = new PlayerDriver();
            player.FromHome("キャラクター");

            // Tapping the empty star turns it filled on the detail.
            Assert.Contains("FavoriteCharacterButton/Text: ★", player.Run("tap ダークエルフ  Lv1", "tap ☆", "screen"));
            player.Restart();
            // The favourite is stored as IsLocked and survives a restart.
            Assert.True(Owned("DarkElf").IsLocked);
            player.FromHome("キャラクター");
            // In the list the favourite shows its face, framed.
            Transform icon = Player.Find("ダークエルフ  Lv1").transform.Find("Icon");
            Assert.Equal("Face", icon.GetComponent<Image>().sprite.name);
            Assert.True(icon.Find("FavoriteBorder").gameObject.activeSelf);
            player.Run("tap ダークエルフ  Lv1", "tap ★");
            // Tapping the filled star clears the lock again.
            Assert.False(Owned("DarkElf").IsLocked);
        }

        [Fact]
        public void TheDetailPicksEquipmentFromTheInventoryAndTakesItOff()
        {
            using var player = new PlayerDriver();
            // Together with the one ど根性お守り the save already holds, these make five equipment
            // options.
            foreach (string item in new[] { "miss_kakushi", "reverse_clock", "echo_bell", "last_trump" }) Save.AddItem(item, 1);
            player.FromHome("キャラクター");

            string shown = player.Run("tap 少女騎士  Lv1", "tap Detail/Info/Equipment", "tap 装備変更", "screen");
            Assert.Contains("EquipmentOptionButton1/Text: ど根性お守り（残り1）", shown);
            // Five options span two pages, and page 2 below shows only a first button. So four fit
            // on a page (5 = 4 + 1).
            Assert.Contains("EquipmentSelectionPageText: 1 / 2", shown);
            shown = player.Run("tap ▶", "screen");
            Assert.Contains("EquipmentOptionButton1/Text: 最後の切り札（残り1）", shown);
            Assert.DoesNotContain("EquipmentOptionButton2", shown);
            // The tap goes back to page 1 first, because the charm's button is only on that page.
            shown = player.Run("tap ◀", "tap ど根性お守り（残り1）", "screen");
            Assert.Contains("Info/Equipment [button]: ど根性お守り", shown);
            player.Restart();
            // The equipped item's ID is saved on the knight and read back after the restart.
            Assert.Equal("dogonjo_omamori", Owned("GirlKnight").EquippedItemID);

            player.FromHome("キャラクター");
            player.Run("tap 少女騎士  Lv1", "tap Detail/Info/Equipment", "tap 外す");
            Assert.False(Owned("GirlKnight").HasEquipment);
            // Taking the charm off makes it available again: count 1.
            Assert.Equal(1, Save.GetAvailableItemCount("dogonjo_omamori"));
        }

        [Fact]
        public void ReleaseRefusesAFavouriteAFormationMemberAndTheLastOneAndOtherwiseRemovesTheCharacter()
        {
            using var player = new PlayerDriver();
            player.FromHome("設定");
            // Receiving NAKAMA through AikotobaInput adds the spider girl used below, making four
            // characters.
            player.Run("type AikotobaInput NAKAMA", "tap AikotobaReceiveButton", "tap 戻る", "tap キャラクター");

            // The knight sits in the active formation, so release is refused.
            Assert.Contains("Message: 編成中のキャラクターは逃がせません。", player.Run("tap 少女騎士  Lv1", "tap 逃がす", "screen"));
            string shown = player.Run("tap 閉じる", "tap クモ娘  Lv1", "tap ☆", "tap 逃がす", "screen");
            Assert.Contains("Message: お気に入り登録中のキャラクターは逃がせません。", shown);
            // For the favourite no confirm button is offered at all.
            Assert.DoesNotContain("ReleaseYes [button]", shown);
            shown = player.Run("tap 閉じる", "tap ★", "tap 逃がす", "screen");
            Assert.Contains("Message: 「クモ娘」を逃がしますか？", shown);
            player.Run("tap ReleaseYes");
            Assert.DoesNotContain(Save.Current.OwnedCharacters, c => c.CharacterID == "KumoMusume");
            player.Restart();
            // Four minus the released spider girl leaves three after the restart.
            Assert.Equal(3, Save.Current.OwnedCharacters.Count);

            // Removing indexes 1 and 2 leaves only the knight, who is still in the formation.
            Save.Current.OwnedCharacters.RemoveRange(1, 2);
            player.FromHome("キャラクター");
            // The last-one message shows even though the knight is also seated, so that check
            // comes before the formation check.
            Assert.Contains("Message: 最後の1体は逃がせません。", player.Run("tap 少女騎士  Lv1", "tap 逃がす", "screen"));
        }
    }
}
