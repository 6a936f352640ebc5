/*
 * Writes one owned character to a slot file through SaveLoadSystem, reads it back, and checks both
 * the file on disk and the path rules. Start builds the system the way one game start does,
 * settings included. TempDataDir holds the data folder for the length of a test, and the full path
 * is checked to land inside it. AssertSame compares IDs, skills and a few stats, including the
 * potential rank, rather than the whole object.
 */
using System.IO;
using System.Text;
using Game.Character;
using SimpleGameFramework;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class SaveLoadSystemTests
    {
        private const string File1 = "Slot/Save0.dat";

        /// <summary>What one start of the game makes: settings and the save system on one object.</summary>
        private static SaveLoadSystem Start()
        {
            var go = new GameObject("GameSystem");
            var saveLoad = go.AddComponent<SaveLoadSystem>();
            saveLoad.Initialize(go.AddComponent<GameSettings>());
            return saveLoad;
        }

        /// <summary>
        /// A character from the first data entry with Gold potential, set to the given level.
        /// </summary>
        private static OwnedCharacterSaveData Sample(int level)
        {
            var data = Shipped.Characters.Datas[0];
            var owned = CharacterStatsFactory.CreateOwnedCharacter(data, CharacterPotentialRank.Gold);
            owned.Stats.SetLevel(level);
            return owned;
        }

        private static void AssertSame(OwnedCharacterSaveData expected, OwnedCharacterSaveData actual)
        {
            Assert.Equal(expected.InstanceID, actual.InstanceID);
            Assert.Equal(expected.CharacterID, actual.CharacterID);
            Assert.Equal(expected.SkillIDs, actual.SkillIDs);
            Assert.Equal(new[] { expected.Stats.Level, expected.Stats.HpMax, expected.Stats.Speed, (int)expected.Stats.PotentialRank },
                new[] { actual.Stats.Level, actual.Stats.HpMax, actual.Stats.Speed, (int)actual.Stats.PotentialRank });
        }

        [Fact]
        public void PlainSaveIsReadableJsonInTheDataFolderAndLoadsBack()
        {
            using var dir = new TempDataDir();
            var saveLoad = Start();
            var saved = Sample(7);

            // Without encryption, the file begins with the 5-byte header "SGF1\0" and then holds
            // readable text containing the character's ID.
            Assert.True(saveLoad.SaveJson(File1, saved, encrypt: false));

            string path = saveLoad.GetFullPath(File1);
            Assert.StartsWith(Path.GetFullPath(dir.Path), path);
            byte[] bytes = File.ReadAllBytes(path);
            Assert.Equal("SGF1\0", Encoding.ASCII.GetString(bytes, 0, 5));
            Assert.Contains(saved.CharacterID, Encoding.UTF8.GetString(bytes));
            Assert.True(saveLoad.TryLoadJson(File1, out OwnedCharacterSaveData loaded));
            AssertSame(saved, loaded);
        }

        [Fact]
        public void SavesCannotLeaveTheDataFolderAndMissingOnesDoNotLoad()
        {
            using var dir = new TempDataDir();
            var saveLoad = Start();

            // A relative path that climbs out of the save folder is refused and writes nothing
            // there. A missing file loads as false with a null result.
            Assert.False(saveLoad.SaveJson("../outside.dat", Sample(1)));
            Assert.False(File.Exists(Path.Combine(saveLoad.SaveFolderPath, "..", "outside.dat")));
            Assert.False(saveLoad.TryLoadJson("Slot/None.dat", out OwnedCharacterSaveData missing));
            Assert.Null(missing);
        }
    }
}
