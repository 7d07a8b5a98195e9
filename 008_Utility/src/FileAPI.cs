using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Utility.Log;

namespace Utility
{
    /// <summary>
    /// Text files under the programs' relative Windows paths (..\conf\x). The *Mutex methods hold a
    /// lock named mutexName that other processes honour too.
    /// </summary>
    public static class FileAPI
    {
        private static string LocalPath(string path)
        {
            return path.Replace('\\', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Writes the file, creating missing folders.
        /// </summary>
        public static bool CreateOrOverwriteFile(string path, string content)
        {
            try
            {
                string dir = Path.GetDirectoryName(LocalPath(path));
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                File.WriteAllText(LocalPath(path), content);
                return true;
            }
            catch (Exception e)
            {
                Logger.Common.ErrorFormat("CreateOrOverwriteFile {0} : {1}", path, e);
                return false;
            }
        }

        /// <summary>
        /// Writes the file, creating it when missing; its folder must exist.
        /// </summary>
        public static bool OverwriteFile(string path, string content)
        {
            try
            {
                File.WriteAllText(LocalPath(path), content);
                return true;
            }
            catch (Exception e)
            {
                Logger.Common.ErrorFormat("OverwriteFile {0} : {1}", path, e);
                return false;
            }
        }

        /// <summary>
        /// Creates an empty file when none exists.
        /// </summary>
        public static bool CreateFile(string path)
        {
            try
            {
                if (!File.Exists(LocalPath(path)))
                {
                    File.Create(LocalPath(path)).Dispose();
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Common.ErrorFormat("CreateFile {0} : {1}", path, e);
                return false;
            }
        }

        public static bool DeleteFile(string path)
        {
            try
            {
                File.Delete(LocalPath(path));
                return true;
            }
            catch (Exception e)
            {
                Logger.Common.ErrorFormat("DeleteFile {0} : {1}", path, e);
                return false;
            }
        }

        public static bool DeleteDirectory(string path)
        {
            try
            {
                if (Directory.Exists(LocalPath(path)))
                {
                    Directory.Delete(LocalPath(path), true);
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Common.ErrorFormat("DeleteDirectory {0} : {1}", path, e);
                return false;
            }
        }

        /// <summary>
        /// The file's text, or null when it cannot be read.
        /// </summary>
        public static string GetFileAsString(string path)
        {
            try
            {
                return GetFileAsStringUnsafe(path);
            }
            catch (Exception e)
            {
                Logger.Common.ErrorFormat("GetFileAsString {0} : {1}", path, e);
                return null;
            }
        }

        /// <summary>
        /// The file's text; throws when it cannot be read.
        /// </summary>
        public static string GetFileAsStringUnsafe(string path)
        {
            return File.ReadAllText(LocalPath(path));
        }

        public static bool CreateDirectoryMutex(string path, string mutexName)
        {
            return Locked(mutexName, () =>
            {
                try
                {
                    Directory.CreateDirectory(LocalPath(path));
                    return true;
                }
                catch (Exception e)
                {
                    Logger.Common.ErrorFormat("CreateDirectoryMutex {0} : {1}", path, e);
                    return false;
                }
            });
        }

        public static bool CreateOrOverwriteFileMutex(string path, string content, string mutexName)
        {
            return Locked(mutexName, () => CreateOrOverwriteFile(path, content));
        }

        public static bool DeleteDirectoryMutex(string path, string mutexName)
        {
            return Locked(mutexName, () => DeleteDirectory(path));
        }

        public static string GetFileAsStringMutex(string path, string mutexName)
        {
            return Locked(mutexName, () => GetFileAsString(path));
        }

        [DllImport("libc", EntryPoint = "open", SetLastError = true)]
        private static extern int open(string path, int flags, int mode);

        [DllImport("libc", EntryPoint = "flock", SetLastError = true)]
        private static extern int flock(int fd, int operation);

        [DllImport("libc", EntryPoint = "close")]
        private static extern int close(int fd);

        private const int O_RDWR = 2;
        private const int O_CREAT = 0x40;
        private const int LOCK_EX = 2;
        private const int LOCK_NB = 4;

        private static Mutex heldMutex;

        /// <summary>
        /// The lock file named after the mutex in the temp folder, opened (made if missing).
        /// </summary>
        private static int OpenLockFile(string mutexName)
        {
            return open(Path.Combine(Path.GetTempPath(), mutexName + ".lock"), O_RDWR | O_CREAT, 438);
        }

        /// <summary>
        /// Takes the lock named mutexName for the rest of this process's life and returns true, or
        /// returns false at once when another process holds it.
        /// </summary>
        public static bool TryHoldMutex(string mutexName)
        {
            if (Environment.OSVersion.Platform != PlatformID.Unix)
            {
                heldMutex = new Mutex(false, mutexName);
                try
                {
                    return heldMutex.WaitOne(0);
                }
                catch (AbandonedMutexException)
                {
                    // The holder ended without releasing it, and this wait took it.
                    return true;
                }
            }
            // A taken lock's descriptor stays open, so the lock lasts until the process ends.
            int fd = OpenLockFile(mutexName);
            if (fd >= 0 && flock(fd, LOCK_EX | LOCK_NB) == 0)
            {
                return true;
            }
            if (fd >= 0)
            {
                close(fd);
            }
            return false;
        }

        /// <summary>
        /// The processes of this program's name processName, this one included once: Mono lists a
        /// process to itself under another name than to the others, so this one is added by its id.
        /// </summary>
        public static Process[] Instances(string processName)
        {
            Process self = Process.GetCurrentProcess();
            return Process.GetProcessesByName(processName).Where(process => process.Id != self.Id).Concat(new[] { self }).ToArray();
        }

        /// <summary>
        /// A named Mutex on Windows; on Unix, where Mono's named Mutex is per process, an flock on a
        /// lock file named after the mutex in the temp folder.
        /// </summary>
        private static T Locked<T>(string mutexName, Func<T> action)
        {
            if (Environment.OSVersion.Platform != PlatformID.Unix)
            {
                using (Mutex mutex = new Mutex(false, mutexName))
                {
                    mutex.WaitOne();
                    try
                    {
                        return action();
                    }
                    finally
                    {
                        mutex.ReleaseMutex();
                    }
                }
            }
            int fd = OpenLockFile(mutexName);
            if (fd >= 0)
            {
                flock(fd, LOCK_EX);
            }
            try
            {
                return action();
            }
            finally
            {
                if (fd >= 0)
                {
                    close(fd);
                }
            }
        }
    }
}
