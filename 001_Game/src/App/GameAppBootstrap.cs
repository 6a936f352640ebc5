using System.Collections;
using Game.App.Content;
using Game.App.Navigation;
using Game.App.Save;
using Game.Character;
using SimpleGameFramework;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Game.App
{
    /// <summary>
    /// The start, alone in the first scene. Builds the services in the order they need each other,
    /// then opens the Title screen.
    /// </summary>
    public sealed class GameAppBootstrap : MonoBehaviour
    {
        private IEnumerator Start()
        {
            // The main camera, kept at 9:16 whatever shape the window takes.
            new GameObject("Main Camera", typeof(Camera), typeof(AspectRatioLocker)).tag = "MainCamera";
            // From its view, which gives the sound system its mixer; the required components come
            // with it, and its Awake readies the save-load system.
            Instantiate(Resources.Load<GameObject>("GameApp/GameSystem"));

            GameAppConfig config = ScriptableObject.CreateInstance<GameAppConfig>();
            config.ItemCatalog = RuntimeDefaultContentFactory.CreateItemCatalog();
            config.ChapterCatalog = RuntimeDefaultContentFactory.CreateChapterCatalog();
            config.InitialGameData = CreateInitialGameData();

            var staticData = new GameStaticDataService();
            staticData.LoadAndRegister();

            GameSaveService save = gameObject.AddComponent<GameSaveService>();
            save.Initialize(staticData, config.InitialGameData);

            GameRuntimeContext context = gameObject.AddComponent<GameRuntimeContext>();
            ScreenFlowController flow = gameObject.AddComponent<ScreenFlowController>();
            flow.Initialize(context, CreateCanvas());
            context.Initialize(config, staticData, save, flow);

            // The sound system is set up in GameSystem.Start; screens play sound when they open.
            yield return new WaitUntil(() => GameSystem.Instance.IsInitialized);
            flow.Push(GameScreenType.Title, null);
        }

        /// <summary>
        /// Three starters in 編成 1, the items each fusion recipe needs, and Tokyo, where the demo route begins.
        /// </summary>
        private static InitialGameDataConfig CreateInitialGameData()
        {
            InitialGameDataConfig initial = ScriptableObject.CreateInstance<InitialGameDataConfig>();
            foreach (string characterID in new[] { "GirlKnight", "DarkElf", "Slime_Blue" })
            {
                initial.StarterCharacters.Add(new StarterCharacterDefinition
                {
                    CharacterID = characterID,
                    PotentialRank = CharacterPotentialRank.Silver,
                    // No list: each starts with its own InitialSkillIDs.
                    SkillIDs = null,
                });
            }
            initial.StarterItems.Add(new StarterItemDefinition { ItemID = "slime_jelly", Count = 3 });
            initial.StarterItems.Add(new StarterItemDefinition { ItemID = "magic_stone", Count = 2 });
            initial.StarterItems.Add(new StarterItemDefinition { ItemID = "dogonjo_omamori", Count = 1 });
            initial.StarterItems.Add(new StarterItemDefinition { ItemID = "knight_emblem", Count = 1 });
            initial.StarterItems.Add(new StarterItemDefinition { ItemID = "dark_fragment", Count = 1 });
            initial.FirstUnlockedStageID = "Tokyo";
            return initial;
        }

        /// <summary>
        /// The portrait overlay canvas the menu screens open in, and the event system that sends it
        /// pointer events.
        /// </summary>
        private static Transform CreateCanvas()
        {
            GameObject canvasObject = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvasObject.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            CanvasScaler scaler = canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1080f, 1920f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;
            new GameObject("EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));
            return canvasObject.transform;
        }
    }
}
