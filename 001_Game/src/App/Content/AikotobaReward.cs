namespace Game.App.Content
{
    /// <summary>
    /// One reward of an aikotoba code: Count of the item or character RewardID.
    /// </summary>
    public sealed class AikotobaReward
    {
        public AikotobaRewardType Type { get; }
        public string RewardID { get; }
        public int Count { get; }

        public AikotobaReward(AikotobaRewardType type, string rewardID, int count)
        {
            Type = type;
            RewardID = rewardID;
            Count = count;
        }
    }
}
