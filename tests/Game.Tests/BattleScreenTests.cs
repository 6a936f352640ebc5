// The battle screen: from the Japan map into a battle and back, played through the player, then its rules; its intro movie.
using System.Collections.Generic;
using System.Linq;
using Game.App.BattleIntroMovie;
using Game.App.Content;
using Game.Battle;
using Game.Character;
using UnityEngine;
using Xunit;
using static Game.Tests.PlayerDriver;

namespace Game.Tests
{
    /// <summary>
    /// Each test drives the game through PlayerDriver commands and then checks the battle session,
    /// the save or the log; Started comes first so the random draws repeat between runs.
    /// </summary>
    public class BattleScreenTests
    {
        /// <summary>
        /// Kept so Sortie can seed again with the same value just before the battle starts.
        /// </summary>
        private static int s_seed;

        /// <summary>The game started with the random source fixed, so the starters and every battle come out the same.</summary>
        private static PlayerDriver Started(int seed)
        {
            Random.InitState(s_seed = seed);
            return new PlayerDriver();
        }

        /// <summary>Home, the map, a difficulty, Tokyo and 出撃 (past the intro movie), with the party at the given level.</summary>
        private static void Sortie(PlayerDriver player, string difficulty, int level = 1)
        {
            player.FromHome("ステージ", "日本巡礼編");
            var settings = new CharacterLevelUpSettings();
            foreach (OwnedCharacterSaveData unit in Party())
            {
                // One level a call, as a battle gives them.
                for (int next = 2; next <= level; next++)
                {
                    // The amount is the total needed for next minus the Exp already held, so Exp
                    // lands exactly on each level's total: level 15 makes fourteen calls, next 2
                    // to 15, and level 1 makes none.
                    CharacterLevelUpCalculator.AddExperience(unit, Ctx.StaticData.Characters.GetRequiredData(unit.CharacterID), settings.GetRequiredTotalExpForLevel(next) - unit.Stats.Exp, settings);
                }
            }
            // Fixed again here: the title call and Home's voice draw from it before the battle.
            Random.InitState(s_seed);
            // The difficulty is picked before Tokyo and 出撃, and スキップ comes last so the battle
            // starts without waiting for the movie.
            player.Run("tap " + difficulty, "tap 東京", "tap 出撃", "tap スキップ");
        }

        /// <summary>
        /// The active formation's owned characters in formation order; instance IDs for which
        /// Save.FindOwned returns null are dropped.
        /// </summary>
        private static List<OwnedCharacterSaveData> Party() =>
            Save.GetActiveFormation().CharacterInstanceIDs.Select(Save.FindOwned).Where(c => c != null).ToList();

        /// <summary>
        /// Plays until the map is back: taps what the battle offers (the recruit answer given), else clicks;
        /// returns every battle log line seen.
        /// </summary>
        private static string PlayToTheEnd(PlayerDriver player, string recruitAnswer = "仲間にする", bool escape = false)
        {
            var seen = new List<string>();
            // Stops once the screen leaves Battle, or after 3000 steps, so a battle that never
            // ends fails the later asserts instead of hanging the run.
            for (int step = 0; step < 3000 && player.Screen == "Battle"; step++)
            {
                string screen = player.Run("screen");
                // Keeps the text after the first ": " of each battle log line. Except drops lines
                // already seen and repeats within this screen, and ToList fixes the new lines
                // before seen grows. With seen holding a, a screen showing a and b adds only b.
                seen.AddRange(screen.Split('\n').Where(l => l.Contains("BattleLogText(Clone): ")).Select(l => l.Split(": ", 2)[1]).Except(seen).ToList());
                // Escape is tried first and only once, since the flag is then cleared; later steps
                // fall through to the skill choice, the recruit answer, the target and a plain
                // click, in that order.
                if (escape && screen.Contains("Button_Escape [button]"))
                {
                    player.Run("tap 逃げる", "tap 逃げる");
                    escape = false;
                }
                else if (screen.Contains("この技に決める")) player.Run("tap この技に決める");
                else if (screen.Contains("仲間にする")) player.Run("tap " + recruitAnswer);
                else if (screen.Contains("ねらう")) player.Run("tap ねらう");
                else player.Run("click");
                player.Run("wait 0.5");
            }
            return string.Join("\n", seen);
        }

        [Fact]
        public void TheBattleButtonFightsTheActiveFormationAgainstTokyosEnemiesAtTheChosenDifficulty()
        {
            using var player = Started(1);
            Sortie(player, "松");
            string shown = player.Run("wait 3", "screen");

            Assert.Equal("Battle", player.Screen);
            // The session's player units carry the active formation's save data, in formation
            // order.
            Assert.Equal(Party(), BattleScene.Session.PlayerUnits.Select(u => u.Character.SaveData));
            Assert.Contains("Player1/CharacterStatus(Clone)/Name: 少女騎士", shown);
            Assert.Contains("Enemy1/CharacterStatus(Clone)/Name: スライム", shown);
            Assert.Contains("Enemy2/CharacterStatus(Clone)/Name: ダークエルフ", shown);
            Assert.Contains("Enemy3/CharacterStatus(Clone)/Name: まおう", shown);
            Assert.Contains("TurnUI: Turn 01", shown);
            // The menu camera rests while the battle's own camera is the main one.
            Assert.Same(BattleScene.GetComponentInChildren<Camera>(), Camera.main);
            Assert.Contains("[BattleDifficulty] 松", player.Run("log"));
        }

