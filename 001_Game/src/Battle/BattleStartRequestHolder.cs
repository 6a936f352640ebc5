/*
 * Static single slot that passes one BattleStartRequest between scenes. SetPending stores a
 * request and replaces any earlier one; TryTake returns the request and empties the slot, so a
 * second TryTake returns false until SetPending runs again.
 */
namespace Game.Battle
{
    /// <summary>
    /// プレビューシーンから戦闘シーンへ引き渡す戦闘開始情報を一度だけ保持する静的ホルダー。
    /// </summary>
    public static class BattleStartRequestHolder
    {
        private static BattleStartRequest _pendingRequest;

        public static bool HasPendingRequest => _pendingRequest != null;

        public static void SetPending(BattleStartRequest request)
        {
            _pendingRequest = request ?? throw new System.ArgumentNullException(nameof(request));
        }

        /// <summary>
        /// 保持している戦闘開始情報を取得し、内部参照を消す。
        /// </summary>
        public static bool TryTake(out BattleStartRequest request)
        {
            request = _pendingRequest;
            _pendingRequest = null;
            return request != null;
        }

        public static void Clear()
        {
            _pendingRequest = null;
        }
    }
}
