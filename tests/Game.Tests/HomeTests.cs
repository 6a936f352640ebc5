// Home's jobs through the player: each button and Back, the trial's online message, the tutorial guide and its zoom; the trial rule;
// the Home character's tap reaction.
using Game.App;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// Tests here drive Home with a PlayerDriver, except the last one, which checks DemoBuildRules
    /// directly.
    /// </summary>
    public class HomeTests
    {
        [Fact]
        public void EachButtonOpensItsScreenAndBackComesHomeWithTheButtonsBoundOnce()
        {
            using var game = new PlayerDriver();
            game.FromHome();

            // Uncovered Home binds again: one tap still opens one screen, and one Back comes home.
            foreach (var (button, screen) in new[] { ("ステージ", "RouteSelect"), ("キャラクター", "OwnedCharacters"), ("編成", "Formation"),
                ("アイテム", "Inventory"), ("合成", "Fusion"), ("図鑑", "Encyclopedia"), ("設定", "Settings") })
            {
                game.Run("tap " + button);
                Assert.Equal(screen, game.Screen);
                // While another screen is up, Home must not appear in the dump.
                Assert.DoesNotContain("Canvas/Home", game.Run("screen"));
                game.Run("tap 戻る");
                Assert.Equal("Home", game.Screen);
            }
        }

        [Fact]
        public void OnlineShowsTheTrialMessageAndATapClosesIt()
        {
            using var game = new PlayerDriver();

            Assert.Contains("Canvas/Home/OnlineBlockedMessage/Panel/Message: このバージョンでは行けません", game.FromHome("オンライン"));
            // The blocked message shows over Home; no screen change happens.
            Assert.Equal("Home", game.Screen);

            game.Run("tap OnlineBlockedMessage");
            Assert.DoesNotContain("このバージョンでは行けません", game.Run("screen"));
        }

        [Fact]
        public void TutorialButtonOpensTheCharacterListGuideAndItsCloseButtonClosesIt()
        {
            using var game = new PlayerDriver();
            game.FromHome();

            // The short wait lets the guide open before the dump is taken.
            game.Run("tap チュートリアル", "wait 0.1");
            string screen = game.Run("screen");
            Assert.Contains("Canvas/Home/CharacterListGuide/CharacterListGuideScroll/Viewport/Content/GuideImage [button]", screen);
            Assert.Contains("Canvas/Home/CharacterListGuide/CloseButton/Text: 閉じる", screen);
            // Opening the guide writes nothing to the log.
            Assert.Empty(game.Run("log"));

            game.Run("tap 閉じる");
            Assert.DoesNotContain("CharacterListGuide", game.Run("screen"));
            // After closing, the tutorial button is back in the dump.
            Assert.Contains("Canvas/Home/TutorialButton [button]", game.Run("screen"));
        }

        [Fact]
        public void ATapOnTheHomeCharacterPlaysATapVoiceWithTheMouthOpenAndMovesTheHand()
        {
            using var game = new PlayerDriver();
            // The startup voice (once a run) keeps taps off while it plays.
            game.FromHome();
            // The two-second wait lets the startup voice finish, so the tap is accepted.
            game.Run("wait 2", "tap HomeCharacter");

            GameObject character = Player.Find("HomeCharacter");
            Assert.True(character.GetComponent<AudioSource>().isPlaying);
            Assert.EndsWith("_mouth_open", character.GetComponent<Image>().sprite.name);
            // A tap both opens the mouth and switches the right hand to its b sprite.
            Assert.Equal("right_hand_b", Player.Find("HomeCharacter/RightHand").GetComponent<Image>().sprite.name);

            game.Run("wait 1.5");
            Assert.False(character.GetComponent<AudioSource>().isPlaying);
            // After 1.5 s more the voice has ended and the mouth has closed.
            Assert.EndsWith("_mouth_closed", character.GetComponent<Image>().sprite.name);
        }

        [Fact]
        public void LeavingHomeMidVoiceLetsTheHomeCharacterReactOnReturn()
        {
            using var player = new PlayerDriver();
            player.FromHome();
            // Home is left 0.5 s into the tap voice, while it still plays.
            player.Run("wait 2", "tap HomeCharacter", "wait 0.5", "tap 図鑑", "tap 戻る");

            GameObject character = Player.Find("HomeCharacter");
            // On return the mouth is closed again, and the next tap plays a voice.
            Assert.EndsWith("_mouth_closed", character.GetComponent<Image>().sprite.name);
            player.Run("tap HomeCharacter");
            Assert.True(character.GetComponent<AudioSource>().isPlaying);
            Assert.EndsWith("_mouth_open", character.GetComponent<Image>().sprite.name);
        }

        [Fact]
        public void LeavingTheGuidesZoomKeepsItsVerticalPosition()
        {
            using var player = new PlayerDriver();
            player.FromHome("チュートリアル");
            // The first tap on the image zooms the guide.
            player.Run("wait 0.1", "tap GuideImage");
            var content = (RectTransform)Player.Find("CharacterListGuideScroll/Viewport/Content").transform;
            // An offset is set on both axes so the exit can be seen to reset only x.
            content.anchoredPosition = new Vector2(-40f, 300f);

            player.Run("tap GuideImage");
            // Leaving the zoom puts x back to 0 and keeps y at 300.
            Assert.Equal(new Vector2(0f, 300f), content.anchoredPosition);
        }

        [Fact]
        public void TrialHasNoOnlineBattleAndPlaysTheKantoStagesOnly()
        {
            Assert.False(DemoBuildRules.CanUseOnlineBattle);
            // The seven Kanto stages are each playable, and the stage name is the failure message.
            foreach (string kanto in new[] { "Ibaraki", "Tochigi", "Gunma", "Saitama", "Chiba", "Tokyo", "Kanagawa" })
            {
                Assert.True(DemoBuildRules.CanPlayStage(kanto), kanto);
            }
            // A stage outside Kanto is refused.
            Assert.False(DemoBuildRules.CanPlayStage("Yamanashi"));
        }
    }
}
