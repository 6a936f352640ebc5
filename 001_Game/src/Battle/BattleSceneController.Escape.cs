/*
 * Finds or builds the escape button component for the battle scene. ResolveEscapeButtonUI keeps an
 * already configured _escapeButtonUI, else takes the first configured BattleEscapeButtonUI among
 * the children, inactive ones included, and only as a last resort wraps a plain Button found by
 * name. If nothing is found, _escapeButtonUI is left as it was.
 */
using Game.Battle.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Game.Battle
{
    public partial class BattleSceneController
    {
        private void ResolveEscapeButtonUI()
        {
            if (_escapeButtonUI != null && _escapeButtonUI.IsConfigured)
            {
                return;
            }

            BattleEscapeButtonUI[] escapeButtons =
                GetComponentsInChildren<BattleEscapeButtonUI>(true);

            for (int index = 0; index < escapeButtons.Length; index++)
            {
                BattleEscapeButtonUI candidate = escapeButtons[index];

                if (candidate == null ||
                    !candidate.IsConfigured)
                {
                    continue;
                }

                _escapeButtonUI = candidate;
                return;
            }

            Button existingButton = FindExistingEscapeButton();

            if (existingButton == null)
            {
                return;
            }

            _escapeButtonUI =
                BattleEscapeButtonUI.AttachToExistingButton(
                    transform,
                    existingButton);
        }

        private Button FindExistingEscapeButton()
        {
            Button[] buttons =
                GetComponentsInChildren<Button>(true);

            for (int index = 0; index < buttons.Length; index++)
            {
                if (buttons[index] != null &&
                    buttons[index].name == "Button_Escape")
                {
                    return buttons[index];
                }
            }

            // This second pass runs only after the whole list has been searched for Button_Escape,
            // so that name wins over Open or EscapeButton regardless of hierarchy order.
            for (int index = 0; index < buttons.Length; index++)
            {
                if (buttons[index] == null)
                {
                    continue;
                }

                string buttonName = buttons[index].name;

                if (buttonName == "Open" ||
                    buttonName == "EscapeButton")
                {
                    return buttons[index];
                }
            }

            return null;
        }
    }
}
