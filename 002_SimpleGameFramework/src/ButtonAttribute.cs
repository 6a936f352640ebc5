/*
 * Carries a method name, a button label and a fixed argument list. When no label is passed, the
 * method name is used as the label.
 */
using UnityEngine;

namespace SimpleGameFramework
{
    public class ButtonAttribute : PropertyAttribute
    {
        public string methodName;
        public string buttonName;
        public object[] para;

        public ButtonAttribute(
            string methodName,
            string buttonName = null,
            params object[] para)
        {
            this.methodName = methodName;
            this.para = para;

            if (buttonName == null)
                this.buttonName = methodName;
            else
                this.buttonName = buttonName;
        }
    }
}
