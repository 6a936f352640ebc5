// Settings' jobs through the player: the volume sliders kept for the next start and reaching the mixer,
// the あいことば panel; code normalising.
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Game.App.Content;
using SimpleGameFramework;
using UnityEngine;
using UnityEngine.Audio;
using Xunit;
using static Game.Tests.PlayerDriver;

namespace Game.Tests
{
    /// <summary>
    /// Tests drive Settings through PlayerDriver and restart on the same data folder to show what
    /// was kept; the last test calls the reward database directly.
    /// </summary>
    public class SettingsTests
    {
        /// <summary>
        /// Prefix of the あいことば message line in the screen dump.
        /// </summary>
        private const string Message = "Canvas/Settings/AikotobaPanel/AikotobaMessage: ";

        [Fact]
        public void SlidersSetTheVolumesAndTheNextStartReadsThemBack()
        {
            using var game = new PlayerDriver();
            game.FromHome("設定");

            game.Run("slide BgmSlider 0.3", "slide SeSlider 0.4", "slide VoiceSlider 0.5");
            var sound = GameSystem.Instance.Sound;
            Assert.Equal((0.3f, 0.4f, 0.5f), (sound.GetVolume(SoundType.Bgm), sound.GetVolume(SoundType.Se), sound.GetVolume(SoundType.Voice)));
            // The stand-in's mixer keeps the value each SetFloat gives (the game reads none back).
            var mixer = (Dictionary<string, float>)typeof(AudioMixer).GetField("_floats", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Resources.Load<AudioMixer>("GameApp/Audio/GameMixer"));
            // The mixer is given decibels: 0.3 becomes 20 × log10(0.3), about -10.46.
            Assert.Equal(Mathf.Log10(0.3f) * 20f, mixer["BGMVolume"]);
            // Sound.dat is written under Save/Config as soon as the sliders move, while
            // playerprefs.json holds the voice value after 戻る.
            Assert.True(File.Exists(Path.Combine(game.DataPath, "Save", "Config", "Sound.dat")));
            game.Run("tap 戻る");
            Assert.Contains("\"DiceLegion.DirectVoiceVolume\":0.5", File.ReadAllText(Path.Combine(game.DataPath, "playerprefs.json")));

            game.Restart();
            game.FromHome("設定");

            string screen = game.Run("screen");
            Assert.Contains("BgmSlider [Slider] = 0.3", screen);
            Assert.Contains("SeSlider [Slider] = 0.4", screen);
            Assert.Contains("VoiceSlider [Slider] = 0.5", screen);
            Assert.Equal(0.5f, GameSystem.Instance.Sound.GetVolume(SoundType.Voice));
        }

        [Fact]
        public void AikotobaGivesItsRewardsOnceAndAnswersEmptyAndWrongCodes()
        {
            using var game = new PlayerDriver();
            game.FromHome("設定");
            // The starting save may already hold some of this item, so counts are compared against
            // this value.
            int omamori = Save.GetItemCount("dogonjo_omamori");

            Assert.Contains(Message + "入手しました：極みのエリクサー×1、リールシャッフル1×2、ど根性お守り×1",
                game.Run("type AikotobaInput otakara", "tap 受け取る", "screen"));
            Assert.Equal(omamori + 1, Save.GetItemCount("dogonjo_omamori"));
            Assert.Contains(Message + "このあいことばは受取済みです", game.Run("type AikotobaInput OTAKARA", "tap 受け取る", "screen"));
            Assert.Equal(omamori + 1, Save.GetItemCount("dogonjo_omamori"));
            // Input of spaces only counts as empty.
            Assert.Contains(Message + "あいことばを入力してください", game.Run("type AikotobaInput   ", "tap 受け取る", "screen"));
            Assert.Contains(Message + "あいことばが違います", game.Run("type AikotobaInput WRONG", "tap 受け取る", "screen"));
            // A code can give a character; after the restart it is owned and the code is recorded
            // as NAKAMA.
            Assert.Contains(Message + "入手しました：クモ娘×1", game.Run("type AikotobaInput nakama", "tap 受け取る", "screen"));

            game.Restart();

            Assert.Equal(omamori + 1, Save.GetItemCount("dogonjo_omamori"));
            Assert.Contains(Save.Current.OwnedCharacters, c => c.CharacterID == "KumoMusume");
            Assert.True(Save.HasRedeemedAikotoba("NAKAMA"));
        }

        [Fact]
        public void AikotobaCodesAreMatchedWidthCaseAndSpaceFree()
        {
            var rewards = new AikotobaRewardDatabase(Shipped.Load<AikotobaDataTable>("Data/Aikotoba"));

            // Full-width letters and spaces are folded, the ends trimmed and the rest upper-cased;
            // null gives an empty string.
            Assert.Equal("OTAKARA", AikotobaRewardDatabase.NormalizeCode("　ｏｔａｋａｒａ "));
            Assert.Equal("", AikotobaRewardDatabase.NormalizeCode(null));
            // A full-width, mixed-case code still finds the character reward.
            Assert.True(rewards.TryGetRewards("Ｎａｋａｍａ", out var found));
            Assert.Equal((AikotobaRewardType.Character, "KumoMusume", 1), (found[0].Type, found[0].RewardID, found[0].Count));
            // A code missing from the table returns false.
            Assert.False(rewards.TryGetRewards("OTAKARA2", out _));
        }
    }
}
