// Stand-in for the T2 middleware client TORREBEX.Communication (its server can't be had).
// T2DataHandler reads its settings from an INI config file; the "server" it connects to is a
// folder named there (section [fileupdate], key serverpath), served by T2FileUpdater.
using System;
using System.Collections.Generic;
using System.IO;

namespace TORREBEX.Communication
{
    public interface IT2DataHandler : IDisposable
    {
        bool Connected { get; }
        T2FileUpdater FileUpdater { get; }
        T2Configuration Configuration { get; }
        void Connect(string configFile, int timeout);
        string GetConfigItemString(string section, string key);
        T2FileUpdater InitFileUpdater(int timeout);
    }

    public class T2Configuration
    {
        public string UpdateFilterDir { get; set; }
    }

    public static class T2Constants
    {
        /// <summary>Stands for a space inside one argument of the manager's command line.</summary>
        public const string SpaceChar = "?";
        /// <summary>Parts the manager's own arguments from the main program's parameters.</summary>
        public const string Delimiter = "--";
    }

    public class T2DataHandler : IT2DataHandler
    {
        private readonly Dictionary<string, string> _items = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public bool Connected { get; private set; }
        public T2FileUpdater FileUpdater { get; private set; }
        public T2Configuration Configuration { get; } = new T2Configuration();

        public void Connect(string configFile, int timeout)
        {
            if (!File.Exists(configFile))
                throw new T2CommunicationException(-1, "config file not found: " + configFile);
            string section = "";
            foreach (var raw in File.ReadAllLines(configFile))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (line.Contains("=") && !line.StartsWith(";"))
                {
                    int eq = line.IndexOf('=');
                    _items[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            if (!Directory.Exists(GetConfigItemString("fileupdate", "serverpath")))
                throw new T2CommunicationException(-2, "server not reachable: " + GetConfigItemString("fileupdate", "serverpath"));
            Configuration.UpdateFilterDir = GetConfigItemString("fileupdate", "filterdir");
            Connected = true;
        }

        public string GetConfigItemString(string section, string key)
        {
            string value;
            return _items.TryGetValue(section + "." + key, out value) ? value : "";
        }

        public T2FileUpdater InitFileUpdater(int timeout)
        {
            if (!Connected)
                throw new T2FileUpdateException(-1, "not connected");
            FileUpdater = new T2FileUpdater(GetConfigItemString("fileupdate", "serverpath"),
                GetConfigItemString("fileupdate", "scanpath"), GetConfigItemString("fileupdate", "savepath"),
                Configuration.UpdateFilterDir, GetConfigItemString("fileupdate", "deletelist"));
            return FileUpdater;
        }

        public void Dispose()
        {
            Connected = false;
        }
    }

    public class T2CommunicationException : Exception
    {
        public T2CommunicationException(int errorNo, string errorInfo) : base(errorInfo)
        {
            ErrorNo = errorNo;
        }

        public int ErrorNo { get; }

        public string ToShortString()
        {
            return string.Format("[{0}] {1}", ErrorNo, Message);
        }
    }

    public class T2FileUpdateException : T2CommunicationException
    {
        public T2FileUpdateException(int errorNo, string errorInfo) : base(errorNo, errorInfo) { }
    }
}
