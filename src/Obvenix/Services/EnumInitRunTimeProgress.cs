/*
 * Lists the stages of setting up the runtime environment, from checking the local environment to
 * configuring the runtime.
 */
namespace Obvenix.Services
{
    /// <summary>
    /// 初始化运行环境的进度阶段
    /// </summary>
    public enum EnumInitRunTimeProgress
    {
        START_CHECK_LOCAL_ENV,
        END_CHECK_LOCAL_ENV,
        START_DOWNLOAD_RUNTIME_PACKAGE,
        DOWNLOADING_RUNTIME_PACKAGE,
        END_DOWNLOAD_RUNTIME_PACKAGE,
        START_UNZIP,
        START_CONFIG_RUNTIME,
        END_CONFIG_RUNTIME
    }
}
