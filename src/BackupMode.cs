namespace TORREBEX.WPF.Update
{
    /// <summary>
    /// 备份模式（配置文件 backupMode 给出数字）
    /// </summary>
    public enum BackupMode
    {
        None = 0,
        Full = 1,
        Increment = 2
    }
}
