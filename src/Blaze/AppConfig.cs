using System;

namespace Blaze
{
    /// <summary>
    /// 应用配置，读自 StreamingAssets/AppConfig.json
    /// </summary>
    [Serializable]
    public class AppConfig
    {
        /// <summary>
        /// 资源服务器地址
        /// </summary>
        public string res_server;
    }
}
