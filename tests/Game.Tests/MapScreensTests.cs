// Route select, Japan map and encyclopedia with its faces, played through the player from the Title.
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Game.Tests.PlayerDriver;

namespace Game.Tests
{
    /// <summary>
    /// Each test starts from Home through FromHome, goes through the route select into the 日本巡礼編
    /// map, and checks buttons with CanPress and the printed screen.
    /// </summary>
    public class MapScreensTests
    {
        [Fact]
        public void RouteSelectListsTheChaptersAndOpensTheMapOfTheTappedOne()
        {
            using var player = new PlayerDriver();
            Assert.Contains("Content/Item(Clone)/Text: 日本巡礼編", player.FromHome("ステージ"));

            player.Run("tap 日本巡礼編");
            Assert.Equal("JapanMap", player.Screen);
            player.Run("tap 戻る");
            Assert.Equal("RouteSelect", player.Screen);
        }

        [Fact]
        public void MapShowsTheStageStatesAndTheSelectedStage()
        {
            using var player = new PlayerDriver();
            player.FromHome("ステージ", "日本巡礼編");
            // Stage labels carry their state: a plain name is playable, × marks a stage that
            // isn't, and ★ marks a cleared one. 北海道 carries × yet can be pressed, because it opens
            // the trial's end notice.
            Assert.True(CanPress("東京"));
            Assert.False(CanPress("× 茨城"));
            Assert.True(CanPress("× 北海道"));

            string tokyo = player.Run("tap 東京", "screen");
            Assert.Contains("Info/Title: 東京\nCanvas/JapanMap/Info/Body: 旅の始まりの大都会。\n未攻略", tokyo);
            Assert.Contains("EnemyText: 1. スライム\n2. ダークエルフ\n3. まおう", tokyo);
            Assert.Contains("BattleButton [button]", tokyo);

            string hokkaido = player.Run("tap × 北海道", "screen");
            Assert.Contains("Info/Title: 【体験版はここまで！】", hokkaido);
            // The trial's end notice shows no battle button.
            Assert.DoesNotContain("BattleButton", hokkaido);
        }

        [Fact]
        public void DifficultyButtonsSaveTheChoiceForTheNextStart()
        {
            using var player = new PlayerDriver();
            player.FromHome("ステージ", "日本巡礼編");
            // A difficulty button writes BattleDifficulty into the save at once; the restart shows
            // it kept, and 梅 then overwrites it.
            player.Run("tap 松");
            Assert.Equal(BattleDifficulty.Matsu, Save.Current.BattleDifficulty);

            player.Restart();
            Assert.Equal(BattleDifficulty.Matsu, Save.Current.BattleDifficulty);
            player.FromHome("ステージ", "日本巡礼編");
            player.Run("tap 梅");
            Assert.Equal(BattleDifficulty.Ume, Save.Current.BattleDifficulty);
        }

        [Fact]
        public void PanAndZoomAreKeptInPlayerPrefsAndTheResetButtonRestoresThem()
        {
            using var player = new PlayerDriver();
            player.FromHome("ステージ", "日本巡礼編");
            // The reset first fixes the scale at 0.38, then a drag of (100, 50) and a scroll of 2
            // change the view; leaving with 戻る and coming back shows the view restored, not reset.
            player.Run("tap 拡大率を戻す", "drag JapanMap/Map 100 50", "scroll JapanMap/Map 2", "tap 戻る", "tap 日本巡礼編");

            RectTransform content = (RectTransform)Player.Find("JapanMap/Map/Content").transform;
            Assert.Equal(new Vector2(100f, 50f), content.anchoredPosition);
            Assert.Equal(0.62f, content.localScale.x, 3);
            player.Restart();
            // The Game.JapanMap.View.Japan.* keys keep scale and position across the restart.
            Assert.Equal(0.62f, PlayerPrefs.GetFloat("Game.JapanMap.View.Japan.Scale"), 3);
            Assert.Equal(100f, PlayerPrefs.GetFloat("Game.JapanMap.View.Japan.PositionX"));

            player.FromHome("ステージ", "日本巡礼編");
            // The reset button puts the position back to zero and the scale to 0.38, and writes
            // that scale back to PlayerPrefs.
            player.Run("tap 拡大率を戻す");
            content = (RectTransform)Player.Find("JapanMap/Map/Content").transform;
            Assert.Equal(Vector2.zero, content.anchoredPosition);
            Assert.Equal(0.38f, content.localScale.x, 3);
            Assert.Equal(0.38f, PlayerPrefs.GetFloat("Game.JapanMap.View.Japan.Scale"), 3);
        }

