/*
 * Lists running processes with their main module name and executable path, and looks one up by id
 * in such a list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace TORREBEX.Tools
{
    public class UcfProcessInfo
    {
        public int ProcessId { get; set; }

        public string ProcessName { get; set; }

        public string ExePath { get; set; }
    }

    public static class ProcessHelper
    {
        /// <summary>
        /// 列出可读取主模块的进程及其程序路径
        /// </summary>
        public static List<UcfProcessInfo> GetProcessInfos()
        {
            var list = new List<UcfProcessInfo>();
            foreach (var process in Process.GetProcesses())
            {
                // Reading MainModule can throw for protected or exited processes, or for processes
                // of another bitness, and those are skipped silently.
                try
                {
                    list.Add(new UcfProcessInfo { ProcessId = process.Id, ProcessName = process.MainModule.ModuleName, ExePath = process.MainModule.FileName });
                }
                catch (Exception)
                {
                }
            }
            return list;
        }

        public static UcfProcessInfo FindProcessInfo(List<UcfProcessInfo> list, int id)
        {
            // Returns null when no entry has the id.
            return list.FirstOrDefault(p => p.ProcessId == id);
        }
    }
}
