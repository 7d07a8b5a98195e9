using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Constants;
using Newtonsoft.Json.Linq;
using JalrenorUI.Communication;
using JalrenorUI.Log;

namespace JalrenorUI.ClipboardAuditing
{
    /// <summary>
    /// A hidden form on the clipboard thread. It polls the clipboard, and each new copy of files
    /// goes to JalrenorUIMain.ShowNotifyUser with the copied paths as CopyContent. Where the
    /// file-drop list is empty, text lines that are Windows paths count as copied files.
    /// </summary>
    public class ClipboardForm : Form
    {
        private static readonly Regex WindowsPath = new Regex(@"^(\\\\|[A-Za-z]:\\)");
        private readonly Timer clipboardTimer = new Timer();
        private string lastCopy = null;

        public ClipboardForm()
        {
            CreateHandle();
            lastCopy = string.Join("\n", CopiedFiles());
            clipboardTimer.Interval = 500;
            clipboardTimer.Tick += OnClipboardTimer;
            clipboardTimer.Start();
        }

        private static List<string> CopiedFiles()
        {
            List<string> files = new List<string>();
            // Mono reports a file-drop list for plain text too, and then hands back none.
            if (Clipboard.ContainsFileDropList() && Clipboard.GetFileDropList() != null)
            {
                foreach (string file in Clipboard.GetFileDropList())
                {
                    files.Add(file);
                }
            }
            if (files.Count == 0 && Clipboard.ContainsText())
            {
                foreach (string line in Clipboard.GetText().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (WindowsPath.IsMatch(line.Trim()))
                    {
                        files.Add(line.Trim());
                    }
                }
            }
            return files;
        }

        private void OnClipboardTimer(object sender, EventArgs e)
        {
            try
            {
                List<string> files = CopiedFiles();
                string copy = string.Join("\n", files);
                if (files.Count == 0 || copy == lastCopy)
                {
                    lastCopy = copy;
                    return;
                }
                lastCopy = copy;
                Logger.JalrenorUI.InfoFormat("Files copied: {0}", copy);
                Hashtable eventMap = new Hashtable();
                eventMap["CopyContent"] = new JArray(files).ToString();
                // The dialogs the copy may raise run on this thread, so polling waits for them.
                clipboardTimer.Stop();
                JalrenorUIMain.ShowNotifyUser(eventMap);
            }
            catch (Exception ex)
            {
                Logger.JalrenorUI.ErrorFormat("Exception in clipboard check: {0}", ex);
            }
            finally
            {
                clipboardTimer.Start();
            }
        }

        /// <summary>
        /// Clears the clipboard when the copy was blocked and the policy clears data, then reports
        /// the copy to the agent.
        /// </summary>
        public void SendClipboardCopyInformation(bool clearData, bool isBlocked, Hashtable eventMap)
        {
            try
            {
                if (clearData && isBlocked)
                {
                    Invoke(new Action(() =>
                    {
                        Clipboard.Clear();
                        lastCopy = "";
                    }));
                }
                IpcMessengerChannel.IpcChannel.SendMessage("FAPAgent", Utility.JsonAPI.HashtableToJsonString(eventMap), IpcNotifType.DB_ACTION, IpcMessageType.AsyncStringMessage);
            }
            catch (Exception ex)
            {
                Logger.JalrenorUI.ErrorFormat("Exception in SendClipboardCopyInformation: {0}", ex);
            }
        }
    }
}
