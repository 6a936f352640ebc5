/*
 * Chooses which transform property a shake moves: position, rotation, scale or anchored position.
 */
namespace SimpleGameFramework
{
    /// <summary>
    /// transformのどこをシェイクするか
    /// </summary>
    public enum ShakeTargetType
    {
        LocalPosition,
        LocalRotation,
        LocalScale,
        AnchoredPosition,
    }
}
