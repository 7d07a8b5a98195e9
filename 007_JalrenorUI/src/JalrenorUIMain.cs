/*
 * Starts the clipboard UI process and connects the IPC, drive-tracking and prompt-policy parts.
 * Main records its ids, opens the IPC channel, starts the drive watchers, and runs the clipboard
 * form on its own STA thread. It then announces itself to "FAPAgent". Agent configuration arrives
 * through IpcMessengerChannel into SetNotifyUserConfigurationForClipboard, which rebuilds
 * PromptUserProfile and sets ClearData. Each copy event map passed to ShowNotifyUser is classified
 * as local or network, checked against the profile, and handed to the form on a new STA thread if
 * auditing is on. The static constructor adds a resolver that loads dependencies from a lib folder
 * chosen by runtime version.
 */
using System;
using System.Threading;
using System.IO;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Utility;
using Utility.Ipc;
using Utility.Ipc.Messages;
using Utility.Ipc.Guids;
using Utility.Ipc.Dispatchers;
using Utility.Ipc.Receivers;
using Constants;
using Newtonsoft.Json.Linq;
using JalrenorUI.Communication;
using JalrenorUI.Log;
using JalrenorUI.ClipboardAuditing;
using JalrenorUI.NotificationForms;



namespace JalrenorUI
{
    internal static class JalrenorUIMain
    {
        #region -------------- Attributes ---------------

        public static string VersionNumber = "6.0.5.2";
        public static int JalrenorUIProcessId = 0;
        public static int JalrenorUISessionId = 0;
        public static ClipboardForm clipboardForm = null;

        private static readonly object clearDataLock = new object();
        /// <summary>
        /// Becomes true when either method ID is above 1 after a configuration update, and is
        /// passed to the form with each copy event.
        /// </summary>
        private static bool clearData = false;
        public static bool ClearData
        {
            get
            {
                lock (clearDataLock)
                {
                    return clearData;
                }
            }
            set
            {
                lock (clearDataLock)
                {
                    clearData = value;
                }
            }
        }
        #endregion -------------- Attributes ---------------

        #region -------------- Methods -----------------

        static JalrenorUIMain()
        {
            // The static constructor runs before Main's body, so the handler is registered before
            // dependent assemblies are needed.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolveHandler);
        }

        private static Assembly AssemblyResolveHandler(object sender, System.ResolveEventArgs args)
        {
            int dotNetFWVersion = 2;
            if (Environment.Version.Major >= 4)
            {
                dotNetFWVersion = 4;
            }
            else if (Environment.Version.Major < 4)
            {
                dotNetFWVersion = 2;
            }

            // For example, on runtime 4.x this becomes "..\lib\Net4.0\"; below 4 it becomes
            // "..\lib\Net2.0\".
            string directoryForDll = @"..\lib\Net" + dotNetFWVersion + ".0\\";

            // For example, "log4net, Version=..., Culture=neutral" gives "log4net", which is
            // looked up as BaseDirectory + "..\lib\Net4.0\log4net.dll".
            string appAssemblyname = args.Name.Split(',')[0];
            string appAssemblyFullpath = AppDomain.CurrentDomain.BaseDirectory + directoryForDll + appAssemblyname + ".dll";

            Assembly answer = null;
            if (File.Exists(appAssemblyFullpath))
            {
                Console.WriteLine("\nLoading {0} DLL", args.Name);
                answer = System.Reflection.Assembly.LoadFrom(appAssemblyFullpath);
                Console.WriteLine("\nLoaded {0} DLL successfully!\n", args.Name);
            }
            else
            {
                Console.WriteLine("\nFile {0} not found\n", args.Name);
            }

            // Returning null lets the runtime report the load failure as usual.
            return answer;
        }

