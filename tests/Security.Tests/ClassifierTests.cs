using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Constants;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Newtonsoft.Json.Linq;
using OpenMcdf;
using Xunit;

namespace Security.Tests
{
    public class ClassifierTests
    {
        public static string NewDocx(string folder)
        {
            string file = Path.Combine(folder, "plan-" + Guid.NewGuid().ToString("N") + ".docx");
            using (WordprocessingDocument document = WordprocessingDocument.Create(file, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            {
                document.AddMainDocumentPart().Document = new Document(new Body(new Paragraph(new Run(new Text("plan")))));
            }
            return file;
        }

        private static string NewDoc(string folder)
        {
            string file = Path.Combine(folder, "memo-" + Guid.NewGuid().ToString("N") + ".doc");
            using (RootStorage root = RootStorage.Create(file, OpenMcdf.Version.V3, StorageModeFlags.None))
            using (CfbStream stream = root.CreateStream("WordDocument"))
            {
                stream.Write(new byte[512], 0, 512);
            }
            return file;
        }

        /// <summary>
        /// ContextUtil.ExecuteOnDll, which picks the classifier library by extension.
        /// </summary>
        public static JObject ExecuteOnDll(string file, string method, JObject properties = null)
        {
            return (JObject)Type.GetType("ContextHandler.ContextUtil, ContextHandler").GetMethod("ExecuteOnDll").Invoke(null, new object[] { file, method, properties });
        }

        /// <summary>
        /// Runs the program through its launcher, as Explorer's verb does, on a display of its own,
        /// which TestHost.StartXvfb gives once it is ready.
        /// </summary>
        private static Process StartContextHandler(string root, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(root, "bin", "ContextHandler"), arguments) { UseShellExecute = false, WorkingDirectory = Path.Combine(root, "bin") };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(info);
        }

        private static void StopContextHandler(Process xvfb, params Process[] handlers)
        {
            foreach (Process handler in handlers)
            {
                if (!handler.HasExited)
                {
                    handler.Kill();
                }
            }
            TestHost.StopXvfb(xvfb);
        }

        private static string InstallContextHandler(string receiver)
        {
            string root = TestHost.InstallProgram("ContextHandler.exe", 8800, false);
            File.Copy(Path.Combine(TestHost.RepoRoot, "install", "bin", "ContextHandler"), Path.Combine(root, "bin", "ContextHandler"));
            Directory.CreateDirectory(Path.Combine(root, "lib"));
            foreach (string library in Directory.GetFiles(Path.Combine(TestHost.RepoRoot, "install", "lib"), "*.dll"))
            {
                File.Copy(library, Path.Combine(root, "lib", Path.GetFileName(library)));
            }
            File.WriteAllText(Path.Combine(root, "conf", "AddinData.xml"), File.ReadAllText(Path.Combine(TestHost.RepoRoot, "install", "conf", "AddinData.xml")).Replace("\"BravaTix\"", "\"" + receiver + "\""));
            return root;
        }

        [Fact]
        public void ClassifyStampsTheLabelAndReportsTheResults()
        {
            string receiverName = "Classified" + Guid.NewGuid().ToString("N");
            string root = InstallContextHandler(receiverName);
            string file = NewDocx(root);
            using (TestReceiver receiver = new TestReceiver(receiverName))
            {
                Process xvfb = TestHost.StartXvfb();
                Process handler = StartContextHandler(root, "\"" + file + "\" 3 x");
                try
                {
                    Assert.True(TestHost.WaitFor(() => receiver.Messages.Count == 1));
                    Assert.Equal(IpcNotifType.CONTEXT_CLASSIFIED_FILES, receiver.Messages[0].NotificationID);
                    JObject result = (JObject)JArray.Parse(receiver.Messages[0].StrData)[0];
                    Assert.Equal(0, (long)result["Response"]);
                    Assert.Equal("Confidential", (string)result["ClassificationValue"]);
                    Assert.Equal("Confidential", (string)ExecuteOnDll(file, "ReadCustomProps")["ClassificationValue"]);
                }
                finally
                {
                    StopContextHandler(xvfb, handler);
                }
            }
        }

        [Fact]
        public void EveryFileOfAMultiSelectionIsTaggedAndReportedByTheFirstLaunch()
        {
            string receiverName = "Classified" + Guid.NewGuid().ToString("N");
            string root = InstallContextHandler(receiverName);
            string[] files = { NewDocx(root), NewDocx(root), NewDocx(root) };
            using (TestReceiver receiver = new TestReceiver(receiverName))
            {
                Process xvfb = TestHost.StartXvfb();
                // Explorer starts one launch per selected file, all at once.
                Process[] handlers = Array.ConvertAll(files, file => StartContextHandler(root, "\"" + file + "\" 2 x"));
                try
                {
                    Assert.True(TestHost.WaitFor(() => receiver.Messages.Count == 1));
                    Assert.Equal(3, JArray.Parse(receiver.Messages[0].StrData).Count);
                    Assert.All(files, file => Assert.Equal("Internal", (string)ExecuteOnDll(file, "ReadCustomProps")["ClassificationValue"]));
                }
                finally
                {
                    StopContextHandler(xvfb, handlers);
                }
            }
        }

        [System.Runtime.InteropServices.DllImport("libc")]
        private static extern int open(string path, int flags, int mode);

        [System.Runtime.InteropServices.DllImport("libc")]
        private static extern int flock(int fd, int operation);

        [System.Runtime.InteropServices.DllImport("libc")]
        private static extern int close(int fd);

        [Fact]
        public void LaunchesThatFindTheFirstNotYetListeningForwardTheirFilesOnceItListens()
        {
            string root = InstallContextHandler("Classified" + Guid.NewGuid().ToString("N"));
            string[] files = { NewDocx(root), NewDocx(root) };
            // The test holds the first launch's lock and opens its channel only later.
            int fd = open(Path.Combine(Path.GetTempPath(), "ContextHandler.lock"), 0x42, 438);
            Assert.Equal(0, flock(fd, 2));
            Process xvfb = TestHost.StartXvfb();
            Process[] handlers = Array.ConvertAll(files, file => StartContextHandler(root, "\"" + file + "\" 2 x"));
            try
            {
                System.Threading.Thread.Sleep(5000);
                using (TestReceiver first = new TestReceiver("ContextMenuIpcChannel"))
                {
                    Assert.True(TestHost.WaitFor(() => first.Messages.Count == 2));
                    Assert.All(first.Messages, message => Assert.Equal(IpcNotifType.CONTEXT_CLASSIFY_FILE, message.NotificationID));
                }

                // Launches while the first shows its result box, its channel closed, end once it
                // has exited.
                string[] lateFiles = { NewDocx(root), NewDocx(root) };
                Process[] late = Array.ConvertAll(lateFiles, file => StartContextHandler(root, "\"" + file + "\" 2 x"));
                handlers = handlers.Concat(late).ToArray();
                string dumps = ContextHandler.ContextUtil.DumpPath.Replace('\\', Path.DirectorySeparatorChar);
                Assert.True(TestHost.WaitFor(() => lateFiles.All(file => Directory.Exists(dumps) && Directory.GetFiles(dumps).Any(dump => File.ReadAllText(dump).Contains(Path.GetFileName(file))))));
                Assert.DoesNotContain(late, launch => launch.HasExited);
                close(fd);
                fd = -1;
                Assert.True(TestHost.WaitFor(() => late.All(launch => launch.HasExited)));
            }
            finally
            {
                if (fd >= 0)
                {
                    close(fd);
                }
                StopContextHandler(xvfb, handlers);
            }
        }

        [Fact]
        public void TheLogMovesToTheNextFileAt10MBAndTakesConcurrentWriters()
        {
            string day = Path.Combine(ContextHandler.ContextUtil.LogPath.Replace('\\', Path.DirectorySeparatorChar), "ContextHandlerLog_" + DateTime.Now.ToString("dd_MM_yyyy") + ".");
            Directory.CreateDirectory(Path.GetDirectoryName(day));
            try
            {
                File.WriteAllBytes(day + "0.txt", new byte[10485761]);
                System.Threading.Tasks.Parallel.For(0, 40, i => ContextHandler.Log.LogHelper.Log(ContextHandler.Log.LogTarget.Log, "line " + i));
                Assert.Equal(40, File.ReadAllLines(day + "1.txt").Length);
                Assert.Equal(10485761, new FileInfo(day + "0.txt").Length);

                // A later launch starts at the day's first file again and passes every full one.
                File.WriteAllBytes(day + "1.txt", new byte[10485761]);
                ContextHandler.Log.LogBase.logInd = 0;
                ContextHandler.Log.LogHelper.Log(ContextHandler.Log.LogTarget.Log, "next launch");
                Assert.Single(File.ReadAllLines(day + "2.txt"));
                Assert.Equal(10485761, new FileInfo(day + "1.txt").Length);
            }
            finally
            {
                File.Delete(day + "0.txt");
                File.Delete(day + "1.txt");
                File.Delete(day + "2.txt");
            }
        }

        [Fact]
        public void AnUnknownClassificationIdEndsInTheErrorPath()
        {
            string receiverName = "Classified" + Guid.NewGuid().ToString("N");
            string root = InstallContextHandler(receiverName);
            string file = NewDocx(root);
            using (TestReceiver receiver = new TestReceiver(receiverName))
            {
                Process xvfb = TestHost.StartXvfb();
                Process handler = StartContextHandler(root, "\"" + file + "\" 9 x");
                try
                {
                    System.Threading.Thread.Sleep(5000);
                    Assert.Empty(receiver.Messages);
                    Assert.Empty(ExecuteOnDll(file, "ReadCustomProps"));
                    Assert.False(handler.HasExited);
                }
                finally
                {
                    StopContextHandler(xvfb, handler);
                }
            }
        }

        [Fact]
        public void LabelsOfBinaryAndOpenXmlDocumentsAreShownAsStamped()
        {
            string folder = TestHost.UseTempInstall();
            string doc = NewDoc(folder);
            string docx = NewDocx(folder);
            JObject labels = new JObject { { "ClassificationId", "4" }, { "ClassificationValue", "Restricted" } };
            Assert.Equal(0, (long)ExecuteOnDll(doc, "AddCustomProps", labels)["Response"]);
            Assert.Equal(0, (long)ExecuteOnDll(docx, "AddCustomProps", labels)["Response"]);
            Assert.Equal("Restricted", (string)ExecuteOnDll(doc, "ReadCustomProps")["ClassificationValue"]);
            Assert.Equal("4", (string)ExecuteOnDll(docx, "ReadCustomProps")["ClassificationId"]);
            Assert.Equal(1, (long)ExecuteOnDll(Path.Combine(folder, "missing.doc"), "AddCustomProps", labels)["Response"]);
        }
    }
}
