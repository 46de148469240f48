/*
 * Holds the message text shown when update information cannot be fetched.
 */
namespace TORREBEX.Tools
{
    /// <summary>
    /// 更新工具的提示文本
    /// </summary>
    internal static class Strings
    {
        public static string AutoUpdater_GetUpdateInfoFail => "获取更新信息失败";
    }
}
