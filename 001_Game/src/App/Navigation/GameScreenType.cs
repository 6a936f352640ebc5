/*
 * Screen identifiers with explicit values from Title 0 to Battle 12. A new screen should take an
 * unused number rather than rely on its position in the list.
 */
namespace Game.App.Navigation
{
    /// <summary>
    /// アプリ画面識別子。
    /// </summary>
    public enum GameScreenType
    {
        Title = 0,
        Home = 1,
        RouteSelect = 2,
        JapanMap = 3,
        OwnedCharacters = 4,
        Formation = 5,
        Inventory = 6,
        Fusion = 7,
        Encyclopedia = 8,
        OnlineBattle = 9,
        Settings = 10,
        FormationSelect = 11,
        Battle = 12,
    }
}
