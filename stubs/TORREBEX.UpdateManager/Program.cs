// Stand-in for the update manager tool (TORREBEX.UpdateManager.exe) that WebFileUpdater.Restart
// and Updater.Restart start by the "manager" setting; the real tool can't be had. It copies the
// downloaded files into the working folder and starts the main program again.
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
            // After a quick comparison the files were replaced in the working folder already.
            if (t2 || arg(6) != "true")
                CopyFiles(arg(1), arg(2));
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
