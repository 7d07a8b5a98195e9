/*
 * Runs as a one-per-user-action program that either tags Office files with a classification or
 * shows a file's existing custom properties. The type initializer takes a named mutex and installs
 * an assembly resolver before Main runs. With three arguments, the first launch becomes the
 * worker. It opens the IPC receiver, waits until no other copy of the process is alive, then tags
 * its own file and each file later launches queued. It then reports a summary to the configured
 * receiver and shows a message box. With one argument, it reads and shows the file's properties.
 */
namespace ContextHandler
{
    using System;
    using System.IO;
    using System.Diagnostics;
    using ContextHandler.Log;
    using ContextHandler.Communication;
    using System.Threading;
    using System.Windows.Forms;
    using System.Reflection;
    using Newtonsoft.Json;
    using Utility.Ipc;
    using Newtonsoft.Json.Linq;
    using Utility.Helpers;
    using Constants;

    class ContextEventHandler
    {
        static Mutex singleton;

        static ContextEventHandler()
        {
            // Asks for initial ownership, which is granted only if no other process already holds
            // the name. Main then checks ownership with WaitOne.
            singleton = new Mutex(true, "ContextHandler");
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolveHandler);
        }

        /// <summary>
        /// Loads dependencies from a lib folder beside the base directory, which varies with the
        /// CLR version. For example, "Newtonsoft.Json, Version=..." on CLR 4 becomes BaseDirectory
        /// + "\..\lib\Net4.0\Newtonsoft.Json.dll".
        /// </summary>
        private static Assembly AssemblyResolveHandler(object sender, ResolveEventArgs args)
        {
            int majorVersion = 2;
            if (Environment.Version.Major >= 4)
            {
                majorVersion = 4;
            }
            else if (Environment.Version.Major < 4)
            {
                majorVersion = 2;
            }
            string assemblyName = args.Name.Split(',')[0];
            string basedDllDirectory = @"\..\lib\Net" + majorVersion + ".0\\";
            // These two libraries are looked for directly in lib, not in a versioned subfolder.
            if (assemblyName.Contains("Interop.DSOFile") || assemblyName.Contains("DocumentFormat.OpenXml"))
            {
                basedDllDirectory = @"\..\lib\";
            }
            string assemblyPath = AppDomain.CurrentDomain.BaseDirectory + basedDllDirectory + assemblyName + ".dll";
            Assembly MyDLL = null;

            if (File.Exists(assemblyPath) == true)
            {
                Console.WriteLine("\nLoading {0} DLL", args.Name);
                MyDLL = Assembly.LoadFrom(assemblyPath);
                Console.WriteLine("\nLoaded {0} DLL successfully!\n", args.Name);
                return MyDLL;
            }
            else
            {
                Console.WriteLine("\nFile {0} not found\n", args.Name);
                // Returning null when the file is absent lets the runtime report its usual load
                // failure.
                return MyDLL;
            }
        }
        /// <summary>
        /// The processes of this program's name, this one included once.
        /// </summary>
        private static Process[] Instances()
        {
            return Utility.FileAPI.Instances(Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location));
        }

        public static void Main(string[] args)
        {
            // The three-argument form is file path, classification id and a third value not read
            // here. Any count other than 1 or 3 does nothing.
            if (args.Length == 3)
            {
                try
                {
                    // Fills the classification and user maps and the receiver name that
                    // getProperties and the final SendMessage use.
                    ContextUtil.GetXMLData();
                    // A launch that is not first sends its args to the first instance's channel
                    // and does no tagging itself, sending again while the first still holds the
                    // lock and has not opened its channel yet. Mono's named Mutex is per process,
                    // so the lock that holds across processes decides there too.
                    if (!singleton.WaitOne(TimeSpan.Zero, true) || !Utility.FileAPI.TryHoldMutex("ContextHandler"))
                    {
                        IpcMessengerChannel.Initialize(false);
                        // Retries every 500 ms. The loop also ends once this process can take the
                        // lock, meaning the first instance has gone away.
                        while (IpcMessengerChannel.IpcChannel.SendMessage("ContextMenuIpcChannel", JsonConvert.SerializeObject(args), IpcNotifType.CONTEXT_CLASSIFY_FILE, IpcMessageType.ASYNC) != IPCDispatchResult.Success && !Utility.FileAPI.TryHoldMutex("ContextHandler"))
                        {
                            Thread.Sleep(500);
                        }
                        // Subtracting one leaves out this process itself.
                        if (Instances().Length - 1 != 0)
                        {
                            Application.Exit();
                        }
                    }
                    else
                    {
                        IpcMessengerChannel.Initialize(true);
                        int successCount = 0;
                        int failCount = 0;
                        int accessDeniedCount = 0;
                        JObject jObj = new JObject();
                        JArray jObjArray = new JArray();
                        string[] fileObj = args;
                        int procCount;
                        // Busy-waits until every other copy has handed off its arguments and
                        // exited, so their files are already queued before the loop starts.
                        do
                        {
                            procCount = Instances().Length;
                        }
                        while (procCount - 1 != 0);

                        // This launch's own args are handled first. fileDequeue returns null on an
                        // empty queue, which ends the loop.
                        while (fileObj != null)
                        {
                            JObject properties = ContextUtil.getProperties(fileObj[1]);

                            FileInfo FInfo = new FileInfo(fileObj[0]);
                            jObj = ContextUtil.ExecuteOnDll(fileObj[0], "AddCustomProps", properties);
                            // A null result from the classifier leaves the file out of both the
                            // report array and the counts.
                            if (jObj != null)
                            {
                                string fName = fileObj[0];
                                properties.Add(new JProperty("Response", jObj.GetValue("Response")));
                                properties.Add(new JProperty("ActionId", jObj.GetValue("ActionId")));
                                properties.Add(new JProperty("NewFileName", fName));
                                properties.Add(new JProperty("CreationTime", TimeUtil.ToUnixTime(FInfo.CreationTime.ToFileTimeUtc())));
                                properties.Add(new JProperty("LastAccessTime", TimeUtil.ToUnixTime(FInfo.LastAccessTime.ToFileTimeUtc())));
                                properties.Add(new JProperty("LastWriteTime", TimeUtil.ToUnixTime(FInfo.LastWriteTime.ToFileTimeUtc())));
                                properties.Add(new JProperty("FileSize", FInfo.Length));
                                properties.Add(new JProperty("LocalPath", fName));
                                // Takes the text after the last backslash and after the last dot.
                                // For example, "C:\docs\plan.docx" gives "plan.docx" and "docx".
                                properties.Add(new JProperty("FileFolderName", fName.Substring(fName.LastIndexOf("\\") + 1)));
                                properties.Add(new JProperty("FileTypeExtension", fName.Substring(fName.LastIndexOf(".") + 1)));
                                properties.Add(new JProperty("AppName", "ContextHandler"));
                                jObjArray.Add(properties);

                                // Responses "0", "1" and "2" count as success, failure and denied.
                                // Any other value is reported but not counted.
                                switch (Convert.ToString(jObj.GetValue("Response")))
                                {
                                    case "0":
                                        successCount++;
                                        break;
                                    case "1":
                                        failCount++;
                                        break;
                                    case "2":
                                        accessDeniedCount++;
                                        break;
                                    default:
                                        break;

                                }
                            }
                            fileObj = ContextUtil.fileDequeue();
                        }
                        // For example, 3 successes and 1 failure give "3 files successfully
                        // tagged, 1 files failed to tag".
                        string action = successCount + " files successfully tagged";
                        if (failCount > 0)
                        {
                            action = action + ", " + failCount + " files failed to tag";
                        }
                        if (accessDeniedCount > 0)
                        {
                            action = action + ", " + accessDeniedCount + " files Denied to tag";
                        }
                        // Every tagged file's property set goes out in one JSON array to the
                        // receiver named in the XML config.
                        IPCDispatchResult ipcResult = IpcMessengerChannel.IpcChannel.SendMessage(AddinConstants.IPCReceiverName, jObjArray.ToString(), IpcNotifType.CONTEXT_CLASSIFIED_FILES, IpcMessageType.ASYNC);
                        if (ipcResult != IPCDispatchResult.Success)
                        {
                            LogHelper.Log(LogTarget.Log, "Sending message to " + AddinConstants.IPCReceiverName + "failed: " + ipcResult);
                        }
                        // Done before the modal box, which blocks until the user closes it.
                        IpcMessengerChannel.recipient.Dispose();
                        MessageBox.Show(action, "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Log(LogTarget.Log, "Exception in ContextHandler: " + ex);
                    // Any exception, including a missing classification id or no IPv4 address,
                    // ends the whole batch here.
                    MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            else if (args.Length == 1)
            {

                JObject jObj = ContextUtil.ExecuteOnDll(args[0], "ReadCustomProps");
                // A null or empty result is shown as {"Properties": "None"}.
                if (jObj == null || jObj.Count == 0)
                {
                    jObj = new JObject(new JProperty("Properties", "None"));
                }
                MessageBox.Show(jObj.ToString(), "Properties", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
}
