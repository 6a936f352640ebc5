/*
 * Implements IFileLoader from two sources: assets come through Resources, with paths relative to a
 * Resources folder, while text and bytes are read from the file system. The asset methods named
 * Async run synchronously and hand back an already completed task.
 */
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

namespace Lib.Basic
{
    /// <summary>
    /// Loads assets through Resources, and text and binaries from files at absolute paths.
    /// </summary>
    public sealed class ResourcesFileLoader : IFileLoader
    {
        public T Load<T>(string path) where T : Object
        {
            return Resources.Load<T>(path);
        }

        public Task<T> LoadAsync<T>(string path) where T : Object
        {
            return Task.FromResult(Load<T>(path));
        }

        public string LoadText(string path)
        {
            return File.ReadAllText(path);
        }

        public Task<string> LoadTextAsync(string path)
        {
            return File.ReadAllTextAsync(path);
        }

        public byte[] LoadBinary(string path)
        {
            return File.ReadAllBytes(path);
        }

        public Task<byte[]> LoadBinaryAsync(string path)
        {
            return File.ReadAllBytesAsync(path);
        }

        public bool Exists<T>(string path) where T : Object
        {
            // Loads the whole asset only to test it; an asset of another type at that path gives
            // false.
            return Load<T>(path) != null;
        }

        public Task<bool> ExistsAsync<T>(string path) where T : Object
        {
            return Task.FromResult(Exists<T>(path));
        }
    }
}
