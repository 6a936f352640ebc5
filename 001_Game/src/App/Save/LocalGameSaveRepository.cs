/*
 * Saves and loads GameSaveData through the GameSystem singleton, always in the slot chosen at
 * construction, and returns the framework's success flag.
 */
using SimpleGameFramework;

namespace Game.App.Save
{
    /// <summary>SimpleGameFramework のセーブスロットに保存する既定リポジトリ。</summary>
    public sealed class LocalGameSaveRepository : IGameSaveRepository
    {
        private readonly int _slotIndex;

        public LocalGameSaveRepository(int slotIndex = 0)
        {
            // Defaults to slot 0.
            _slotIndex = slotIndex;
        }

        public bool TryLoad(out GameSaveData data)
        {
            return GameSystem.Instance.TryLoadSlot(_slotIndex, out data);
        }

        public bool Save(GameSaveData data)
        {
            return GameSystem.Instance.SaveSlot(_slotIndex, data);
        }
    }
}
