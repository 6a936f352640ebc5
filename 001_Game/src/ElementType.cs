/*
 * None is 0, followed by seven elements from Fire 1 to Dark 7.
 */
namespace Game
{
    /// <summary>
    /// 属性。
    /// </summary>
    public enum ElementType
    {
        None = 0,
        Fire = 1,
        Water = 2,
        Wind = 3,
        Earth = 4,
        Thunder = 5,
        Light = 6,
        Dark = 7,
    }
}
