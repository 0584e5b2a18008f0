namespace PriviRo
{
    /// <summary>
    /// License 本地存储接口
    /// </summary>
    public interface ILicenseStorage
    {
        /// <summary>
        /// 加载授权数据
        /// </summary>
        CachedLicenseData? LoadLicenseData();

        /// <summary>
        /// 保存授权数据
        /// </summary>
        void SaveLicenseData(CachedLicenseData data);

        /// <summary>
        /// 删除授权数据（解绑时调用）
        /// </summary>
        void DeleteLicenseData();
    }
}
