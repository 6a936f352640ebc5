/*
 * Lists the saved battle formations as buttons, lets the player pick one, and launches the battle
 * with it. Each time the screen opens, the list is rebuilt from the current save and the saved
 * active formation is preselected. Starting a battle writes the picked formation back as the
 * active one and saves before switching screens.
 */
using System.Collections.Generic;
using Game.App.Navigation;
using Game.App.Save;
using Game.App.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Game.App.Screens
{
    public sealed class FormationSelectScreenController : UIScreenBase
    {
        [SerializeField] private DynamicButtonList _formations;
        [SerializeField] private Text _selected;
        [SerializeField] private Button _start;
        [SerializeField] private Button _back;

        private FormationSelectPayload _payload;
        private BattleFormationSaveData _formation;

        public override void OnOpened(object payload)
        {
            _payload = payload as FormationSelectPayload;
            _start.onClick.AddListener(StartBattle);
            _back.onClick.AddListener(() => Flow.Back(null));
            Refresh();
        }

        private void Refresh()
        {
            _formations.Clear();
            List<BattleFormationSaveData> formations = Context.Save.Current.Formations;
            for (int i = 0; i < formations.Count; i++)
            {
                BattleFormationSaveData formation = formations[i];
                // The loop-local copy gives each button its own formation; clicking only changes
                // the on-screen choice, not the save.
                _formations.Add(formation.Name, () => { _formation = formation; _selected.text = formation.Name; }, true);
            }
            _formation = Context.Save.GetActiveFormation();
            // Placeholder text is shown when no active formation is stored.
            _selected.text = _formation?.Name ?? "編成を選択";
        }

        private void StartBattle()
        {
            // Does nothing unless the payload arrived as the right type and a formation is chosen.
            if (_payload == null || _formation == null) return;
            Context.Save.Current.ActiveFormationID = _formation.ID;
            Context.Save.Save("BattleFormationSelect");
            // Replace is used instead of an open call, so this screen does not stay behind the
            // battle.
            Flow.Replace(GameScreenType.Battle, new BattleLaunchPayload(_payload.Chapter, _payload.Stage, _formation.ID, BattleDifficulty.Take));
        }
    }
}
