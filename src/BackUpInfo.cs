namespace TORREBEX.WPF.Update
{
    public class BackUpInfo
    {
        /// <summary>
        /// 默认构造函数
        /// </summary>
        public BackUpInfo()
        {
            // The relative default is resolved against the application base folder when the backup
            // path is built.
            BackupPath = @"..\update\backup";
            // Stays None unless the config sets backupMode, so no backup runs by default.
            BackupMode = TORREBEX.WPF.Update.BackupMode.None;
            BackupFilter = "";
        }

        /// <summary>
        /// 备份路径
        /// </summary>
        public string BackupPath { get; set; }
        /// <summary>
        /// 备份模式
        /// </summary>
        public BackupMode BackupMode { get; set; }
        /// <summary>
        /// 备份过滤路径
        /// </summary>
        public string BackupFilter { get; set; }
        
    }
    /// <summary>
    /// 增量配置
    /// </summary>
    public class IncrementInfo
    {
        /// <summary>
        /// 路径
        /// </summary>
        public string FilePath { get; set; }
        /// <summary>
        /// 文件名
        /// </summary>
        public string FileName { get; set; }
    }
}
