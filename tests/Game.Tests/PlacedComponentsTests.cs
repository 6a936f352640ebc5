// Components placed in the game's views, and those with no place, run through the stand-in's player loop.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Common.Animation;
using Game.App.Screens;
using Game.App.UI;
using Game.Battle;
using Game.Battle.UI.BattleLogUI;
using SimpleGameFramework;
using SimpleGameFramework.Sprite_;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// Each test places a component or opens a view under PlayerDriver and advances time with
    /// "wait", then reads the results straight off Unity objects.
    /// </summary>
    public class PlacedComponentsTests
    {
        /// <summary>
        /// The camera viewport's aspect in pixels, from its rect fractions times the screen size.
        /// For example, at 1280x720 a width of 0.31640625 and height of 1 give 405 / 720 = 0.5625,
        /// that is 9:16.
        /// </summary>
        private static float Aspect(Camera camera) => camera.rect.width * Screen.width / (camera.rect.height * Screen.height);

        [Fact]
        public void TheCameraKeeps9To16WhenTheWindowChanges()
        {
            using var player = new PlayerDriver();
            Camera camera = Camera.main;
            // The window dragged wide: the camera narrows to a centred 9:16 band.
            Screen.SetResolution(1280, 720, FullScreenMode.Windowed);
            player.Run("wait 0.1");
            Assert.Equal(9f / 16f, Aspect(camera), 3);
            // The rect's centre x at 0.5 shows the narrowed band sits in the middle of the window.
            Assert.Equal(0.5f, camera.rect.x + camera.rect.width / 2f, 3);

            // F5 takes the next (9:16) window preset: the camera fills it again.
            Assert.StartsWith("window 540x960", player.Run("key F5", "wait 0.1", "screen"));
            // 540x960 is exactly 9:16, so the camera's rect covers the whole window again.
            Assert.Equal(new Rect(0f, 0f, 1f, 1f), camera.rect);
        }

        [Fact]
        public void ScreensFitTheSafeArea()
        {
            using var player = new PlayerDriver();
            // A notch of 80 px at the top and a 40 px bar at the bottom of the 720x1280 window.
            StandInPlayer.SafeArea = new Rect(0f, 40f, 720f, 1160f);
            player.Run("wait 0.1");
            var title = (RectTransform)Player.Find("Canvas/Title").transform;
            Assert.Equal(new Vector2(0f, 0.03125f), title.anchorMin);
            Assert.Equal(new Vector2(1f, 0.9375f), title.anchorMax);

            player.Run("tap タップしてスタート", "wait 0.5");
            var home = (RectTransform)Player.Find("Canvas/Home").transform;
            // Home gets the same top anchor, and offsetMax is zero, so no padding is added on top
            // of the anchors.
            Assert.Equal(new Vector2(1f, 0.9375f), home.anchorMax);
            Assert.Equal(Vector2.zero, home.offsetMax);
        }

        [Fact]
        public void WithEditPlacementAStageButtonIsDraggedAndDumpedToTheLog()
        {
            using var player = new PlayerDriver();
            // Ticked in the view, as in the inspector.
            var view = Resources.Load<GameObject>("Screens/JapanMap").GetComponent<JapanMapScreenController>();
            // The private flag is set on the loaded prefab before the screen opens, so the view
            // made from it has placement editing on.
            typeof(JapanMapScreenController).GetField("_editPlacement", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(view, true);
            player.FromHome("ステージ", "日本巡礼編");
            // Resetting the zoom fixes the scale at 0.38, so the screen-to-map ratio of the drag
            // is known.
            player.Run("tap 拡大率を戻す");

            // Tokyo at (405, 105); the map shows at scale 0.38, so 38 px on screen are 100 on the map.
            player.Run("drag 東京 38 -19");
            Vector2 tokyo = ((RectTransform)Player.Find("東京").transform).anchoredPosition;
            Assert.Equal(505f, tokyo.x, 2);
            Assert.Equal(55f, tokyo.y, 2);

            // The context menu, which the player can't reach.
            var map = Player.Find("Canvas/JapanMap").GetComponent<JapanMapScreenController>();
            // DumpStagePositions writes Add(stages, id, x, y) lines to the log: Tokyo with its
            // dragged position and Hokkaido unchanged.
            typeof(JapanMapScreenController).GetMethod("DumpStagePositions", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(map, null);
            string log = player.Run("log");
            Assert.Contains("Add(stages, \"Tokyo\", 505f, 55f);", log);
            Assert.Contains("Add(stages, \"Hokkaido\", 520f, 1350f);", log);
        }

        [Fact]
        public void SpriteSheetAnimatorPlaysItsFramesFromTheSharedCache()
        {
            using var player = new PlayerDriver();
            var sheet = new Texture2D { width = 128, height = 64 };
            var animator = new GameObject("Sheet", typeof(SpriteRenderer)).AddComponent<SpriteSheetAnimator>();
            var renderer = animator.GetComponent<SpriteRenderer>();
            animator.IsLoop = false;
            // A 128x64 sheet cut into 4 columns and 2 rows gives 32x32 frames. The test then sees
            // one frame per 0.1 s and a stop on the third frame.
            animator.SetSheet(sheet, 4, 2, 0.1f, 3);
            animator.Play();
            // Asking the cache for the same sheet and grid returns the array the animator drew
            // from, so Assert.Same proves the frames are shared, not cut again.
            Sprite[] frames = SpriteSheetCache.GetOrCreate(sheet, 4, 2, 100f, new Vector2(0.5f, 0.5f));
            Assert.Same(frames[0], renderer.sprite);

            player.Run("wait 0.15");
            Assert.Same(frames[1], renderer.sprite);
            // Frame 1 is the second cell of the top row; texture rects count from the bottom, so
            // its corner is (32, 32).
            Assert.Equal(new Rect(32f, 32f, 32f, 32f), renderer.sprite.rect);
            // Not looping: it stops on the third frame.
            player.Run("wait 0.5");
            Assert.Same(frames[2], renderer.sprite);
            Assert.False(animator.IsPlaying);
        }

        [Fact]
        public void UITextNumberCounterCountsUpToItsTarget()
        {
            using var player = new PlayerDriver();
            var counter = new GameObject("Gold").AddComponent<UITextNumberCounter>();
            Text text = counter.GetComponent<Text>();
            bool done = false;
            // The callback is expected to fire once the shown value reaches the target.
            counter.SetValue(1000, () => done = true);

            player.Run("wait 0.25");
            // Partway through, the value is between the ends and the text shows the same number;
            // by 0.55 s the count has finished at 1000.
            Assert.InRange(counter.CurrentValue, 1, 999);
            Assert.Equal(counter.CurrentValue.ToString(), text.text);
            player.Run("wait 0.3");
            Assert.Equal("1000", text.text);
            Assert.True(done);
        }

        [Fact]
        public void UIRadialRippleAspectControllerGivesItsImageMaterialTheAspectRatio()
        {
            using var player = new PlayerDriver();
            var shared = new Material { name = "Radial Ripple" };
            var image = new GameObject("Ripple", typeof(Image)).GetComponent<Image>();
            image.material = shared;
            // A 200x100 rect gives a width-to-height ratio of 2.
            image.rectTransform.sizeDelta = new Vector2(200f, 100f);
            image.gameObject.AddComponent<UIRadialRippleAspectController>();
            player.Run("wait 0.1");

            // The image ends up with its own material, so the shared one keeps its values.
            Assert.NotSame(shared, image.material);
            // The stand-in's material keeps the values set on it (it has no GetFloat, which the game never calls).
            var floats = (Dictionary<int, float>)typeof(Material).GetField("_floats", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(image.material);
            Assert.Equal(2f, floats[Shader.PropertyToID("_AspectRatio")]);
        }

        [Fact]
        public void RectTransformScrollBounceEffectSlidesInFromItsOffsetAndOutAgainThenDeactivates()
        {
            using var player = new PlayerDriver();
            var panel = new GameObject("Modal", typeof(RectTransform));
            var rect = (RectTransform)panel.transform;
            rect.anchoredPosition = new Vector2(0f, 50f);
            var effect = panel.AddComponent<RectTransformScrollBounceEffect>();
            bool shown = false, hidden = false;

            // Its rest position is taken when it wakes; the show starts 300 below it.
            effect.PlayShow(() => shown = true);
            // PlayShow jumps to the rest position (0, 50) minus 300, that is (0, -250), at once.
            Assert.Equal(new Vector2(0f, -250f), rect.anchoredPosition);
            // The show lasts more than 0.2 s and at most 0.5 s. Its callback fires only at the
            // end, with the panel back at rest.
            player.Run("wait 0.2");
            Assert.False(shown);
            player.Run("wait 0.3");
            Assert.True(shown);
            Assert.Equal(new Vector2(0f, 50f), rect.anchoredPosition);

            // The hide slides back to (0, -250) and deactivates the panel only once it has
            // finished.
            effect.PlayHide(() => hidden = true);
            player.Run("wait 0.2");
            Assert.True(panel.activeSelf);
            player.Run("wait 0.3");
            Assert.True(hidden);
            Assert.False(panel.activeSelf);
            Assert.Equal(new Vector2(0f, -250f), rect.anchoredPosition);
        }

        [Fact]
        public void ABattleEffectPlaysItsSoundAndRemovesItselfWhenItsParticlesStop()
        {
            using var player = new PlayerDriver("Battle/BattleTestView");
            // The test battle's クモ娘 opens with 開幕全力: the Power effect appears on her.
            AutoDestroyWhenParticlesStopped effect = null;
            // Polls in 0.05 s steps, up to 200 of them (10 s), until the battle has spawned the
            // effect.
            for (int i = 0; i < 200 && effect == null; i++)
            {
                player.Run("wait 0.05");
                effect = Object.FindObjectOfType<AutoDestroyWhenParticlesStopped>();
            }
            // The effect is placed under the third enemy's slot.
            Assert.True(effect.transform.IsChildOf(Player.Find("EnemiesArea/Enemy3").transform));

            player.Run("wait 0.05");
            var clip = Resources.Load<AudioClip>("Battle/Effect/PowerSe");
            // One AudioSource is playing the PowerSe clip.
            Assert.Contains(Object.FindObjectsOfType<AudioSource>(), s => s.clip == clip && s.isPlaying);
            // Its particles last 1 s, the battle would remove it at 1.5 s.
            player.Run("wait 0.7");
            // Checked at about 0.75 s and again at about 1.15 s: gone before the battle's 1.5 s,
            // so the effect removed itself when its particles stopped.
            Assert.True(effect != null);
            player.Run("wait 0.4");
            Assert.True(effect == null);
        }

        [Fact]
        public void ACharactersHpColourFollowsItsHp()
        {
            using var player = new PlayerDriver("Battle/BattleTestView");
            // Three seconds let the test battle's view and its status panels finish setting up.
            player.Run("wait 3");
            var controller = Object.FindObjectOfType<BattleSceneController>();
            var knight = controller.Session.PlayerUnits[0].Character;
            Text hp = Player.Find("PartyArea/Player1/CharacterStatus(Clone)/Hp").GetComponent<Text>();
            // At full HP the text is white.
            Assert.Equal(Color.white, hp.color);

            // 94 HP: 44 left is under half, 14 left under a quarter.
            knight.TakeDamage(50);
            // With 94 HP, 44 left is under half, which turns the text orange-yellow; 14 left,
            // under a quarter, turns it red. Healing 80 from 14 reaches 94 again, which turns it
            // white.
            Assert.Equal(new Color(1f, 0.8f, 0f, 1f), hp.color);
            knight.TakeDamage(30);
            Assert.Equal(new Color(1f, 0.2f, 0.2f, 1f), hp.color);
            knight.Heal(80);
            Assert.Equal(Color.white, hp.color);
        }

        [Fact]
        public void BattleLogUITesterAddsItsLinesToTheBattleLog()
        {
            using var player = new PlayerDriver("Battle/BattleTestView");
            player.Run("wait 3");
            var tester = new GameObject("Tester").AddComponent<BattleLogUITester>();
            // The inspector's buttons call the methods they name.
            void Press(string field)
            {
                // The ButtonAttribute on a public field names the private method the inspector
                // button calls; invoking it acts as that press.
                var button = typeof(BattleLogUITester).GetField(field).GetCustomAttribute<ButtonAttribute>();
                typeof(BattleLogUITester).GetMethod(button.methodName, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tester, null);
            }

            Press("SendLogButton");
            // Seeding Random with 0 before the random press fixes which candidate line it sends.
            Random.InitState(0);
            Press("SendRandomLogButton");
            // The newest line comes first: the random candidate, then the free input.
            string[] lines = player.Run("screen").Split('\n').Where(l => l.Contains("BattleLogText(Clone): ")).ToArray();
            Assert.EndsWith("スライムを倒した！", lines[0]);
            Assert.EndsWith("スライムに100ダメージ！", lines[1]);

            Press("ClearAllLogsButton");
            // After a short wait, no BattleLogText(Clone) row is left in the dump.
            Assert.DoesNotContain("BattleLogText(Clone)", player.Run("wait 0.02", "screen"));
        }
    }
}
