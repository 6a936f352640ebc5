using UnityEngine;

namespace Game.App.Navigation
{
    /// <summary>
    /// Base of every screen the flow opens. Context and Flow are set before the first OnOpened.
    /// </summary>
    public abstract class UIScreenBase : MonoBehaviour
    {
        public GameRuntimeContext Context { get; private set; }
        public ScreenFlowController Flow { get; private set; }

        internal void Bind(GameRuntimeContext context, ScreenFlowController flow)
        {
            Context = context;
            Flow = flow;
        }

        /// <summary>
        /// Called each time the screen becomes the top one: when opened, and again when uncovered.
        /// </summary>
        public virtual void OnOpened(object payload)
        {
        }

        /// <summary>
        /// Called each time the screen stops being the top one: before it is covered or removed.
        /// </summary>
        public virtual void OnClosing()
        {
        }
    }
}
