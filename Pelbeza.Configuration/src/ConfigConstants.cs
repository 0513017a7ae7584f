namespace Pelbeza.Configuration
{
    /// <summary>
    /// 配置项中用到的常量，文件名和文件夹名等的缺省值在这里定义
    /// </summary>
    public class ConfigConstants
    {
        /// <summary>
        /// 缺省的 Welrolia 目录
        /// </summary>
        public const string WelroliaRootDir = @"Welrolia";
    }
}
