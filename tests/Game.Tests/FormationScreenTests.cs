// Team setup and formation select, played through the player from the Title.
using System.Linq;
using Game.App.Navigation;
using Game.App.Screens;
using Xunit;
using static Game.Tests.PlayerDriver;

namespace Game.Tests
{
    /// <summary>
    /// Formation tests start from the three starting characters, with seat 1 knight, seat 2 dark
    /// elf and seat 3 slime.
    /// </summary>
    public class FormationScreenTests
    {
        [Fact]
        public void TeamSetupEditsAndAddsFormationsAndSavesThem()
        {
            using var player = new PlayerDriver();
            string shown = player.FromHome("編成");
            Assert.Contains("Text: ▶ 編成 1", shown);
            // ▶ marks the selected formation and the selected seat.
            Assert.Contains("Text: ▶ 1. 少女騎士", shown);

            // This adds formation 2, puts the dark elf in seat 1 and the slime in seat 3, and
            // leaves seat 3 selected for the removal below.
            shown = player.Run("tap 編成を追加", "tap ▶ 1. (空き)", "tap ダークエルフ  Lv1", "tap 3. (空き)", "tap スライム  Lv1", "screen");
            Assert.Contains("Text: ▶ 編成 2", shown);
            Assert.Contains("Text: 1. ダークエルフ\n", shown);
            Assert.Contains("Text: ▶ 3. スライム\n", shown);
            shown = player.Run("tap 外す", "screen");
            Assert.Contains("Text: ▶ 3. (空き)", shown);

            player.Restart();
            var active = Save.GetActiveFormation();
            Assert.Equal("編成 2", active.Name);
            // Instance IDs become character IDs; an empty seat finds no owned character and maps
            // to "".
            Assert.Equal(new[] { "DarkElf", "", "" }, active.CharacterInstanceIDs.ConvertAll(id => Save.FindOwned(id)?.CharacterID ?? ""));
        }

        [Fact]
        public void ACharacterStandsOnceInAFormationAndPickingAFormationMakesItActive()
        {
            using var player = new PlayerDriver();
            player.FromHome("編成");
            // Putting the knight into seat 2 empties her old seat 1, and the dark elf she replaces
            // leaves the formation.
            string shown = player.Run("tap 2. ダークエルフ", "tap 少女騎士  Lv1", "screen");
            Assert.Contains("Text: 1. (空き)\n", shown);
            Assert.Contains("Text: ▶ 2. 少女騎士\n", shown);
            Assert.Contains("Text: 3. スライム\n", shown);

            player.Run("tap 編成を追加", "tap 編成 1");
            Assert.Equal("編成 1", Save.GetActiveFormation().Name);
            // Adding makes two formations, and tapping 編成 1 makes it the active one again.
            Assert.Equal(2, Save.Current.Formations.Count);
        }

        [Fact]
        public void OnlineModeStaysBehindTheTrialRule()
        {
            using var player = new PlayerDriver();
            player.FromHome();
            // Even when pushed with true in the payload, the screen edits ordinary formations.
            Ctx.Flow.Push(GameScreenType.Formation, new FormationScreenPayload(true));
            string shown = player.Run("tap 編成を追加", "screen");

            Assert.Contains("Text: ▶ 編成 2", shown);
            Assert.DoesNotContain("オンライン編成", shown);
            // OnlineFormations keeps its single entry while the new formation lands in the
            // ordinary list.
            Assert.Single(Save.Current.OnlineFormations);
        }

        [Fact]
        public void FormationSelectPicksAFormationSavesItAndReplacesItselfWithTheBattle()
        {
            using var player = new PlayerDriver();
            player.FromHome();
            var second = Save.AddFormation();
            // Owned index 2 is the blue slime, the only unit checked in the battle below.
            second.CharacterInstanceIDs[0] = Save.Current.OwnedCharacters[2].InstanceID;
            var chapter = Ctx.Config.ChapterCatalog.Chapters[0];
            var stage = chapter.JapanStages.Find(s => s.StageID == "Tokyo");
            Ctx.Flow.Push(GameScreenType.FormationSelect, new FormationSelectPayload(chapter, stage));

            string shown = player.Run("screen");
            // The select screen opens on the active formation, 編成 1.
            Assert.Contains("Selected: 編成 1", shown);
            Assert.Contains("Text: 編成 2", shown);
            Assert.Contains("Selected: 編成 2", player.Run("tap 編成 2", "screen"));
            // The wait lets the battle screen finish loading after the skip.
            player.Run("tap 出撃", "tap スキップ", "wait 1");

            Assert.Equal("Battle", player.Screen);
            Assert.Equal(new[] { "Slime_Blue" }, BattleScene.Session.PlayerUnits.Select(u => u.Character.CharacterID));
            // Tokyo's enemy line-up comes from the stage data, not from the chosen formation.
            Assert.Equal(new[] { "Slime_Blue", "DarkElf", "Mao" }, BattleScene.Session.EnemyUnits.Select(u => u.Character.CharacterID));
            Assert.Contains("[BattleDifficulty] 竹", player.Run("log"));
            Assert.Equal(second.ID, Save.Current.ActiveFormationID);
            player.Restart();
            // Choosing the formation made it active and saved it, so it survives the restart.
            Assert.Equal(second.ID, Save.Current.ActiveFormationID);
        }
    }
}
