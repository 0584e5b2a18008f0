/*
 * Three-way process liveness; Unknown stands apart from both Alive and NotAlive.
 */
namespace PriviRo.SketchUpLiveSync
{
    /// <summary>
    /// 进程存活状态
    /// </summary>
    public enum ProcessLiveness
    {
        Alive,
        NotAlive,
        Unknown
    }
}