        [Fact]
        public void AWinClearsTokyoUnlocksItsNeighboursAndKeepsLevelsFoesDropsAndTheRecruitForTheNextStart()
        {
            using var player = Started(2);
            // Seed 2 and a level-15 party on 梅 make this a battle the party wins, with スライム
            // offered as a recruit.
            Sortie(player, "梅", 15);
            BattleResult result = null;
            // Subscribed before play so this battle's result, with its DroppedItemIDs, is
            // captured.
            BattleScene.BattleFinished += r => result = r;
            Dictionary<string, int> before = Save.Current.Inventory.ToDictionary(i => i.ItemID, i => i.Count);
            int[] exp = Party().Select(c => c.Stats.Exp).ToArray();
            int owned = Save.Current.OwnedCharacters.Count;
            string seen = PlayToTheEnd(player);

            Assert.Contains("勝利！", seen);
            Assert.Contains("経験値を ", seen);
            Assert.Contains("スライム を仲間に迎えた！", seen);
            Assert.Contains("Info/Body: 旅の始まりの大都会。\n攻略済み", player.Run("tap ★ 東京", "screen"));
            Assert.True(CanPress("埼玉") && CanPress("千葉") && CanPress("神奈川"));
            Assert.NotEmpty(result.DroppedItemIDs);
            player.Restart();
            Assert.All(Party().Zip(exp), c => Assert.True(c.First.Stats.Exp > c.Second));
            // Each dropped ID adds once per drop: an item held twice before and dropped twice must
            // now count 4.
            Assert.All(result.DroppedItemIDs.Distinct(), id =>
                Assert.Equal(before.GetValueOrDefault(id) + result.DroppedItemIDs.Count(d => d == id), Save.GetItemCount(id)));
            Assert.True(Save.GetStageProgress("Tokyo").IsCleared);
            Assert.Equal(owned + 1, Save.Current.OwnedCharacters.Count);
            Assert.Equal("Slime_Blue", Save.Current.OwnedCharacters.Last().CharacterID);
            // The encyclopedia entry for まおう shows its body and drop items after the win.
            string mao = player.FromHome("図鑑", "次へ", "まおう");
            Assert.Contains("Detail/Title: まおう\nCanvas/Encyclopedia/Detail/Body: 小さいけれど魔界の王。\nドロップアイテム", mao);
        }

        [Fact]
        public void AnEscapeBringsBackTheMapWithTokyoNotClearedAndNoFoeRegistered()
        {
            using var player = Started(1);
            Sortie(player, "梅");
            Assert.Contains("逃げ出した！", PlayToTheEnd(player, escape: true));
            Assert.Equal("JapanMap", player.Screen);
            // Back on the map, the main camera is again one that carries an AspectRatioLocker.
            Assert.NotNull(Camera.main.GetComponent<AspectRatioLocker>());
            Assert.Contains("未攻略", player.Run("tap 東京", "screen"));
            Assert.Empty(Save.Current.DefeatedCharacterIDs);
        }

        [Fact]
        public void ADeclinedRecruitDoesNotJoinTheOwnedCharacters()
        {
            using var player = Started(2);
            Sortie(player, "梅", 15);
            int owned = Save.Current.OwnedCharacters.Count;

            Assert.Contains("スライム を見送った。", PlayToTheEnd(player, "見送る"));
            player.Restart();
            Assert.Equal(owned, Save.Current.OwnedCharacters.Count);
        }