        /// <summary> 
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            try
            {
                // If another JalrenorUI process already runs in this session, this new one kills
                // itself, so the older instance keeps the session.
                Process currentProcess = Process.GetCurrentProcess();
                var processes = Process.GetProcessesByName("JalrenorUI");
                foreach (var process in processes)
                {
                    if (currentProcess.SessionId == process.SessionId && currentProcess.Id != process.Id)
                    {
                        currentProcess.Kill();
                    }
                }
                JalrenorUIProcessId = currentProcess.Id;
                JalrenorUISessionId = currentProcess.SessionId;
                Logger.Initialize();
                // This must precede SendClipboardInformation, whose thread reads IpcChannel and
                // would get null otherwise.
                IpcMessengerChannel.Initialize(JalrenorUIProcessId);
                DriveUtil.NotifyPluginPlugOut();
                // The clipboard thread is a foreground thread, so the process keeps running on its
                // message loop after Main returns.
                StartClipboardMonitor();
                SendClipboardInformation();
                Logger.JalrenorUI.InfoFormat("Current JalrenorUI process id is {0} for session id {1}", JalrenorUIProcessId, JalrenorUISessionId);
            }
            catch (System.Exception Ex)
            {
                Logger.JalrenorUI.InfoFormat("Exception in JalrenorUI Main {0}", Ex);
            }
        }
        private static void SendClipboardInformation()
        {
            JObject clipboardObject = new JObject();
            clipboardObject.Add(new JProperty("SessionID", JalrenorUISessionId));
            clipboardObject.Add(new JProperty("ProcessID", JalrenorUIProcessId));
            // The send runs on its own thread so Main does not wait on dispatch, and the result is
            // ignored. The JSON looks like {"SessionID": 1, "ProcessID": 4321}.
            Thread sendThread = new Thread(() =>
            {
                IpcMessengerChannel.IpcChannel.SendMessage("FAPAgent", clipboardObject.ToString(), IpcNotifType.NEW_UI_PROCESS, IpcMessageType.AsyncStringMessage);
            });
            sendThread.Start();
        }
        /// <summary>
        /// Invoked when Agent calls a function to deliver notify user configuration
        /// to be implemented on clipboard copy and paste
        /// </summary>
        /// <param name="msgString"></param>
        public static void SetNotifyUserConfigurationForClipboard(string msgString)
        {
            try
            {
                Logger.JalrenorUI.InfoFormat( "Updating notify user configuration" );
                if (msgString != null)
                {
                    // ClearData is reset before the profile is rebuilt, so a stricter earlier
                    // configuration does not carry over.
                    ClearData = false;
                    List<string> promptConfigList = JsonAPI.JsonArrayToStringList(msgString);

                    // Reinitializing PromptUserProfile every time Notify User config is received
                    // Once received firstly all profiles need to be initialized.
                    PromptUserProfile.IsInitialized=false;
                    // Defaults are restored before merging entries. SetPromptUserProfile only
                    // raises method IDs and only turns IsAuditingEnabled from true to false, so
                    // stale values would survive otherwise.
                    lock (PromptUserProfile.promptUserLock)
                    {
                        PromptUserProfile.IsAuditingEnabled = true;
                        PromptUserProfile.LocalMethodID = 0;
                        PromptUserProfile.NetworkMethodID = 0;
                    }

                    foreach (string promptConfigMsg in promptConfigList)
                    {
                        // Each entry is merged in turn; the ranking inside SetPromptUserProfile
                        // decides which method wins, not the entry order.
                        PromptUserProfile.SetPromptUserProfile(JsonAPI.JsonToHashtable(promptConfigMsg));
                    }

                    lock (PromptUserProfile.promptUserLock)
                    {
                        // For example, a local method of 2 or 3 sets ClearData to true; 0 or 1 on
                        // both sides leaves it false.
                        if (PromptUserProfile.LocalMethodID > 1 || PromptUserProfile.NetworkMethodID > 1)
                        {
                            ClearData = true;
                        }
                    }
                }
            }
            catch (System.Exception Ex)
            {
                Logger.JalrenorUI.InfoFormat("Exception in SetNotifyUserConfigurationForClipboard: {0}", Ex);
            }
        }
  
        /// <summary>
        /// Thread to create clipboard form and run until plugin is done processing
        /// All clipboard events are received on clipboard form
        /// </summary>
        private static void StartClipboardMonitor()
        {
            Thread clipboardThread = new Thread(ClipboardFormThread);
            // Windows Forms and clipboard access need a single-threaded apartment.
            clipboardThread.SetApartmentState(ApartmentState.STA);
            clipboardThread.Start();
        }

        /// <summary>
        /// Mandatory object to receive clipboard events
        /// </summary>
        [STAThread]
        private static void ClipboardFormThread()
        {
            clipboardForm = new ClipboardForm();
            // Runs a message loop with no main form, so the form created above receives its window
            // messages on this thread.
            System.Windows.Forms.Application.Run();
        }