        [Fact]
        public void QuittingOnTheMapKeepsItsViewForTheNextStart()
        {
            using var player = new PlayerDriver();
            player.FromHome("ステージ", "日本巡礼編");
            // F4 requests a quit. The view dragged just before it is there on the next start, so
            // quitting writes the view.
            player.Run("drag JapanMap/Map 100 -50", "key F4");
            Assert.True(StandInPlayer.QuitRequested);

            player.Restart();
            player.FromHome("ステージ", "日本巡礼編");
            Assert.Equal(new Vector2(100f, -50f), ((RectTransform)Player.Find("JapanMap/Map/Content").transform).anchoredPosition);
        }

        [Fact]
        public void BattleButtonOpensNoBattleWithAnEmptyFormation()
        {
            // The battle it opens with someone in the formation is BattleScreenTests' first job.
            using var player = new PlayerDriver();
            // Setting every slot of the active formation to an empty string leaves no one to send,
            // so 出撃 stays on JapanMap and reports 出撃できません.
            var slots = Save.GetActiveFormation().CharacterInstanceIDs;
            for (int i = 0; i < slots.Count; i++) slots[i] = "";
            player.FromHome("ステージ", "日本巡礼編");
            string refused = player.Run("tap 東京", "tap 出撃", "screen");
            Assert.Equal("JapanMap", player.Screen);
            Assert.Contains("Info/Title: 出撃できません", refused);
        }

        [Fact]
        public void ClearingAStageMarksItAndUnlocksItsNeighboursAndTheTrialRuleOutranksAnUnlockedOne()
        {
            using var player = new PlayerDriver();
            var tokyo = Ctx.Config.ChapterCatalog.Chapters[0].JapanStages.Find(s => s.StageID == "Tokyo");
            // Passing the catalogue's neighbour IDs with the cleared stage unlocks those stages in
            // the save.
            Save.MarkStageCleared("Tokyo", tokyo.NeighborStageIDs);
            player.FromHome("ステージ", "日本巡礼編");

            Assert.True(CanPress("★ 東京"));
            Assert.True(CanPress("埼玉"));
            Assert.True(CanPress("千葉"));
            Assert.True(CanPress("神奈川"));
            // 茨城 is not among the unlocked stages, so it keeps its × and stays unpressable.
            Assert.False(CanPress("× 茨城"));
            // A cleared stage's info ends in 攻略済み where an uncleared one shows 未攻略.
            Assert.Contains("Info/Body: 旅の始まりの大都会。\n攻略済み", player.Run("tap ★ 東京", "screen"));
            // Yamanashi is a neighbour outside the trial: unlocked, still the trial's end.
            string yamanashi = player.Run("tap 山梨", "screen");
            Assert.Contains("Info/Title: 【体験版はここまで！】", yamanashi);
            Assert.DoesNotContain("BattleButton", yamanashi);
        }

        [Fact]
        public void EncyclopediaPagesThroughTheCharactersAndBackReturns()
        {
            using var player = new PlayerDriver();
            string first = player.FromHome("図鑑");
            Assert.Contains("Page: 1 / 2", first);
            Assert.Contains("Text: 少女騎士", first);

            // 次へ on the last page stays on 2 / 2 instead of wrapping, and 前へ likewise stops at 1 /
            // 2.
            Assert.Contains("Page: 2 / 2", player.Run("tap 次へ", "screen"));
            Assert.Contains("Page: 2 / 2", player.Run("tap 次へ", "screen"));
            Assert.Contains("Page: 1 / 2", player.Run("tap 前へ", "tap 前へ", "screen"));
            player.Run("tap 戻る");
            Assert.Equal("Home", player.Screen);
        }

        [Fact]
        public void EncyclopediaRevealsUnknownDiscoveredAndAcquiredOrDefeatedCharacters()
        {
            using var player = new PlayerDriver();
            // Mimic is only discovered and Terun only defeated, while 少女騎士 is owned in the
            // starting save.
            Save.DiscoverCharacter("Mimic");
            Save.RegisterCharacterDefeated("Terun");
            player.FromHome("図鑑");

            // Seen but not owned: the face is shown dark.
            Assert.Equal(new Color(0.3f, 0.3f, 0.3f, 1f), Player.Find("ミミック").transform.Find("Icon").GetComponent<Image>().color);
            // An unknown entry shows ??? with an empty body, and a discovered one shows its name
            // only. A defeated one adds the description and drop header, and the owned one lists
            // its drop too.
            Assert.Contains("Detail/Title: ???\nCanvas/Encyclopedia/Detail/Body: \n", player.Run("tap ???", "screen"));
            Assert.Contains("Detail/Title: ミミック\nCanvas/Encyclopedia/Detail/Body: \n", player.Run("tap ミミック", "screen"));
            Assert.Contains("Detail/Title: テルン\nCanvas/Encyclopedia/Detail/Body: 晴れを願うてるてる坊主の子。\nドロップアイテム\n", player.Run("tap テルン", "screen"));
            Assert.Contains("Detail/Body: 見習いの女の子の騎士。\nドロップアイテム\n・騎士の紋章", player.Run("tap 少女騎士", "screen"));
        }
    }
}