        [Fact]
        public void TheEnemiesAreTheStagesAsTheyAppearForThePartyAtTheirRanksRaisedToThePartyAndScaledOnce()
        {
            using var player = Started(1);
            // Tokyo's definition in the chapter catalog is changed after Started and before
            // Sortie, so the battle built at 出撃 reads these three enemies.
            JapanStageDefinition tokyo = Ctx.Config.ChapterCatalog.Chapters[0].JapanStages.Find(s => s.StageID == "Tokyo");
            // Mao needs GirlKnight and comes at Gold. Mimic needs a Mimic in the party and,
            // failing that, is replaced by Terun at Bronze. Slime_Blue also needs a Mimic but has
            // no replacement, so only Mao and Terun are expected.
            tokyo.Enemies = new List<StageEnemyDefinition>
            {
                new StageEnemyDefinition { CharacterID = "Mao", PotentialRank = CharacterPotentialRank.Gold, RequiredPartyCharacterIDs = { "GirlKnight" } },
                new StageEnemyDefinition { CharacterID = "Mimic", RequiredPartyCharacterIDs = { "Mimic" }, FailMode = EnemyConditionFailMode.Replace,
                    ReplacementCharacterID = "Terun", ReplacementPotentialRank = CharacterPotentialRank.Bronze },
                new StageEnemyDefinition { CharacterID = "Slime_Blue", RequiredPartyCharacterIDs = { "Mimic" } },
            };
            Sortie(player, "松", 10);
            player.Run("wait 1");

            IEnumerable<CharacterSaveStats> enemies = BattleScene.Session.EnemyUnits.Select(u => u.Character.SaveData.Stats);
            Assert.Equal(new[] { "Mao", "Terun" }, BattleScene.Session.EnemyUnits.Select(u => u.Character.CharacterID));
            Assert.Equal(new[] { CharacterPotentialRank.Gold, CharacterPotentialRank.Bronze }, enemies.Select(s => s.PotentialRank));
            // A party of three at average level 10 puts every foe at level 5, as the logged line
            // records.
            Assert.All(enemies, s => Assert.Equal(5, s.Level));
            string[] log = player.Run("log").Split('\n');
            Assert.Contains("[EnemyLevelScaling] 味方平均Lv10 （3体）→ 敵Lv5", log);
            // Exactly one difficulty line for 松 with HP x1.5, so that scaling is applied once.
            Assert.Single(log, l => l.StartsWith("[BattleDifficulty] 松 HP x1.5"));
        }

        [Fact]
        public void ADefeatBringsBackTheMapWithTokyoNotClearedAndWritesTheSaveOnceRegisteringOnlyTheFallenFoes()
        {
            using var player = Started(1);
            var writes = new CountingRepository();
            // Set before the sortie; atStart takes the writes made up to the battle, so only the
            // battle's own writes count after it.
            Save.SetRepository(writes);
            Sortie(player, "梅");
            int atStart = writes.Count;
            List<BattleUnit> enemies = null;
            // ??= keeps the list from the first resolved command only; its units are read for
            // IsDead once the battle is over.
            BattleScene.CommandResolved += _ => enemies ??= BattleScene.Session.EnemyUnits.ToList();
            string seen = PlayToTheEnd(player);

            Assert.Contains("敗北……", seen);
            // The defeat and the return to the map together write the save exactly once.
            Assert.Equal(atStart + 1, writes.Count);
            string[] fallen = enemies.Where(e => e.IsDead).Select(e => e.Character.CharacterID).ToArray();
            Assert.InRange(fallen.Length, 1, 2);
            // The saved defeated IDs are the fallen foes in the session's enemy order, and no
            // others.
            Assert.Equal(fallen, Save.Current.DefeatedCharacterIDs);
            Assert.Equal("JapanMap", player.Screen);
            Assert.Contains("未攻略", player.Run("tap 東京", "screen"));
            Assert.False(CanPress("× 埼玉"));
        }

        [Fact]
        public void TheIntroMovieOfTokyosFoeShowsOnceAtTheVoiceVolumeAndItsSkipStartsTheBattleAtOnce()
        {
            using var player = Started(1);
            player.FromHome("設定");
            // The voice slider is set to half in 設定 first; no difficulty is tapped, and after two
            // seconds the movie's skip overlay shows.
            string movie = player.Run("slide VoiceSlider 0.5", "tap 戻る", "tap ステージ", "tap 日本巡礼編", "tap 東京", "tap 出撃", "wait 2", "screen");

            Assert.Contains("Battle/IntroMovie/Overlay/Skip/Text: スキップ", movie);
            Assert.Null(BattleScene);
            // The movie's AudioSource takes the voice volume set above.
            Assert.Equal(0.5f, Object.FindObjectOfType<ConditionalBattleIntroMoviePlayer>().GetComponent<AudioSource>().volume);
            player.Run("tap スキップ");
            Assert.NotNull(BattleScene);
            PlayToTheEnd(player, escape: true);
            // A second sortie after escaping gives a battle scene with no skip, so the movie
            // showed only the first time.
            player.Run("tap 東京", "tap 出撃");
            Assert.NotNull(BattleScene);
        }

        /// <summary>
        /// Passes loads and saves to LocalGameSaveRepository and counts each Save call, even a
        /// failing one; loads are not counted.
        /// </summary>
        private sealed class CountingRepository : Game.App.Save.IGameSaveRepository
        {
            private readonly Game.App.Save.LocalGameSaveRepository _local = new Game.App.Save.LocalGameSaveRepository();
            public int Count { get; private set; }
            public bool TryLoad(out Game.App.Save.GameSaveData data) => _local.TryLoad(out data);
            public bool Save(Game.App.Save.GameSaveData data)
            {
                Count++;
                return _local.Save(data);
            }
        }
    }
}
