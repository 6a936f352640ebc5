namespace SimpleGameFramework
{
    /// <summary>
    /// Save file paths relative to the save folder.
    /// </summary>
    public static class GameSavePaths
    {
        public static string GetSlotSaveFile(int slotIndex)
        {
            return $"Slots/Slot{slotIndex}.dat";
        }
    }
}
