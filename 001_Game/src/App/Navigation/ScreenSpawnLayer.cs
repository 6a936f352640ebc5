/*
 * Two spawn layers: Canvas is 0 and Scene is 1.
 */
namespace Game.App.Navigation
{
    public enum ScreenSpawnLayer
    {
        Canvas = 0,
        Scene = 1,
    }
}
