/*
 * Numbers the upgrade failure kinds from 1 and the web update error codes from 101, with each
 * later member one higher.
 */
namespace TORREBEX.WPF.Update
{
    /// <summary>
    /// 升级异常类型
    /// </summary>
    public enum UpgradeExceptionType
    {
        T2ConnectionError = 1,
        NoUpdates,
        Exception,
        UserCanceled,
        StartManagerFail,
        SocketError
    }

    /// <summary>
    /// Web更新错误码
    /// </summary>
    public enum ErrorCode
    {
        CancelUpdate = 101,
        StartUpdateManagerFail
    }
}