        /// <summary>
        /// Checks if any of the copied content is from network
        /// only if one item is on network, classifies entire copy as network copy
        /// </summary>
        /// <param name="eventMap"></param>
        /// <returns></returns>
        private static bool CheckIsNetworkEvent(Hashtable eventMap)
        {
            bool IsNetworkEvent = false;
            try
            {
                if (eventMap["CopyContent"] != null)
                {
                    // CopyContent is a JSON array of paths, and the first network path decides.
                    // For ["C:\a.txt", "\\srv\s\b.txt"], the first is local and skipped, the
                    // second marks the copy as network, its SharePath is set, and the loop stops.
                    foreach (string fileName in JArray.Parse(eventMap["CopyContent"].ToString()))
                    {

                        // Any path starting with a backslash is treated as network without a drive
                        // lookup. This also keeps such paths away from GetDriveType.
                        if (fileName.StartsWith("\\"))
                        {
                            IsNetworkEvent = true;
                        }
                        else if (DriveUtil.GetDriveType(fileName) == DriveType.Network)
                        {
                            IsNetworkEvent = true;
                        }
                        else
                        {
                            IsNetworkEvent = false;
                            continue;
                        }
                        eventMap["SharePath"] = GetUNCPath(fileName);
                        break;
                    }
                }
                // This is also written as false when CopyContent is missing. It is not written if
                // parsing throws.
                eventMap["IsNetworkCopy"] = IsNetworkEvent;
            }
            catch (Exception Ex)
            {
                Logger.JalrenorUI.ErrorFormat("Exception in IsNetworkEvent: {0}", Ex);
            }
            return IsNetworkEvent;
        }

        /// <summary>
        /// Converts network drive to UNC path
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        private static string GetUNCPath(string filePath)
        {
            string uncFilePath = filePath;
            try
            {
                // UNC paths are returned unchanged. For a mapped drive such as "Z:\docs\a.txt",
                // the value RemotePath under HKCU\Network\Z (for example "\\server\share") is
                // returned: the share root, not the full file path.
                if (!filePath.StartsWith("\\\\"))
                {
                    using (Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Network\\" + filePath[0]))
                    {
                        if (rk != null)
                        {
                            uncFilePath = rk.GetValue("RemotePath").ToString();
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                // If the key is missing, or RemotePath is absent (GetValue returns null), the
                // original path is returned.
                Logger.JalrenorUI.ErrorFormat("Exception in GetUNCPath: {0}", Ex);
            }
            return uncFilePath;
        }

        /// <summary>
        /// Invoked whenever the clipboard triggers a copy paste event
        /// </summary>
        /// <param name="eventMap"></param>
        public static void ShowNotifyUser(Hashtable eventMap)
        {
            try
            {
                bool isNetworkEvent = CheckIsNetworkEvent(eventMap);

                // This may show a modal dialog and block the calling thread until the user
                // answers.
                bool IsBlocked = PromptUserProfile.ProcessAndValidateEvent(isNetworkEvent);
                eventMap.Add("IsBlocked", IsBlocked);

                bool isAuditEnabled = true;
                lock (PromptUserProfile.promptUserLock)
                {
                    isAuditEnabled = PromptUserProfile.IsAuditingEnabled;

                }
                Logger.JalrenorUI.InfoFormat("IsBlocked: {0}, isAuditEnabled: {1}",IsBlocked,isAuditEnabled);

                if (isAuditEnabled)
                {
                    if (clipboardForm != null)
                    {
                        // The lambda reads ClearData when the thread runs, so a configuration
                        // update arriving in between is already reflected.
                        Thread sendThread = new Thread(() =>
                        {
                            clipboardForm.SendClipboardCopyInformation(ClearData, IsBlocked, eventMap);
                        });
                        sendThread.SetApartmentState(ApartmentState.STA);
                        sendThread.Start();
                    }
                    else
                    {
                        Logger.JalrenorUI.InfoFormat("ClipboardForm is null");
                    }
                }
                
            }
            catch ( Exception Ex)
            {
                Logger.JalrenorUI.ErrorFormat("Exception in ShowNotifyUser: {0}",  Ex );
            }
        }
        #endregion ------------- Methods ----------------

    }

}
