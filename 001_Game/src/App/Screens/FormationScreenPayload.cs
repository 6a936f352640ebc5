/*
 * Immutable payload holding one online flag, set only by the constructor.
 */
namespace Game.App.Screens
{
    public sealed class FormationScreenPayload
    {
        public bool IsOnline { get; }

        public FormationScreenPayload(bool isOnline)
        {
            IsOnline = isOnline;
        }
    }
}
