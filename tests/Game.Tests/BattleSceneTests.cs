// The battle, its dice background, slot and marker effects: one test a job, played through the player on the battle views, then the rules it rests on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Game.Battle;
using Game.Battle.Skill;
using Game.Battle.UI.SkillSlot;
using Game.Battle.UI.TargetSelection;
using Game.Character;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace Game.Tests
{
    public sealed class BattleSceneTests
    {
        /// <summary>
        /// The knight's six skills, indexed by dice total minus one: a total of 3 picks the third
        /// one.
        /// </summary>
        private static readonly string[] KnightSkills = { "ミス", "こうげき", "切り裂く", "かばう", "ためる", "てあて" };

        /// <summary>
        /// Builds a Gold-rank owned character from shipped data and fills every skill slot, either
        /// with the one given skill or with KnightSkills in turn. For a level above 1, it adds
        /// exactly the total experience that level requires.
        /// </summary>
        private static OwnedCharacterSaveData Unit(string id, string skill = null, int level = 1)
        {
            CharacterData data = Shipped.Characters.GetRequiredData(id);
            var unit = CharacterStatsFactory.CreateOwnedCharacter(data, CharacterPotentialRank.Gold);
            for (int i = 0; i < unit.SkillCount; i++)
            {
                unit.SetSkillID(i, skill ?? KnightSkills[i % KnightSkills.Length]);
            }
            if (level > 1)
            {
                CharacterLevelUpCalculator.AddExperience(unit, data, new CharacterLevelUpSettings().GetRequiredTotalExpForLevel(level), new CharacterLevelUpSettings());
            }
            return unit;
        }

        /// <summary>
        /// Only the players, the enemies and the seed change between tests; the databases, place
        /// names and the flag are shared.
        /// </summary>
        private static BattleStartRequest Request(OwnedCharacterSaveData[] players, OwnedCharacterSaveData[] enemies, int seed) =>
            new BattleStartRequest(players, enemies, Shipped.Characters, Shipped.Skills, Shipped.Traits, Shipped.Items, "Tokyo", seed, true, "東京");

        /// <summary>The battle view beside the game's GameSystem, then BattleSceneController.StartBattle, as the battle screen starts it.</summary>
        private static PlayerDriver Start(BattleStartRequest request, out BattleSceneController controller, Action<BattleSceneController> setup = null)
        {
            // The view is loaded first and given 0.1 s of game time before the controller is
            // looked up; the setup callback runs before StartBattle, so difficulty and command
            // provider are in place from the first turn.
            var driver = new PlayerDriver("Battle/BattleView");
            new GameObject("GameSystem").AddComponent<SimpleGameFramework.GameSystem>();
            driver.Run("wait 0.1");
            controller = UnityEngine.Object.FindObjectOfType<BattleSceneController>();
            setup?.Invoke(controller);
            controller.StartBattle(request);
            return driver;
        }

        /// <summary>Runs game time in small steps, collecting every screen seen, until the condition holds.</summary>
        private static string Watch(PlayerDriver driver, float seconds, Func<string, bool> until = null)
        {
            var seen = new StringBuilder();
            // Steps 0.1 s at a time until the time is up, and keeps the screen that met the
            // condition as well, so callers can assert on it.
            for (float t = 0f; t < seconds; t += 0.1f)
            {
                string screen = driver.Run("wait 0.1", "screen");
                seen.Append(screen);
                if (until != null && until(screen)) break;
            }
            return seen.ToString();
        }

        /// <summary>Waits for the player's roll, then clicks; a single-target skill gets the first marker tapped.</summary>
        private static string PlayTurn(PlayerDriver driver, BattleSceneController controller)
        {
            // Up to 60 s for the player's roll or for the battle to end; an ended battle returns
            // what has been seen so far, without a click.
            string seen = Watch(driver, 60f, _ => controller.IsWaitingForPlayerDiceRollInput || !controller.IsBattleRunning);
            if (!controller.IsBattleRunning) return seen;
            // The 0.6 s wait comes before the click; the watch after it stops at the target prompt
            // or once the roll is no longer awaited.
            driver.Run("wait 0.6", "click");
            seen += Watch(driver, 30f, s => s.Contains("ねらう") || !controller.IsWaitingForPlayerDiceRollInput);
            // Always taps the target label, and then watches one more second for the hit to play
            // out.
            return seen + driver.Run("tap ねらう") + Watch(driver, 1f);
        }

        [Fact]
        public void TheTestViewStartsABattleOfSixWithTheFirstActorsTurn()
        {
            using var driver = new PlayerDriver("Battle/BattleTestView");
            string seen = Watch(driver, 20f, s => s.Contains("の出目"));

            // Counts the status name lines on the final screen: six units, both sides together.
            Assert.Equal(6, driver.Run("screen").Split('\n').Count(l => l.Contains("CharacterStatus(Clone)/Name: ")));
            Assert.Contains("TurnUI: Turn 01", seen);
            Assert.Contains("が あらわれた！", seen);
            Assert.Contains("の出目", seen);
            Assert.DoesNotContain("見つかりません", driver.Run("log"));
        }

        [Fact]
        public void UnderAutoADamageLineTakesItsColourAndThePartyHpColourTurnsToCautionUnderHalf()
        {
            using var driver = Start(Request(new[] { Unit("GirlKnight", "ミス") }, new[] { Unit("Slime_Blue", "こうげき") }, 1), out var controller);
            var partyHp = Player.Find("UI/PartyHp").GetComponent<UnityEngine.UI.Image>();
            Color? damage = null;
            driver.Run("wait 1", "tap オート");
            // The ??= keeps the colour of the first damage line found, while the watch goes on
            // until the party HP image has also left white.
            Watch(driver, 120f, _ => (damage ??= UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Text>()
                .FirstOrDefault(t => t.name == "BattleLogText(Clone)" && t.text.Contains("ダメージ！"))?.color) != null && !partyHp.color.Equals(Color.white));

            Assert.Equal(new Color(1f, 0.45f, 0.45f, 1f), damage);
            Assert.Equal(new Color(1f, 0.8f, 0f, 1f), partyHp.color);
            // Doubled HP lies between 1 and the maximum, so the unit is alive and at or under
            // half: with a maximum of 100, HP is 1 to 50.
            Assert.InRange(controller.Session.PlayerUnits[0].Character.Data.Stats.Hp * 2, 1, controller.Session.PlayerUnits[0].Character.Data.Stats.HpMax);
        }

        [Fact]
        public void TheReadingGuideAndTheDiceBackgroundShowWhileTheDiceWaitAndTheRollLightsAHighlightADie()
        {
            using var driver = new PlayerDriver("Battle/BattleTestView");
            BattleSceneController controller = PlayerDriver.BattleScene;
            Watch(driver, 60f, _ => controller.IsWaitingForPlayerDiceRollInput);
            GameObject guide = controller.transform.Find("UI/SkillSlots/SkillReference").gameObject;
            GameObject background = controller.transform.Find("DiceDisplay/Background").gameObject;

            Assert.True(guide.activeSelf);
            Assert.True(background.activeInHierarchy);
            // After the click the guide hides while the background stays; only the first of the
            // four field highlight dice is lit.
            driver.Run("wait 0.6", "click", "wait 0.1");
            Assert.False(guide.activeSelf);
            Assert.True(background.activeInHierarchy);
            Assert.Equal(new[] { true, false, false, false }, new[] { 1, 2, 3, 4 }.Select(i => controller.transform.Find("FieldHighlight/Dice" + i).gameObject.activeSelf));
            // The roll lasts 0.8 s, then the roller comes back to the display and its background goes off.
            driver.Run("wait 1");
            // The background's parent equals the Roller's parent, so the roller has returned to
            // the display.
            Assert.Equal(background.transform.parent, controller.transform.Find("DiceDisplay/Roller").parent);
            Assert.False(background.activeSelf);
        }

        [Fact]
        public void SkillSlotsAndTargetMarkersPopInToFullScaleAndAPickedMarkerShrinksAway()
        {
            // Two enemies, so two target markers are expected.
            using var driver = Start(Request(new[] { Unit("GirlKnight", "こうげき") }, new[] { Unit("Mao", "ミス"), Unit("Slime_Blue", "ミス") }, 3), out var controller);
            // Shown a step ago, they are still growing from zero; the 0.35 s show ends at full scale.
            T[] PoppedIn<T>(int count) where T : Component
            {
                // The count must match, each object must still be below full scale on the x axis,
                // and after 0.4 s, just past the 0.35 s show, every scale must be exactly one.
                T[] shown = UnityEngine.Object.FindObjectsOfType<T>();
                Assert.Equal(count, shown.Length);
                Assert.All(shown, c => Assert.True(c.transform.localScale.x < 1f));
                driver.Run("wait 0.4");
                Assert.All(shown, c => Assert.Equal(Vector3.one, c.transform.localScale));
                return shown;
            }

            // The slots are laid out in the frame the dice start to wait.
            Watch(driver, 60f, _ => controller.IsWaitingForPlayerDiceRollInput);
            PoppedIn<BattleSkillSlotDisplayItem>(6);
            // The 0.2 s wait before the click checks only the slot pop-in; no further delay is
            // needed here.
            driver.Run("wait 0.2", "click");
            Watch(driver, 10f, s => s.Contains("ねらう"));
            BattleTargetSelectionMarker[] markers = PoppedIn<BattleTargetSelectionMarker>(2);

            // Kept 0.15 s after the pick, then a 0.2 s hide; the manager removes them once each hide has called back.
            driver.Run("tap ねらう", "wait 0.25");
            Assert.All(markers, m => Assert.True(m != null && m.gameObject.activeSelf));
            driver.Run("wait 0.2");
            Assert.All(markers, m => Assert.True(m == null));
        }

        [Fact]
        public void AClickRollsTheDiceWhoseTotalPicksTheSkillAndATappedMarkerTakesTheHit()
        {
            using var driver = Start(Request(new[] { Unit("GirlKnight") }, new[] { Unit("Mao", "ミス"), Unit("Slime_Blue", "ミス") }, 3), out var controller);
            var commands = new List<BattleCommand>();
            // Only the player unit's commands are recorded; the enemies' are ignored.
            controller.CommandResolved += c => { if (c.ActorInstanceID == controller.Session.PlayerUnits[0].InstanceID) commands.Add(c); };

            string seen = "";
            // Plays at most eight turns and stops at the first attack skill, which the skill lists
            // allow at dice totals 2 or 3.
            for (int turn = 0; turn < 8 && !commands.Any(c => c.SkillID == "こうげき" || c.SkillID == "切り裂く"); turn++)
            {
                seen += PlayTurn(driver, controller);
            }

            Assert.Contains("SkillSlots/SkillSlot(Clone)/Name: 切り裂く", seen);
            // Every recorded skill follows the dice total: a total of 1 picks the first entry of
            // KnightSkills.
            Assert.All(commands, c => Assert.Equal(KnightSkills[c.DiceTotal - 1], c.SkillID));
            Assert.Contains("対象を選択してください。", seen);
            Assert.Contains("まおう に ", seen);
        }

        [Fact]
        public void EnemyTurnsPlayOnTheirOwnWithAilmentsAndTraitBanners()
        {
            // The player's unit only casts a skill that does nothing, so every change on screen
            // comes from the enemy's skill, its ailment and a trait banner, over four turns.
            using var driver = Start(Request(new[] { Unit("GirlKnight", "ミス") }, new[] { Unit("DarkElf", "どくぎり") }, 1), out var controller);
            string seen = "";
            for (int turn = 0; turn < 4; turn++)
            {
                seen += PlayTurn(driver, controller);
            }

            Assert.Contains("ダークエルフ の どくぎり！", seen);
            Assert.Contains("Ailment: 猛毒", seen);
            Assert.Contains("少女騎士 は 猛毒で ", seen);
            Assert.Contains("Banner/Detail: 「加速」が発動した！", seen);
        }

        [Fact]
        public void TheSpecialSkillButtonSpendsThePartyDiceOnTheSpecialSkill()
        {
            using var driver = Start(Request(new[] { Unit("GirlKnight", "ためる") }, new[] { Unit("Mao", "ミス") }, 1), out var controller);
            string seen = "";
            // Each turn waits for the roll. If the special skill button is on screen, it is tapped
            // by its label and a target is picked; otherwise the dice are rolled by a click. The
            // loop stops once the special skill shows up in what was seen.
            for (int turn = 0; turn < 6 && !seen.Contains("超技"); turn++)
            {
                seen += Watch(driver, 60f, _ => controller.IsWaitingForPlayerDiceRollInput);
                if (driver.Run("screen").Contains("SpecialSkillButton [button]"))
                {
                    driver.Run("tap 聖なる剣  3");
                    seen += Watch(driver, 10f, s => s.Contains("ねらう")) + driver.Run("tap ねらう", "wait 2", "screen");
                }
                else
                {
                    driver.Run("wait 0.6", "click");
                    seen += Watch(driver, 5f, _ => !controller.IsWaitingForPlayerDiceRollInput);
                }
            }

            Assert.Contains("少女騎士 は 超技を くりだした！", seen);
            Assert.Contains("少女騎士 の 聖なる剣！", seen);
        }

        [Fact]
        public void EscapeAsksFirstAndEndsTheBattleAsEscapedWithoutRewards()
        {
            using var driver = Start(Request(new[] { Unit("GirlKnight") }, new[] { Unit("Slime_Blue", "ミス") }, 1), out var controller);
            BattleResult result = null;
            controller.BattleFinished += r => result = r;
            Watch(driver, 60f, _ => controller.IsWaitingForPlayerDiceRollInput);

            Assert.Contains("Escape/Button_Escape [button]", driver.Run("screen"));
            // The first tap on escape only opens the confirmation, whose cancel button brings the
            // escape button back.
            Assert.Contains("CancelEscape [button]", driver.Run("tap 逃げる", "screen"));
            Assert.Contains("Escape/Button_Escape [button]", driver.Run("tap やめる", "screen"));
            // Escape is tapped twice, the second tap confirming; the closing click and the wait
            // let BattleFinished fire.
            string seen = driver.Run("tap 逃げる", "tap 逃げる", "wait 1", "screen");
            driver.Run("click", "wait 2");

            Assert.Contains("逃げ出した！", seen);
            Assert.Equal(BattleOutcome.Escaped, result.Outcome);
            Assert.Equal(0, result.ExperienceReward);
            Assert.Empty(result.DroppedItemIDs);
        }

        [Fact]
        public void EscapeCantBeOpenedWhileTheRollLocksIt()
        {
            using var driver = Start(Request(new[] { Unit("GirlKnight") }, new[] { Unit("Slime_Blue", "ミス") }, 1), out var controller);
            Watch(driver, 60f, _ => controller.IsWaitingForPlayerDiceRollInput);
            // The click with 0.3 s more falls inside the 0.8 s roll, while escape is locked.
            driver.Run("wait 0.6", "click", "wait 0.3");

            Assert.False(PlayerDriver.CanPress("Button_Escape"));
            // A tap on the locked button must not open the confirmation.
            Assert.DoesNotContain("CancelEscape", driver.Run("tap Button_Escape", "screen"));
        }

        [Fact]
        public void MittsukubiTurnsASingleTargetAttackOnEveryEnemyWhenItsRollSucceeds()
        {
            using var driver = Start(Request(new[] { Unit("KumoMusume", "こうげき") }, new[] { Unit("Mao", "ミス"), Unit("Mao", "ミス") }, 1), out var controller);
            var commands = new List<BattleCommand>();
            controller.CommandResolved += c => { if (c.ActorInstanceID == controller.Session.PlayerUnits[0].InstanceID) commands.Add(c); };
            string seen = "";
            // Up to eight turns until some command of the player carries ForceAllEnemyTargets.
            for (int turn = 0; turn < 8 && !commands.Any(c => c.ForceAllEnemyTargets); turn++) seen += PlayTurn(driver, controller);

            Assert.Contains("クモ娘 のワザが相手全体攻撃になった！", seen);
            Assert.Contains(commands, c => c.ForceAllEnemyTargets && c.SkillID == "こうげき");
        }

        [Fact]
        public void TheAutoButtonPlaysThePlayersTurns()
        {
            using var driver = Start(Request(new[] { Unit("GirlKnight") }, new[] { Unit("Mao", "ミス") }, 1), out var controller);
            // Text seen right after the tap is kept, as is text until the knight's dice result
            // appears.
            string seen = driver.Run("wait 1", "tap オート", "screen") + Watch(driver, 60f, s => s.Contains("少女騎士 の出目"));

            Assert.Contains("オートを開始しました。", seen);
            Assert.Contains("AutoButton/Text: オート中", seen);
            Assert.Contains("少女騎士 の出目", seen);
        }

        [Fact]
        public void UnderAutoAVictorysSkillChangeRollsItsDiceWithoutAClick()
        {
            // Difficulty is set through the setup callback, before the battle starts; Mao is level
            // 3 against a single slime.
            using var driver = Start(Request(new[] { Unit("Mao", "こうげき", 3) }, new[] { Unit("Slime_Blue", "ミス") }, 2), out var controller,
                c => c.SetBattleDifficulty(BattleDifficulty.Ume));
            driver.Run("wait 1", "tap オート");
            // Auto must both roll the skill change dice and settle the change, whether or not the
            // skill changed, within 240 s with no click.
            string seen = Watch(driver, 240f, s => s.Contains("この技に決める") || s.Contains("変化しなかった"));

            Assert.Contains("の技が変化！", seen);
            Assert.Matches("この技に決める|変化しなかった", seen);
        }

        [Fact]
        public void AVictoryLevelsUpChangesASkillRecruitsAndNamesTheDrops()
        {
            using var driver = Start(Request(new[] { Unit("Mao", "こうげき", 3) }, new[] { Unit("Slime_Blue", "ミス") }, 2), out var controller,
                c => c.SetBattleDifficulty(BattleDifficulty.Ume));
            BattleResult result = null;
            controller.BattleFinished += r => result = r;
            string seen = "";
            bool dropShown = false;
            // Up to 40 steps. Each one plays a turn, answers any skill change or recruit prompt on
            // screen, notes whether a dropped item view exists, and clicks on; the loop ends once
            // BattleFinished has set the result.
            for (int step = 0; step < 40 && result == null; step++)
            {
                seen += PlayTurn(driver, controller) + Watch(driver, 3f);
                foreach (string answer in new[] { "この技に決める", "仲間にする" })
                {
                    if (driver.Run("screen").Contains(answer)) seen += driver.Run("tap " + answer) + Watch(driver, 2f);
                }
                dropShown |= UnityEngine.Object.FindObjectOfType<BattleDroppedItemView>() != null;
                driver.Run("click");
            }

            Assert.Contains("勝利！", seen);
            Assert.Contains("スライム は スライムゼリー を落とした！", seen);
            Assert.True(dropShown);
            Assert.Contains("[playing VictoryJingle]", seen);
            Assert.Contains("[playing LevelUpSe]", seen);
            Assert.Contains("まおう のレベルが", seen);
            Assert.Contains("に変更した！", seen);
            Assert.Contains("仲間になりたいようだ", seen);
            Assert.Contains("スライム を仲間に迎えた！", seen);
            Assert.Equal(BattleOutcome.PlayerVictory, result.Outcome);
            Assert.Equal(20, result.ExperienceReward);
            Assert.Contains("slime_jelly", result.DroppedItemIDs);
        }

        [Fact]
        public void AfterATransformationTheLogNamesTheOriginalAndTheBattlesEndLevelsAndReskillsItFromItsOwnData()
        {
            var table = Shipped.Load<CharacterDataTable>("Data/Character");
            int row = table.Rows.ToList().FindIndex(r => r.GetString(CharacterDataColumn.ID) == "KumoMusume");
            // A copy of the shipped character table, with the KumoMusume row's trait cell replaced
            // by the transformation trait; the shipped databases are left alone.
            var characters = new CharacterDataDatabase(new CharacterDataTable(Shipped.WithCell(table, row, CharacterDataColumn.TraitIDs, "eight_legged_transformation")));
            OwnedCharacterSaveData kumo = Unit("KumoMusume", "ミス");
            var request = new BattleStartRequest(new[] { kumo, Unit("Mao", "こうげき", 3) }, new[] { Unit("Slime_Blue", "カミナリ") },
                characters, Shipped.Skills, Shipped.Traits, Shipped.Items, "Tokyo", 1, true, "東京");
            using var driver = Start(request, out var controller, c => c.SetBattleDifficulty(BattleDifficulty.Ume));
            // KumoMusume starts at full HP, so this leaves it at 1, where a hit from the enemy's
            // skill can bring on the transformation.
            controller.Session.PlayerUnits[0].SkillCharacter.TakeDamage(kumo.Stats.HpMax - 1);
            BattleResult result = null;
            controller.BattleFinished += r => result = r;
            string seen = "";
            for (int step = 0; step < 40 && result == null; step++)
            {
                seen += PlayTurn(driver, controller) + Watch(driver, 3f);
                if (driver.Run("screen").Contains("この技に決める")) seen += driver.Run("tap この技に決める") + Watch(driver, 2f);
                driver.Run("click");
            }

            Assert.Contains("クモ娘 は まおう に変身し、HP 100 で復活した！", seen);
            Assert.Contains("クモ娘 のレベルが", seen);
            Assert.DoesNotContain("技の変更に失敗", seen);
            // After the battle the save data still holds KumoMusume's ID, at least one real skill,
            // and only skills from its own learnable list or the skill that does nothing.
            Assert.Equal("KumoMusume", kumo.CharacterID);
            Assert.Contains(kumo.SkillIDs, id => id != "ミス");
            Assert.All(kumo.SkillIDs, id => Assert.Contains(id, characters.GetRequiredData("KumoMusume").LearnableSkillIDs.Append("ミス")));
        }

        [Fact]
        public void TheBattleLogComesToTheFrontScrollsBackAndReturns()
        {
            using var driver = Start(Request(new[] { Unit("GirlKnight") }, new[] { Unit("Mao", "ミス") }, 1), out var controller);
            // Two turns give the log enough lines for a scroll to change the screen.
            PlayTurn(driver, controller);
            PlayTurn(driver, controller);
            var log = UnityEngine.Object.FindObjectOfType<Game.Battle.UI.BattleLogUI.BattleLogUI>();
            string before = driver.Run("screen");

            driver.Run("tap BattleLog");
            // Bringing the log to the front turns on override sorting on its canvas, and the
            // second tap turns it off again.
            Assert.True(log.GetComponent<Canvas>().overrideSorting);
            PointerInput.Scroll(log.gameObject, new Vector2(0f, -1f));
            Assert.NotEqual(before, driver.Run("wait 0.1", "screen"));
            driver.Run("tap BattleLog");
            Assert.False(log.GetComponent<Canvas>().overrideSorting);
        }

        [Fact]
        public void FasterUnitsActFirstAndTiesGoToThePlayersInSlotOrder()
        {
            var request = Request(new[] { Unit("Slime_Blue"), Unit("Slime_Blue") }, new[] { Unit("Slime_Blue"), Unit("Mao") }, 1);
            // Every unit gets the same stats; then the second enemy's fourth stat goes from 10 to
            // 30, which puts it first.
            foreach (var unit in request.PlayerCharacters.Concat(request.EnemyCharacters)) unit.Stats.SetStats(50, 5, 5, 10, 6, 0, 0, 0);
            request.EnemyCharacters[1].Stats.SetStats(50, 5, 5, 30, 6, 0, 0, 0);
            using var session = new BattleSession(request);

            List<BattleUnit> order = session.CreateActionOrder();

            // The fast enemy leads, the tied players follow in slot order, and the tied enemy
            // comes last.
            Assert.Equal(new[] { session.EnemyUnits[1], session.PlayerUnits[0], session.PlayerUnits[1], session.EnemyUnits[0] }, order);
        }

        [Fact]
        public void TheEnemyWipeDecidesFirstAndTheDicePoolNeverGoesBelowItsCost()
        {
            using var session = new BattleSession(Request(new[] { Unit("GirlKnight") }, new[] { Unit("Slime_Blue") }, 1));
            // The -3 leaves the pool at 5: otherwise the 3 consumed below could not be paid. Then
            // 6 fails, 3 succeeds and 2 remain.
            session.AddAccumulatedDice(BattleTeam.Player, 5);
            session.AddAccumulatedDice(BattleTeam.Player, -3);

            Assert.False(session.TryConsumeAccumulatedDice(BattleTeam.Player, 6));
            Assert.True(session.TryConsumeAccumulatedDice(BattleTeam.Player, 3));
            Assert.Equal(2, session.PlayerAccumulatedDice);
            Assert.Equal(BattleOutcome.None, session.GetOutcome());
            while (!session.PlayerUnits[0].IsDead) session.PlayerUnits[0].SkillCharacter.TakeDamage(9999);
            Assert.Equal(BattleOutcome.PlayerDefeat, session.GetOutcome());
            while (!session.EnemyUnits[0].IsDead) session.EnemyUnits[0].SkillCharacter.TakeDamage(9999);
            Assert.Equal(BattleOutcome.PlayerVictory, session.GetOutcome());
        }

        [Fact]
        public void EachActorIsAskedForACommandWithItsRollAndItsOwnSpecialSkillCost()
        {
            var requests = new List<BattleCommandRequest>();
            // The recording provider is set before the battle starts, so it sees every command
            // request from the first turn.
            using var driver = Start(Request(new[] { Unit("Mimic", "ミス") }, new[] { Unit("GirlKnight", "ミス") }, 1), out var controller,
                c => c.SetCommandProvider(new RecordingProvider(requests)));
            for (int turn = 0; turn < 2; turn++) PlayTurn(driver, controller);

            // Each actor asks with its own special skill cost, 4 for Mimic and 3 for GirlKnight,
            // and with one die for each of its dice.
            Assert.Contains(requests, r => r.Actor.Character.CharacterID == "Mimic" && r.SpecialSkillDiceCost == 4);
            Assert.Contains(requests, r => r.Actor.Character.CharacterID == "GirlKnight" && r.SpecialSkillDiceCost == 3);
            Assert.All(requests, r => Assert.Equal(r.Actor.Character.DiceCount, r.DiceRoll.Count));
            // Once the battle is running, setting a null provider throws.
            Assert.Throws<InvalidOperationException>(() => controller.SetCommandProvider(null));
        }

        /// <summary>
        /// Keeps every request it is asked about and returns false with no command, so that the
        /// test only watches the requests.
        /// </summary>
        private sealed class RecordingProvider : IBattleCommandProvider
        {
            private readonly List<BattleCommandRequest> _requests;
            public RecordingProvider(List<BattleCommandRequest> requests) { _requests = requests; }
            public bool TryGetCommand(BattleCommandRequest request, out BattleCommand command)
            {
                _requests.Add(request);
                command = null;
                return false;
            }
        }
    }
}
