/*
 * Chooses whether a path is under persistent data or is absolute.
 */
namespace SimpleGameFramework
{
    /// <summary>
    /// 第1引数で入れるパスがどこに置かれたフォルダなのか
    /// </summary>
    public enum SaveFolderRoot
    {
        PersistentDataPath,
        AbsolutePath,
    }
}
