using System.Threading.Tasks;
using UnityEngine;

namespace Lib.Basic 
{
    /// <summary>
    /// Generic Load and Exists take paths under Resources without extension; text and binary loads
    /// take absolute paths.
    /// </summary>
    public interface IFileLoader
    {
        /// <summary>
        /// Resourcesから任意のアセットを取得する。
        /// </summary>
        /// <param name="path">Resourcesからのパス(拡張子なし)</param>
        public T Load<T>(string path) where T : Object;

        /// <summary>
        /// Resourcesから任意のアセットを取得する。
        /// </summary>
        /// <param name="path">Resourcesからのパス(拡張子なし)</param>
        public Task<T> LoadAsync<T>(string path) where T : Object;


        /// <summary>
        /// 指定したパスからテキストを取得する。
        /// </summary>
        /// <param name="path">絶対パス</param>
        public string LoadText(string path);

        /// <summary>
        /// 指定したパスからテキストを取得する。
        /// </summary>
        /// <param name="path">絶対パス</param>
        public Task<string> LoadTextAsync(string path);


        /// <summary>
        /// 指定したパスからバイナリを取得する。
        /// </summary>
        /// <param name="path">絶対パス</param>
        public byte[] LoadBinary(string path);

        /// <summary>
        /// 指定したパスからバイナリを取得する。
        /// </summary>
        /// <param name="path">絶対パス</param>
        public Task<byte[]> LoadBinaryAsync(string path);


        /// <summary>
        /// Resourcesから、アセットの存在を確認する。
        /// </summary>
        public bool Exists<T>(string path) where T : Object;

        /// <summary>
        /// Resourcesから、アセットの存在を確認する。
        /// </summary>
        public Task<bool> ExistsAsync<T>(string path) where T : Object;
    }
}
