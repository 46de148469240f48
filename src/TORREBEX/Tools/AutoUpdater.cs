/*
 * Fetches optional module and subsystem lists from the update server and prunes the download
 * folder before the manager copies from it. A module list is XML under a modules root, with one
 * module element per entry holding a path as text. ClearUnnecessaryFiles first removes each listed
 * file's companion zip package. Unless quick comparison is on, it then removes every file in the
 * tree that is neither listed nor a known manifest at the top of the folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Serialization;

namespace TORREBEX.Tools
{
    /// <summary>
    /// 模块列表：每个模块是服务器上的一个文件夹（合并列表时是一个文件列表）
    /// </summary>
    [XmlRoot("modules")]
    public class ModuleList
    {
        [XmlElement("module")]
        public List<ModuleInfo> Modules { get; set; } = new List<ModuleInfo>();
    }

    public class ModuleInfo
    {
        [XmlText]
        public string Path { get; set; }
    }

    public static class AutoUpdater
    {
        /// <summary>
        /// 模块化文件列表
        /// </summary>
        public const string ModuleListFile = "modulelist.xml";
        /// <summary>
        /// 子系统文件列表
        /// </summary>
        public const string SubSystemListFile = "subsystemlist.xml";

        /// <summary>
        /// These names are kept only directly under the download folder; files with these names in
        /// subfolders are still deleted.
        /// </summary>
        private static readonly string[] DownloadManifests = { "filelist.xml", "fileversion.xml", "fileversion_old.xml", "ucf_update_filelist.xml" };

        /// <summary>
        /// Returns the parsed list, or null when the download fails with a WebException.
        /// </summary>
        public static ModuleList IsHasFileModuleList(string server)
        {
            return GetModuleList(server, ModuleListFile);
        }

        public static ModuleList IsHasSubSystemListFile(string server)
        {
            return GetModuleList(server, SubSystemListFile);
        }

        /// <summary>
        /// 服务器上没有该列表时返回null
        /// </summary>
        private static ModuleList GetModuleList(string server, string listFile)
        {
            try
            {
                // Only WebException is caught; malformed XML makes Deserialize throw
                // InvalidOperationException to the caller. A trailing slash on server is trimmed,
                // so up/ gives up/modulelist.xml, not up//modulelist.xml.
                using (var web = new WebClientEx())
                using (var stream = new MemoryStream(web.DownloadData(server.TrimEnd('/') + "/" + listFile)))
                {
                    return new XmlSerializer(typeof(ModuleList)).Deserialize(stream) as ModuleList;
                }
            }
            catch (WebException)
            {
                return null;
            }
        }

        public static void SetNormalAttribute(string path)
        {
            // Clearing read-only and other attributes lets File.Delete succeed on read-only files;
            // a missing file is skipped.
            if (File.Exists(path))
                File.SetAttributes(path, FileAttributes.Normal);
        }

        /// <summary>
        /// 清除下载目录中管理程序不应拷贝的文件：压缩包，以及（非快速比较时）列表之外的文件
        /// </summary>
        public static void ClearUnnecessaryFiles(WebUpdateInfo info, string downloadPath, bool isQuickComparison)
        {
            foreach (var file in info.Files)
            {
                // For example, FilePath bin\ and FileName a.dll give the package path
                // downloadPath\bin\a.dll followed by the package suffix.
                var package = Path.Combine(downloadPath, file.FilePath, file.FileName + ".a5bd49ae.zip");
                if (File.Exists(package))
                {
                    SetNormalAttribute(package);
                    File.Delete(package);
                }
            }
            // Quick comparison skips pruning, and a missing folder has nothing to prune.
            if (isQuickComparison || !Directory.Exists(downloadPath))
                return;
            // Paths are normalized with GetFullPath and compared ignoring case, so bin\a.dll and
            // BIN\A.DLL count as the same file.
            var keep = new HashSet<string>(info.Files.Select(f => Path.Combine(downloadPath, f.FilePath, f.FileName))
                .Concat(DownloadManifests.Select(m => Path.Combine(downloadPath, m))).Select(Path.GetFullPath), System.StringComparer.OrdinalIgnoreCase);
            // Files in subfolders are checked too; the folders themselves are left in place even
            // when emptied.
            foreach (var file in Directory.GetFiles(downloadPath, "*", SearchOption.AllDirectories))
            {
                if (keep.Contains(Path.GetFullPath(file)))
                    continue;
                SetNormalAttribute(file);
                File.Delete(file);
            }
        }
    }
}
