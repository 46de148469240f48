/*
 * Maps the server's file list XML onto objects and writes it back as indented UTF-8 text. The root
 * name and several attribute names come from ConstNames, and the rest are given here. Each file
 * entry carries its id, name, local and server folders, size, time stamps, digests, status and
 * compression flag. XmlText serializes any object through an XmlWriter over a memory stream and
 * returns the bytes as a string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using TORREBEX.Update;

namespace TORREBEX.Tools
{
    /// <summary>
    /// 服务器端文件列表（filelist.xml）
    /// </summary>
    [XmlRoot(ConstNames.FILEINFONODES_XML)]
    public class WebUpdateInfo
    {
        /// <summary>
        /// 文件摘要算法：MD5（默认）或 SM3
        /// </summary>
        [XmlAttribute("digestalgorithm")]
        public string DigestAlgorithm { get; set; }

        /// <summary>
        /// 更新公告
        /// </summary>
        [XmlElement("updatenotice")]
        public string UpdateNotice { get; set; }

        /// <summary>
        /// Entries appear as repeated elements directly under the root, without a wrapping list
        /// element.
        /// </summary>
        [XmlElement(ConstNames.FILEINFONODE_XML)]
        public List<WebUpdateFileInfo> Files { get; set; } = new List<WebUpdateFileInfo>();

        public string Serialize()
        {
            return XmlText.Serialize(this);
        }
    }

    /// <summary>
    /// 文件状态
    /// </summary>
    public enum FileStatus
    {
        Normal,
        New,
        Removed
    }

    /// <summary>
    /// 服务器端文件信息
    /// </summary>
    public class WebUpdateFileInfo
    {
        [XmlAttribute("fileid")]
        public int FileId { get; set; }

        [XmlAttribute(ConstNames.FILEINFO_NAME)]
        public string FileName { get; set; }

        /// <summary>
        /// 相对工作目录的文件夹，如 bin\
        /// </summary>
        [XmlAttribute("filepath")]
        public string FilePath { get; set; } = "";

        /// <summary>
        /// 服务器上的文件夹，如 .\bin
        /// </summary>
        [XmlAttribute("subpath")]
        public string SubPath { get; set; } = ".\\";

        [XmlAttribute(ConstNames.FILEINFO_SIZE)]
        public long FileSize { get; set; }

        [XmlAttribute("filetime")]
        public string FileTime { get; set; }

        [XmlAttribute(ConstNames.FILEINFO_VERSION)]
        public string FileVersion { get; set; }

        [XmlAttribute(ConstNames.FILEINFO_MD5)]
        public string FileMd5 { get; set; }

        [XmlAttribute("fileSM3")]
        public string FileSm3 { get; set; }

        /// <summary>
        /// Status is written as the enum name and stays Normal when the attribute is absent.
        /// </summary>
        [XmlAttribute("status")]
        public FileStatus Status { get; set; }

        [XmlAttribute("compressed")]
        public bool Compressed { get; set; }

        /// <summary>
        /// These DateTime attributes have to be in xsd:dateTime form, or deserialization fails.
        /// </summary>
        [XmlAttribute("creationtime")]
        public DateTime CreationTime { get; set; }

        [XmlAttribute("lastaccesstime")]
        public DateTime LastAccessTime { get; set; }

        [XmlAttribute("lastwritetime")]
        public DateTime LastWriteTime { get; set; }
    }

    /// <summary>
    /// XML序列化为UTF-8文本
    /// </summary>
    internal static class XmlText
    {
        public static string Serialize(object value)
        {
            using (var stream = new MemoryStream())
            {
                // The writer is disposed before ToArray so its buffered output is flushed;
                // UTF8Encoding(false) keeps a byte-order mark out of the returned string.
                using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true }))
                {
                    new XmlSerializer(value.GetType()).Serialize(writer, value);
                }
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }
}
