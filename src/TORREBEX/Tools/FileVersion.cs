/*
 * Holds the version file's data and the update version list. FileVersion maps to a fileversion
 * root with updatemode and currentversion elements. Serialize writes indented UTF-8 XML through
 * XmlText, and Deserialize turns any parse failure into null. The update mode is written as the
 * enum member's name, so the XML holds those names as text.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using TORREBEX.WPF.Update;

namespace TORREBEX.WPF.Update
{
    /// <summary>
    /// 文件更新模式（与 SharpZipLib 的同名类型区分，放在更新程序的命名空间）
    /// </summary>
    public enum FileUpdateMode
    {
        普通更新模式,
        服务程序更新模式,
        模块更新模式
    }
}

namespace TORREBEX.Tools
{
    /// <summary>
    /// 版本文件（fileversion.xml）
    /// </summary>
    [XmlRoot("fileversion")]
    public class FileVersion
    {
        [XmlElement("updatemode")]
        public FileUpdateMode UpdateMode { get; set; }

        [XmlElement("currentversion")]
        public string CurrentVersion { get; set; }

        public string Serialize()
        {
            return XmlText.Serialize(this);
        }

        /// <summary>
        /// 解析版本文件，无法解析时返回null
        /// </summary>
        public static FileVersion Deserialize(string xml)
        {
            // Every exception is caught, so empty, malformed or wrongly rooted XML all give null,
            // and callers have to check for it.
            try
            {
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
                {
                    return new XmlSerializer(typeof(FileVersion)).Deserialize(stream) as FileVersion;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// 版本更新列表
    /// </summary>
    public class UpdateVersions
    {
        public System.Collections.Generic.List<UpdateVersionInfo> UpdateVersion { get; set; } = new System.Collections.Generic.List<UpdateVersionInfo>();
    }

    public class UpdateVersionInfo
    {
        public string Version { get; set; }

        public string Path { get; set; }

        public bool IsFullPackage { get; set; }

        public bool IsVAlid { get; set; }
    }
}
