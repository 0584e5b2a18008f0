namespace PriviRo
{
    /// <summary>
    /// License 类型
    /// </summary>
    public enum LicenseType
    {
        /// <summary>
        /// 试用
        /// </summary>
        Trial,

        /// <summary>
        /// 永久授权
        /// </summary>
        Perpetual,

        /// <summary>
        /// 订阅授权（带到期日）
        /// </summary>
        Subscription
    }

    /// <summary>
    /// License 状态
    /// </summary>
    public enum LicenseStatus
    {
        /// <summary>
        /// 激活状态（可用）
        /// </summary>
        Active,

        /// <summary>
        /// 已过期
        /// </summary>
        Expired,

        /// <summary>
        /// 已解绑/吊销
        /// </summary>
        Revoked,

        /// <summary>
        /// 已暂停
        /// </summary>
        Suspended
    }
}
