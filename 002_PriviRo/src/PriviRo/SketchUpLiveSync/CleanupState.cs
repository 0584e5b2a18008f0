/*
 * Cleanup states, numbered from zero; an unset field reads NotRequired.
 */
namespace PriviRo.SketchUpLiveSync
{
    /// <summary>
    /// 清理状态
    /// </summary>
    public enum CleanupState
    {
        NotRequired,
        PendingRelease,
        Completed,
        Failed
    }
}
