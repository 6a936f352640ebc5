// The start through the player: first and next start, Title, movie voice, click sound, keys, the save file and its migration.
using System.IO;
using System.Linq;
using System.Text;
using Game.App;
using Game.App.Save;
using Game.App.Screens;
using SimpleGameFramework;
using UnityEngine;
using UnityEngine.Video;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// Save is read through the runtime context, so after game.Restart it shows whatever that start
    /// loaded.
    /// </summary>
    public class StartTests
    {
        /// <summary>
        /// The property is evaluated on every access, so no test holds a save object from before a
        /// Restart.
        /// </summary>
        private static GameSaveData Save => GameRuntimeContext.Instance.Save.Current;

        /// <summary>
        /// Slot 0 lives under the driver's DataPath at Save/Slots/Slot0.dat.
        /// </summary>
        private static string SlotFile(PlayerDriver game) => Path.Combine(game.DataPath, "Save", "Slots", "Slot0.dat");

        [Fact]
        public void FirstStartWritesANewSaveAndShowsTitleAndTheNextStartLoadsIt()
        {
            using var game = new PlayerDriver();

            Assert.Equal("Title", game.Screen);
            Assert.Contains("タップしてスタート", game.Run("screen"));
            // The save file already exists on Title, before any tap.
            Assert.True(File.Exists(SlotFile(game)));
            Assert.Equal(new[] { "GirlKnight", "DarkElf", "Slime_Blue" }, Save.OwnedCharacters.Select(c => c.CharacterID));
            var characters = GameRuntimeContext.Instance.StaticData.Characters;
            Assert.All(Save.OwnedCharacters, c => Assert.Equal(characters.GetData(c.CharacterID).InitialSkillIDs, c.SkillIDs));
            // These instance IDs are compared after Restart to show that the roster and the
            // formation came back in the same order.
            string[] starters = Save.OwnedCharacters.Select(c => c.InstanceID).ToArray();
            var formation = Save.Formations.Single();
            Assert.Equal("編成 1", formation.Name);
            Assert.Equal(starters, formation.CharacterInstanceIDs);
            Assert.Equal(formation.ID, Save.ActiveFormationID);
            // Each of the five starter items must be present with a positive count.
            foreach (string item in new[] { "slime_jelly", "magic_stone", "dogonjo_omamori", "knight_emblem", "dark_fragment" })
            {
                Assert.Contains(Save.Inventory, i => i.ItemID == item && i.Count > 0);
            }
            Assert.Contains(Save.JapanMapProgress, p => p.StageID == "Tokyo" && p.IsUnlocked);

            game.Restart();

            Assert.Equal("Title", game.Screen);
            Assert.Equal(starters, Save.OwnedCharacters.Select(c => c.InstanceID));
            Assert.Equal(starters, Save.Formations.Single().CharacterInstanceIDs);
        }

        [Fact]
        public void TitleTapOpensHome()
        {
            using var game = new PlayerDriver();

            game.Run("tap タップしてスタート");

            Assert.Equal("Home", game.Screen);
            Assert.DoesNotContain("Title", game.Run("screen"));
        }

        [Fact]
        public void Mp4VoiceVolumeRuntimeScalesAMovieVoiceToTheVoiceSetting()
        {
            using var game = new PlayerDriver();
            // The movie's own track level, 0.8, is what the voice setting scales.
            var movie = new GameObject("Movie").AddComponent<VideoPlayer>();
            movie.clip = new VideoClip();
            movie.SetDirectAudioVolume(0, 0.8f);

            game.FromHome("設定");
            // The wait gives the runtime time to apply the new slider value.
            game.Run("slide VoiceSlider 0.5", "wait 0.1");

            Assert.Single(Object.FindObjectsOfType<Mp4VoiceVolumeRuntime>());
            // 0.8 × 0.5 = 0.4, checked to 3 decimal places.
            Assert.Equal(0.4f, movie.GetDirectAudioVolume(0), 3);
        }

        [Fact]
        public void AButtonClickPlaysTheClickSound()
        {
            using var game = new PlayerDriver();

            // The runtime hooks up new buttons every half second.
            game.Run("wait 0.5", "tap タップしてスタート");

            // Passes if any AudioSource under the sound object is playing the click clip.
            Assert.Contains(GameSystem.Instance.Sound.GetComponentsInChildren<AudioSource>(), s => s.isPlaying && s.clip.name == "決定ボタンを押す2");
        }

        [Fact]
        public void F5CyclesTheWindowSizeTheFullScreenKeyTogglesItAndF4Quits()
        {
            using var game = new PlayerDriver();
            // The player starts at 720×1280, windowed.
            Assert.Equal((720, 1280, false), (Screen.width, Screen.height, Screen.fullScreen));

            // F5 steps 720×1280 → 540×960 → 720×1280.
            game.Run("key F5");
            Assert.Equal((540, 960), (Screen.width, Screen.height));
            game.Run("key F5");
            Assert.Equal((720, 1280), (Screen.width, Screen.height));
            game.Run("key F11");
            Assert.True(Screen.fullScreen);

            // Full screen survives the restart through Window.dat.
            game.Restart();
            Assert.True(Screen.fullScreen);
            Assert.True(File.Exists(Path.Combine(game.DataPath, "Save", "Config", "Window.dat")));
            game.Run("key F11");
            // Leaving full screen returns to 720×1280 windowed.
            Assert.Equal((720, 1280, false), (Screen.width, Screen.height, Screen.fullScreen));

            game.Run("key F4");
            Assert.True(StandInPlayer.QuitRequested);
        }

        [Fact]
        public void SaveIsAnEncryptedSgf1FileAndACorruptOneFallsBackToItsBackup()
        {
            using var game = new PlayerDriver();
            string[] starters = Save.OwnedCharacters.Select(c => c.InstanceID).ToArray();
            game.FromHome("設定");
            // Redeeming a code forces a second write, so the backup holds the first start's save.
            game.Run("type AikotobaInput OTAKARA", "tap 受け取る");
            byte[] bytes = File.ReadAllBytes(SlotFile(game));
            // The file starts with the ASCII "SGF1" followed by the byte 1, and no character ID
            // appears in plain text.
            Assert.Equal("SGF1", Encoding.ASCII.GetString(bytes, 0, 4));
            Assert.Equal(1, bytes[4]);
            Assert.DoesNotContain("GirlKnight", Encoding.UTF8.GetString(bytes));

            // The header stays valid but the body is broken, so the load has to fall back to the
            // backup.
            File.WriteAllBytes(SlotFile(game), Encoding.ASCII.GetBytes("SGF1\u0001broken"));
            game.Restart();

            // The backup is the save before the last write: the first start's, before the code.
            Assert.Equal(starters, Save.OwnedCharacters.Select(c => c.InstanceID));
            Assert.Empty(Save.RedeemedAikotobaCodes);
        }

        [Fact]
        public void AnOlderSaveIsMigratedToTheCurrentVersionWhenItLoads()
        {
            using var game = new PlayerDriver();
            // A version-1 save that never got its starter items.
            Save.Version = 1;
            Save.HasAppliedInitialItems = false;
            Save.Inventory.Clear();
            GameRuntimeContext.Instance.Save.Save();

            game.Restart();

            // Loading moves the save from version 1 to 42, and the log reports the five restored
            // item types.
            Assert.Equal(42, Save.Version);
            Assert.Contains("Initial inventory was restored by save migration. ItemTypes: 5", game.Run("log"));
            Assert.Contains(Save.Inventory, i => i.ItemID == "miss_kakushi" && i.Count == 1);
            Assert.Contains(Save.Inventory, i => i.ItemID == "knight_emblem" && i.Count == 1);
            // A second start finds the save already current and logs no migration.
            game.Restart();
            Assert.Equal(42, Save.Version);
            Assert.DoesNotContain("migration", game.Run("log"));
        }

        [Fact]
        public void MigrationPastVersion10GivesOwnedCharactersTheirInitialSkillsAgain()
        {
            using var game = new PlayerDriver();
            // The first owned character is GirlKnight, the first starter.
            var knight = Save.OwnedCharacters[0];
            knight.ClearSkillIDs();
            knight.AddSkillID("ミス");
            // Version 9 is below 10, so this migration step runs and replaces the lone "ミス" skill.
            Save.Version = 9;
            GameRuntimeContext.Instance.Save.Save();

            game.Restart();

            var data = GameRuntimeContext.Instance.StaticData.Characters.GetData("GirlKnight");
            Assert.Equal(data.InitialSkillIDs, Save.OwnedCharacters[0].SkillIDs);
        }
    }
}
