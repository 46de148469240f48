namespace TORREBEX.Update
{
    /// <summary>
    /// XML文件中专用名字
    /// </summary>
    public class ConstNames
    {
        /// <summary>
        /// 本地文件列表文件名
        /// </summary>
        public const string LOCALFILELIST_XML = "localfilelist.xml";
        /// <summary>
        /// FILEINFONODES节点名
        /// </summary>
        public const string FILEINFONODES_XML = "fileinfos";
        /// <summary>
        /// FILEINFONODE节点名
        /// </summary>
        public const string FILEINFONODE_XML = "file";

        /// <summary>
        /// 增量更新请求动作
        /// </summary>
        public const string REQFIELD_ACTION = "UpgradeAction";
        /// <summary>
        /// 用户验证信息数据块
        /// </summary>
        public const string REQFIELD_USERINFO = "UserInfo";
        /// <summary>
        /// 文件数据块片段编号请求参数名
        /// </summary>
        public const string REQFIELD_PIECENO = "PieceNo";
        /// <summary>
        /// 文件名称请求参数名
        /// </summary>
        public const string REQFIELD_FILENAME = "FileName";
        /// <summary>
        /// 文件下载路径请求参数名
        /// </summary>
        public const string REQFIELD_PATH = "Path";
        /// <summary>
        /// 文件数据块偏移请求参数名
        /// </summary>
        public const string REQFIELD_OFFSET = "Offset";
        /// <summary>
        /// 文件数据块大小请求参数名
        /// </summary>
        public const string REQFIELD_SIZE = "Size";

        /// <summary>
        /// 文件数据块响应数据段名称
        /// </summary>
        public const string RESPFIELD_FILEDATA = "FileData";
        /// <summary>
        /// 需要更新的文件列表响应数据段名称
        /// </summary>
        public const string RESPFIELD_UPDATEFILES = "UpdateFiles";
        /// <summary>
        /// 文件数据块下一片段的数据块编号数据段名称
        /// </summary>
        public const string RESPFIELD_NEXTPIECE = "NextPiece";
        /// <summary>
        /// 报错代码响应字段名称
        /// </summary>
        public const string RESPFIELD_ERROR_NO = "error_no";
        /// <summary>
        /// 报错信息响应字段名称
        /// </summary>
        public const string RESPFIELD_ERROR_INFO = "error_info";
        /// <summary>
        /// 文件名
        /// </summary>
        public const string FILEINFO_NAME = "filename";
        /// <summary>
        /// 文件版本
        /// </summary>
        public const string FILEINFO_VERSION = "fileversion";
        /// <summary>
        /// 文件大小
        /// </summary>
        public const string FILEINFO_SIZE = "filesize";
        /// <summary>
        /// 文件MD5
        /// </summary>
        public const string FILEINFO_MD5 = "fileMD5";
    }
}
