/*
 * Static helpers for the addin side. They find the machine's first IPv4 address, load
 * classification and sender lookups from a config XML into two shared dictionaries, and run a file
 * classifier loaded by reflection from the lib folder. They also build numeric unique ids.
 * ExecuteOnDll uses GetFileType to pick the classifier assembly and class, and uniqueIdGenerator
 * takes the agent id from FapDataStore.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using BravaTix.Log;
using System.Xml;
using System.IO;
using Newtonsoft.Json.Linq;
using System.Reflection;
using Constants;
using BravaTix.Common;
using Utility.Helpers;

namespace BravaTix.Common
{
    class UtilFunction
    {
        /// <summary>
        /// GetXMLData fills these two maps: Input elements map id to classification, and From
        /// elements map Type to Id. Repeated calls add to the same dictionaries.
        /// </summary>
        public static Dictionary<int, string> ClassificationMap = new Dictionary<int, string>();
        public static Dictionary<string, string> UserMap = new Dictionary<string, string>();
        public static string GetLocalIPAddress()
        {

            // Returns the first IPv4 address in the host's DNS entry, in the order DNS lists them.
            // IPv6 entries are skipped, and a host with no IPv4 address throws.
            var host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }
            throw new Exception("No network adapters with an IPv4 address in the system!");
        }

        public static void GetXMLData()
        {
            try
            {
                string processingFolder = AppDomain.CurrentDomain.BaseDirectory;
                // Drops the trailing separator and then the last folder, so C:\app\bin\ becomes
                // C:\app and the file is read from C:\app\conf\AddinData.xml.
                processingFolder = processingFolder.Substring(0, processingFolder.Length - 1);
                processingFolder = processingFolder.Substring(0, processingFolder.LastIndexOf(System.IO.Path.DirectorySeparatorChar));
                processingFolder = processingFolder + "\\conf\\AddinData.xml";
                using (XmlReader reader = XmlReader.Create(processingFolder))
                {
                    while (reader.Read())
                    {
                        // Only self-closing elements are read. A repeated ClassificationID or Type
                        // makes Dictionary.Add throw, which stops reading and keeps the entries
                        // added so far.
                        if (reader.IsEmptyElement)
                        {
                            if (reader.Name.Equals("Input"))
                            {
                                UtilFunction.ClassificationMap.Add(Convert.ToInt32(reader.GetAttribute("ClassificationID")), reader.GetAttribute("Classification"));
                            }
                            else if (reader.Name.Equals("From"))
                            {
                                UtilFunction.UserMap.Add(reader.GetAttribute("Type"), reader.GetAttribute("Id"));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Endpoint.ErrorFormat(ex.Message);
            }
        }

        public static JObject ExecuteOnDll(string fileName,string Methodname, JObject Properties=null)
        {
            Constants.AddinConstants.FileType fileType = GetFileType(fileName);
            string dllpath = string.Empty;
            string ClassName = string.Empty;
            // Uses the same parent-folder step as GetXMLData, but trims the separator only if it
            // is present.
            string dllfolder = AppDomain.CurrentDomain.BaseDirectory;
            if (dllfolder.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                dllfolder = dllfolder.Substring(0, dllfolder.Length - 1);
            dllfolder = dllfolder.Substring(0, dllfolder.LastIndexOf(System.IO.Path.DirectorySeparatorChar));
            dllfolder = dllfolder + "\\lib\\";
            // Only .docx, .xlsx and .pptx use the OpenXml classifier. Every other extension, such
            // as .doc, goes to the DSO classifier.
            if (fileType==Constants.AddinConstants.FileType.MSOFFICE)
            {
                dllpath = dllfolder + "FileClassifierDSO.dll";
                ClassName = "FileClassifierDSO.ClassifyDSOFile";
            }
            else
            {
                dllpath = dllfolder + "FileClassifierOpenXml.dll";
                ClassName = "FileClassifierOpenXml.ClassifyOpenXmlFile";

            }
            JObject resulttag=null;

            try
            {
                Assembly classifierAssembly = Assembly.LoadFile(dllpath);
                Type type = classifierAssembly.GetType(ClassName);
                object obj = Activator.CreateInstance(type);
                MethodInfo method = type.GetMethod(Methodname);
                if (Properties == null)
                {
                    // The method is found by name only, and Properties decides whether it gets one
                    // or two arguments. Any failure to load, find or invoke, or a result that is
                    // not a JObject, is logged and returns null.
                    resulttag = (JObject)method.Invoke(obj, new object[] { fileName });
                }
                else
                {
                    resulttag = (JObject)method.Invoke(obj, new object[] { fileName, Properties });
                }
            }
            catch (Exception ex)
            {
                Logger.Endpoint.ErrorFormat("Exception in ExceuteOnDll: {0}",ex);
            }
            return resulttag;
        }
        public static AddinConstants.FileType GetFileType(string fileName)
        {

            // Lower-casing makes the match case-insensitive, so REPORT.DOCX is WORD. A name with
            // no extension gives an empty string and falls to MSOFFICE.
            string fileExt = Path.GetExtension(fileName).ToLower();
            AddinConstants.FileType fileType;
            if (fileExt.Equals(".docx"))
            {
                fileType = Constants.AddinConstants.FileType.WORD;
            }
            else if (fileExt.Equals(".xlsx"))
            {
                fileType = Constants.AddinConstants.FileType.EXCEL;
            }
            else if (fileExt.Equals(".pptx"))
            {
                fileType = Constants.AddinConstants.FileType.PPT;
            }
            else
            {
                fileType = Constants.AddinConstants.FileType.MSOFFICE;
            }



            return fileType;
        }

        private static readonly Random rdm = new Random();

        public static string uniqueIdGenerator()
        {
            long serverID = FapDataStore.getServerId();
            // Seconds modulo 10000 gives 0 to 9999 with no padding, and Next(100, 1000) gives 100
            // to 999.
            long epochMins = TimeUtil.CurrentTimeSeconds() % 10000;
            long rdmNum = rdm.Next(100, 1000);
            // The parts are joined as digits, so server id 42, 1234 and 567 give "421234567".
            return serverID + "" + epochMins + "" + rdmNum;
        }
    }
}
