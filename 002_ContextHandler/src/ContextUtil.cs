/*
 * Holds the shared helpers the handler relies on. They load classification and user maps from an
 * XML file under conf. They pick and call a classifier library by reflection from the file's
 * extension, and build the property set recorded for each tagged file. They also keep the locked
 * queue that hands file requests from the IPC receive handler to Main's tagging loop. The maps are
 * static and filled once by GetXMLData, so it must run before getProperties.
 */
namespace ContextHandler
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using ContextHandler.Log;
    using Constants;
    using Newtonsoft.Json.Linq;
    using System.Reflection;
    using System.Net;
    using System.Net.Sockets;
    using System.Xml;
    using System.Security.Principal;
    using System.Diagnostics;
    using Utility.Helpers;

    class ContextUtil
    {
        /// <summary>
        /// Classification id to name, from the XML's Input elements.
        /// </summary>
        public static Dictionary<int, string> ClassificationMap = new Dictionary<int, string>();
        /// <summary>
        /// Keyed by the From elements' Type attribute. getProperties needs a "Manual" entry.
        /// </summary>
        public static Dictionary<string, string> UserMap = new Dictionary<string, string>();
        /// <summary>
        /// Written by the IPC receive handler and read by Main, so all access goes through
        /// fileLock.
        /// </summary>
        public static Queue<string[]> fileQueue = new Queue<string[]>();
        static readonly DateTime Jan1st1970 = new DateTime
       (1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static object fileLock = new Object();
        public static string DumpPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\ManageEngine\DataSecurityPlus\Dump";
        public static string LogPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\ManageEngine\DataSecurityPlus\Logs";

        public static void GetXMLData()
        {
            try
            {
                // Loads only while both maps are empty, so a second call does nothing.
                if (ClassificationMap.Count == 0 && UserMap.Count == 0)
                {
                    string path = AppDomain.CurrentDomain.BaseDirectory;
                    // Drops the trailing separator, then the last folder. For example,
                    // "C:\App\bin\" becomes "C:\App", giving "C:\App\conf\AddinData.xml".
                    path = path.Substring(0, path.Length - 1);
                    path = path.Substring(0, path.LastIndexOf(Path.DirectorySeparatorChar));
                    path = path + "\\conf\\AddinData.xml";

                    using (XmlReader reader = XmlReader.Create(path))
                    {
                        while (reader.Read())
                        {
                            // Only self-closing elements are read, so attributes on elements with
                            // content are ignored.
                            if (reader.IsEmptyElement)
                            {
                                if (reader.Name.Equals("Input"))
                                {
                                    // A repeated ClassificationID makes Add throw. The catch below
                                    // then logs it, and the rest of the file is not read.
                                    ClassificationMap.Add(Convert.ToInt32(reader.GetAttribute("ClassificationID")), reader.GetAttribute("Classification"));
                                }
                                else if (reader.Name.Equals("From"))
                                {
                                    UserMap.Add(reader.GetAttribute("Type"), reader.GetAttribute("Id"));
                                }
                                else if (reader.Name.Equals("IPCRecieverName"))
                                {
                                    AddinConstants.IPCReceiverName = reader.GetAttribute("Name");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Log(LogTarget.Log, "Exception: " + ex);
            }
        }

        /// <summary>
        /// Returns a Response FAILED, ActionId 17 object unless the classifier call succeeds.
        /// Whatever the invoked method returns replaces it, including null.
        /// </summary>
        public static JObject ExecuteOnDll(string fileName, string Methodname, JObject Properties = null)
        {
            string path = string.Empty;
            string className = string.Empty;

            //Response =1 Failed/Response =0 Sucess
            JObject jObj = new JObject();
            jObj.Add(new JProperty("Response", AddinConstants.FileClassifierResponse.FAILED));
            jObj.Add(new JProperty("ActionId", 17L));

            string basedDirectory = AppDomain.CurrentDomain.BaseDirectory;
            AddinConstants.FileType fileType = GetFileType(fileName);
            if (basedDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basedDirectory = basedDirectory.Substring(0, basedDirectory.Length - 1);
            }
            // Resolves the lib folder one level above the base directory, the same parent
            // GetXMLData uses.
            basedDirectory = basedDirectory.Substring(0, basedDirectory.LastIndexOf(Path.DirectorySeparatorChar));
            basedDirectory = basedDirectory + "\\lib\\";

            // Every extension other than docx, xlsx and pptx maps to DOC, so all other files go to
            // the DSO classifier.
            if (fileType == AddinConstants.FileType.DOC)
            {
                path = basedDirectory + "FileClassifierDSO.dll";
                className = "FileClassifierDSO.ClassifyDSOFile";
            }
            else
            {
                path = basedDirectory + "FileClassifierOpenXml.dll";
                className = "FileClassifierOpenXml.ClassifyOpenXmlFile";
            }
            try
            {
                Type type = Assembly.LoadFile(path).GetType(className);
                var instance = System.Activator.CreateInstance(type);

                MethodInfo method = type.GetMethod(Methodname);
                // Without properties, the method is called with the path alone (the read case).
                // Otherwise it gets the path and the property object (the tagging case).
                if (Properties == null)
                {
                    jObj = (JObject)method.Invoke(instance, new object[] { fileName });
                }
                else
                {
                    jObj = (JObject)method.Invoke(instance, new object[] { fileName, Properties });
                }
            }
            catch (Exception ex)
            {
                LogHelper.Log(LogTarget.Log, "ExecuteOnDll Exception: " + ex);
            }
            return jObj;
        }

        public static AddinConstants.FileType GetFileType(string fileName)
        {
            // Lowercased, so ".DOCX" matches. A name with no extension yields "" and falls through
            // to DOC.
            string extension = Path.GetExtension(fileName).ToLower();

            AddinConstants.FileType fileType;

            if (extension.Equals(".docx"))
            {
                fileType = AddinConstants.FileType.DOCX;
            }
            else if (extension.Equals(".xlsx"))
            {
                fileType = AddinConstants.FileType.XLSX;
            }
            else if (extension.Equals(".pptx"))
            {
                fileType = AddinConstants.FileType.PPTX;
            }
            else
            {
                fileType = AddinConstants.FileType.DOC;
            }
            return fileType;
        }

        /// <summary>
        /// Returns one more than the largest number between the last "_" and the last "." of
        /// matching file names. For example, "x_3.txt" and "x_7.txt" give 8. A missing folder is
        /// created, and the result is 0. A non-numeric part makes int.Parse throw.
        /// </summary>
        public static long getFileIndex(string filePath, string searchPattern)
        {
            long maxInd = -1;
            if (!(System.IO.Directory.Exists(filePath)))
            {
                System.IO.Directory.CreateDirectory(filePath);
            }
            else
            {
                String[] fileList = Directory.GetFiles(filePath, searchPattern);
                int startInd, lastInd;
                foreach (String file_name in fileList)
                {
                    startInd = file_name.LastIndexOf("_") + 1;
                    lastInd = file_name.LastIndexOf(".");
                    int temp = int.Parse(file_name.Substring(startInd, (lastInd - startInd)));
                    if (maxInd < temp)
                    {
                        maxInd = temp;
                    }
                }
            }
            return maxInd + 1;
        }

        public static void fileEnqueue(String[] args)
        {
            lock (fileLock)
            {
                fileQueue.Enqueue(args);
            }
        }
        /// <summary>
        /// Returns null when the queue is empty, which Main takes as the end of the work.
        /// </summary>
        public static String[] fileDequeue()
        {
            String[] fileObj = null;
            lock (fileLock)
            {
                if (fileQueue.Count != 0)
                {
                    fileObj = fileQueue.Dequeue();
                }
            }
            return fileObj;
        }

        public static JObject getProperties(string ClassificationId)
        {
            JObject jObj = new JObject();
            jObj.Add(new JProperty("ClassificationId", ClassificationId));
            // The id must be numeric and present in the map, and UserMap must hold "Manual".
            // Otherwise this throws.
            jObj.Add(new JProperty("ClassificationValue", ClassificationMap[Convert.ToInt32(ClassificationId)]));
            jObj.Add(new JProperty("FromId", UserMap["Manual"]));
            jObj.Add(new JProperty("UserName", WindowsIdentity.GetCurrent().Name));
            // On Unix, the SID is built from the fixed "S-1-22-1-" prefix and the identity's Token
            // value, not from a real Windows SID.
            jObj.Add(new JProperty("UserSID", Environment.OSVersion.Platform == PlatformID.Unix ? "S-1-22-1-" + WindowsIdentity.GetCurrent().Token : WindowsIdentity.GetCurrent().User.ToString()));
            jObj.Add(new JProperty("ClientIpList", GetLocalIPAddress()));
            jObj.Add(new JProperty("ClassificationTime", TimeUtil.CurrentTimeSeconds()));
            string AppName = Process.GetCurrentProcess().MainModule.FileName;
            // Copies the classification time, so both fields carry the same second.
            jObj.Add(new JProperty("OriginatingTime", jObj.GetValue("ClassificationTime")));
            jObj.Add(new JProperty("ImageFileName", AppName));
            return jObj;
        }

        /// <summary>
        /// Returns the first IPv4 address the host name resolves to. Having none throws out through
        /// getProperties to Main's catch.
        /// </summary>
        public static string GetLocalIPAddress()
        {
            var host = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }
            throw new System.Exception("No network adapters with an IPv4 address in the system!");
        }
    }
}
