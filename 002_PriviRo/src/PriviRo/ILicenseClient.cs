using System.Threading.Tasks;

namespace PriviRo
{
    /// <summary>
    /// License 服务客户端接口
    /// </summary>
    public interface ILicenseClient
    {
        /// <summary>
        /// 使用授权码激活
        /// </summary>
        Task<ActivationResponse> ActivateAsync(string key);

        /// <summary>
        /// 使用激活请求（授权码与设备信息）激活
        /// </summary>
        Task<ActivationResponse> ActivateAsync(ActivationRequest request);

        /// <summary>
        /// 刷新授权令牌
        /// </summary>
        Task<RefreshTokenResponse> RefreshAsync(string token);

        /// <summary>
        /// 解绑授权
        /// </summary>
        Task<bool> UnbindAsync(string token);
    }
}
