/*
 * Reads application settings with defaults. The three GetAppSetting overloads read the appSettings
 * section through ConfigurationManager and fall back to the caller's default when a key is missing
 * or empty. GetConfig instead loads the executing assembly's own ".config" file as XML, selects
 * one node by XPath and returns one of its attributes. Its int overload parses that string.
 * Nothing is cached, so every GetConfig call reloads and reparses the file.
 */
using System;
using System.Configuration;
using System.Xml;
using System.Reflection;

namespace TORREBEX.WPF.Update
{
    /// <summary>
    /// 系统运行参数配置
    /// </summary>

    public class AppconfigManager
    {
        /// <summary>
        /// 读取appconfig文件中appSettings的键值
        /// </summary>
        /// <param name="key">键值</param>
        /// <param name="defaultValue">默认值</param>
        /// <returns></returns>
        public static string GetAppSetting(string key, string defaultValue = "")
        {
            // AppSettings yields null for a key that is absent, so both a missing key and an empty
            // value return defaultValue.
            string ret = System.Configuration.ConfigurationManager.AppSettings[key];
            if (string.IsNullOrEmpty(ret))
                ret = defaultValue;
            return ret;
        }
        /// <summary>
        /// 读取appconfig文件中appSettings的键值
        /// </summary>
        /// <param name="key">键值</param>
        /// <param name="defaultValue">默认值</param>
        /// <returns></returns>
        public static bool GetAppSetting(string key, bool defaultValue = false)
        {
            string ret = System.Configuration.ConfigurationManager.AppSettings[key];
            // Only the exact lowercase text "true" gives true; "True" or "1" give false, not the
            // default. The default applies only when the value is missing or empty.
            if (!string.IsNullOrEmpty(ret))
                return ret == "true" ? true : false;
            return defaultValue;
        }

        /// <summary>
        /// 读取appconfig文件中appSettings的键值
        /// </summary>
        /// <param name="key">键值</param>
        /// <param name="defaultValue">默认值</param>
        /// <returns></returns>
        public static int GetAppSetting(string key, int defaultValue = 0)
        {
            int ret = defaultValue;
            string str = System.Configuration.ConfigurationManager.AppSettings[key];
            if (!string.IsNullOrEmpty(str))
            {
                try
                {
                    // Non-numeric or out-of-range text, such as "12a" or "3000000000", throws
                    // here; the empty catch keeps ret at defaultValue.
                    ret = Convert.ToInt32(str);
                }
                catch
                {
                }
            }
            return ret;
        }


        /// <summary>
        /// 读取config配置文件
        /// </summary>
        /// <param name="xmlPath">节点路径</param>
        /// <param name="xmlAttrName">属性名</param>
        /// <param name="defaultValue">默认值</param>
        /// <returns></returns>
        public static string GetConfig(string xmlPath, string xmlAttrName, string defaultValue)
        {
            string ret = defaultValue;

            XmlDocument doc = new XmlDocument();
            // A null resolver stops the loader from fetching external DTDs or entities that the
            // file refers to.
            doc.XmlResolver = null;
            // The path is the assembly's full path plus ".config", so C:\App\Foo.exe gives
            // C:\App\Foo.exe.config. For a DLL this is the DLL's own config file, not the host's.
            string filename = Assembly.GetExecutingAssembly().Location + ".config";
            // A missing file, malformed XML or an invalid XPath expression all end in the empty
            // catch, which returns defaultValue.
            try
            {
                doc.Load(filename);
                XmlNode node = doc.SelectSingleNode(xmlPath);

                if (null != node)
                {
                    if (null != node.Attributes)
                    {
                        XmlAttribute attr = node.Attributes[xmlAttrName];

                        if (null != attr)
                            ret = attr.Value;
                    }
                }
            }
            catch
            {
            }
            return ret;
        }

        /// <summary>
        /// 读取config配置文件
        /// </summary>
        /// <param name="xmlPath">节点路径</param>
        /// <param name="xmlAttrName">属性名</param>
        /// <param name="defaultValue">默认值</param>
        /// <returns></returns>
        public static int GetConfig(string xmlPath, string xmlAttrName, int defaultValue)
        {
            // The default is passed as text, so the not-found path still returns a parseable
            // string. A present but non-numeric attribute fails in Convert and falls back to
            // defaultValue.
            string ret = GetConfig(xmlPath, xmlAttrName, defaultValue.ToString());
            try
            {
                return Convert.ToInt32(ret);
            }
            catch
            {
                return defaultValue;
            }
        }
    }
}
