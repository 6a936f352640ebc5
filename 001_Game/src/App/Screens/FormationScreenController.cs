/*
 * Every edit takes one path: change the formation held in the save, call Save with a reason tag,
 * then Refresh, which rebuilds all three button lists from scratch. _formation and _slot persist
 * between refreshes and decide which formation and slot the character picks and the remove button
 * write to.
 */
using Game.App.Navigation;
using Game.App.Save;
using Game.App.UI;
using Game.Character;
using UnityEngine;
using UnityEngine.UI;

namespace Game.App.Screens
{
    /// <summary>
    /// Team setup: picks the active formation, fills or empties its three slots from the owned
    /// characters and adds formations, saving each change. Online mode edits the online formations
    /// and is only honoured where the build allows online battles.
    /// </summary>
    public sealed class FormationScreenController : UIScreenBase
    {
        [SerializeField] private DynamicButtonList _formations;
        [SerializeField] private DynamicButtonList _slots;
        [SerializeField] private DynamicButtonList _characters;
        [SerializeField] private Button _add;
        [SerializeField] private Button _remove;
        [SerializeField] private Button _back;
        private bool _online;
        private BattleFormationSaveData _formation;
        private int _slot;

        public override void OnOpened(object payload)
        {
            // Online mode needs both the payload flag and the build's permission; a null payload
            // or one of another type counts as offline.
            _online = (payload as FormationScreenPayload)?.IsOnline == true && DemoBuildRules.CanUseOnlineBattle;
            // Listeners are cleared before adding because OnOpened runs again whenever this screen
            // is uncovered, and would otherwise stack duplicate handlers.
            _add.onClick.RemoveAllListeners(); _add.onClick.AddListener(AddFormation);
            _remove.onClick.RemoveAllListeners(); _remove.onClick.AddListener(() => SetSlot(""));
            _back.onClick.RemoveAllListeners(); _back.onClick.AddListener(() => Flow.Back());
            _formation = _online ? Context.Save.GetActiveOnlineFormation() : Context.Save.GetActiveFormation();
            _slot = 0;
            Refresh();
        }

        private void Refresh()
        {
            _formation.NormalizeSlots(3);
            _formations.Clear();
            foreach (BattleFormationSaveData formation in _online ? Context.Save.Current.OnlineFormations : Context.Save.Current.Formations)
            {
                string id = formation.ID;
                // The arrow appears only when the listed object is the same reference as
                // _formation.
                _formations.Add((formation == _formation ? "▶ " : "") + formation.Name, () => SelectFormation(id), true);
            }
            _slots.Clear();
            for (int i = 0; i < _formation.CharacterInstanceIDs.Count; i++)
            {
                // A for loop shares i across all its lambdas, so without this copy every slot
                // button would select i's final value, the slot count, which is out of range.
                int slot = i;
                // A null from FindOwned makes NameOf return null, so the slot reads (空き).
                string name = NameOf(Context.Save.FindOwned(_formation.CharacterInstanceIDs[i])) ?? "(空き)";
                _slots.Add($"{(i == _slot ? "▶ " : "")}{i + 1}. {name}", () => { _slot = slot; Refresh(); }, true);
            }
            _characters.Clear();
            foreach (OwnedCharacterSaveData owned in Context.Save.Current.OwnedCharacters)
            {
                string instanceID = owned.InstanceID;
                _characters.Add($"{NameOf(owned)}  Lv{owned.Stats.Level}", () => SetSlot(instanceID), true);
            }
        }

        private string NameOf(OwnedCharacterSaveData owned)
        {
            // Falls back to the raw CharacterID when the static data has no entry.
            return owned == null ? null : Context.StaticData.Characters.GetData(owned.CharacterID)?.Name ?? owned.CharacterID;
        }

        private void SelectFormation(string id)
        {
            _formation = Context.Save.GetFormation(id);
            if (_online) Context.Save.Current.ActiveOnlineFormationID = id;
            else Context.Save.Current.ActiveFormationID = id;
            Context.Save.Save("FormationSelected");
            Refresh();
        }

        private void AddFormation()
        {
            // The online formations are capped at three; AddOnlineFormation answers null then.
            BattleFormationSaveData formation = _online ? Context.Save.AddOnlineFormation() : Context.Save.AddFormation();
            // A null result leaves the selection as it was and saves nothing.
            if (formation != null) SelectFormation(formation.ID);
        }

        /// <summary>
        /// A character stands once in a formation (online: one of each kind), so a slot it held
        /// before is emptied. An empty ID empties the selected slot.
        /// </summary>
        private void SetSlot(string instanceID)
        {
            OwnedCharacterSaveData owned = Context.Save.FindOwned(instanceID);
            // Example: slots [A, B, empty] with _slot 2; picking A clears slot 0 and then writes
            // slot 2, giving [empty, B, A]. Online, another instance with A's CharacterID is also
            // cleared.
            for (int i = 0; i < _formation.CharacterInstanceIDs.Count; i++)
            {
                OwnedCharacterSaveData other = Context.Save.FindOwned(_formation.CharacterInstanceIDs[i]);
                // An empty or unknown instanceID finds no owned character, so nothing is cleared
                // and only the selected slot changes.
                if (owned != null && other != null && (other == owned || _online && other.CharacterID == owned.CharacterID)) _formation.CharacterInstanceIDs[i] = "";
            }
            _formation.CharacterInstanceIDs[_slot] = instanceID;
            Context.Save.Save("FormationChanged");
            Refresh();
        }
    }
}
