// Stand-in for the update manager tool (TORREBEX.UpdateManager.exe) that WebFileUpdater.Restart
// and Updater.Restart start by the "manager" setting; the real tool can't be had. It waits for the
// updater to end, copies the downloaded files into the working folder, deletes the files named in
// UCF_LaterDeleteFilelist.dat (current folder) and that list, empties the download folder and
// starts the main program again.
//   web: language downloadPath workingPath mainExe logDir versionPath quickComparison parameters [backupPath]
//        ("?" stands for a space)
//   T2:  language savePath scanPath mainExe logDir -- parameters...
//        (T2Constants.SpaceChar stands for a space in the paths)
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using TORREBEX.Communication;

namespace TORREBEX.UpdateManager
{
    public static class Program
    {
        private const string UpdaterProcessName = "TORREBEX.WPF.UpdateManager";

        private const string LaterDeleteList = "UCF_LaterDeleteFilelist.dat";

        private static readonly string[] DownloadManifests = { "filelist.xml", "fileversion.xml", "fileversion_old.xml", "ucf_update_filelist.xml" };

        public static int Main(string[] args)
        {
            if (args.Length < 5)
            {
                Console.Error.WriteLine("usage: language downloadPath workingPath mainExe logDir ...");
                return 1;
            }
            bool t2 = args.Length > 5 && args[5] == T2Constants.Delimiter;
            Func<int, string> arg = i => args.Length > i ? args[i].Replace(t2 ? T2Constants.SpaceChar : "?", " ") : "";
            string parameters = t2 ? string.Join(" ", args.Skip(6)) : arg(7);
            // An update may replace the updater's own files.
            foreach (var updater in Process.GetProcessesByName(UpdaterProcessName))
                updater.WaitForExit();
            // After a quick comparison the files were replaced in the working folder already,
            // which is then the download folder too.
            bool copy = t2 || arg(6) != "true";
            if (copy)
                CopyFiles(arg(1), arg(2));
            if (File.Exists(LaterDeleteList))
            {
                foreach (var file in File.ReadAllLines(LaterDeleteList).Where(l => l.Length > 0).Select(l => Path.Combine(arg(2), l)))
                    if (File.Exists(file))
                        File.Delete(file);
                File.SetAttributes(LaterDeleteList, FileAttributes.Normal);
                File.Delete(LaterDeleteList);
            }
            if (copy)
            {
                Directory.Delete(arg(1), true);
                Directory.CreateDirectory(arg(1));
            }
            var start = new ProcessStartInfo(arg(3)) { UseShellExecute = false };
            if (parameters.Length > 0 && parameters != "null")
                start.Arguments = parameters;
            Process.Start(start);
            return 0;
        }

        private static void CopyFiles(string from, string to)
        {
            string root = Path.GetFullPath(from).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (var file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
            {
                string relative = file.Substring(root.Length);
                if (DownloadManifests.Contains(relative, StringComparer.OrdinalIgnoreCase))
                    continue;
                string target = Path.Combine(to, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }
    }
}
