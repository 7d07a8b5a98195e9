using System;
using System.IO;

namespace Utility.Helpers
{
    public class FileData
    {
        public string Name;
        public string Path;
        public long Size;
        public DateTime CreationTime;
    }

    public static class FastDirectoryEnumerator
    {
        public static FileData[] GetFiles(string path, string searchPattern, SearchOption searchOption)
        {
            FileInfo[] files = new DirectoryInfo(path.Replace('\\', System.IO.Path.DirectorySeparatorChar)).GetFiles(searchPattern, searchOption);
            FileData[] result = new FileData[files.Length];
            for (int i = 0; i < files.Length; i++)
            {
                result[i] = new FileData { Name = files[i].Name, Path = files[i].FullName, Size = files[i].Length, CreationTime = files[i].CreationTime };
            }
            return result;
        }
    }
}
