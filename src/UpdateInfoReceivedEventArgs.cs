/*
 * Carries one WebUpdateInfo received from the server to event subscribers, stored unchanged by the
 * constructor.
 */
using System;
using TORREBEX.Tools;

namespace TORREBEX.WPF.Update
{
    public class UpdateInfoReceivedEventArgs : EventArgs

    {
        public UpdateInfoReceivedEventArgs(WebUpdateInfo updateInfo)
        {
            UpdateInfo = updateInfo;
        }

        public WebUpdateInfo UpdateInfo { get; set; }
    }
}
