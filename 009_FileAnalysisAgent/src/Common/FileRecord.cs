using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Filesystem.Ntfs;
using FileAnalysisAgent.Constants;

namespace FileAnalysisAgent.Common
{
    /// <summary>
    /// One file or folder as the collectors see it, read from a volume node or from the file
    /// system; times are Unix seconds.
    /// </summary>
    public class FileRecord
    {
        public struct FileRecordStruct
        {
            public uint nodeIndex;
            public ulong FileID;
            public FileSystemInfo fileSystemInfo;
            public string FileFolderName;
            public string FullPath;
            public string drive;
            public string FileExtension;
            public bool IsDirectory;
            public bool isDeleted;
            public bool isIncident;
            public bool IsStale;
            public bool IsNonBusiness;
            public long Size;
            public FileAttributes Attributes;
            public long CreationTime;
            public long LastAccessedTime;
            public long LastModifiedTime;
            public List<long> incidentResults;
        }

        public FileRecordStruct fileRecordStruct;

        private static long UnixTime(DateTime time)
        {
            return (long)(time.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        private void SetName(string fullPath, string name, bool isDirectory)
        {
            fileRecordStruct.FullPath = fullPath;
            fileRecordStruct.FileFolderName = name;
            fileRecordStruct.IsDirectory = isDirectory;
            fileRecordStruct.FileExtension = isDirectory ? "" : Path.GetExtension(name).TrimStart('.').ToLowerInvariant();
            fileRecordStruct.incidentResults = new List<long>();
        }

        public FileRecord(NtfsReader.NodeWrapper node)
        {
            SetName(node.FullName, node.Name, node.IsDirectory);
            fileRecordStruct.nodeIndex = node.NodeIndex;
            fileRecordStruct.FileID = node.FileReferenceNumber;
            fileRecordStruct.drive = node.Drive;
            fileRecordStruct.isDeleted = node.IsDeleted;
            fileRecordStruct.Size = (long)node.Size;
            fileRecordStruct.Attributes = node.Attributes;
            fileRecordStruct.CreationTime = UnixTime(node.CreationTime);
            fileRecordStruct.LastAccessedTime = UnixTime(node.LastAccessTime);
            fileRecordStruct.LastModifiedTime = UnixTime(node.LastChangeTime);
        }

        public FileRecord(FileInfo file) : this((FileSystemInfo)file)
        {
            fileRecordStruct.Size = file.Length;
        }

        public FileRecord(DirectoryInfo directory) : this((FileSystemInfo)directory)
        {
        }

        private FileRecord(FileSystemInfo info)
        {
            SetName(info.FullName, info.Name, info is DirectoryInfo);
            fileRecordStruct.fileSystemInfo = info;
            fileRecordStruct.drive = Path.GetPathRoot(info.FullName);
            fileRecordStruct.Attributes = info.Attributes;
            fileRecordStruct.CreationTime = UnixTime(info.CreationTime);
            fileRecordStruct.LastAccessedTime = UnixTime(info.LastAccessTime);
            fileRecordStruct.LastModifiedTime = UnixTime(info.LastWriteTime);
        }

        public Hashtable ToMap()
        {
            Hashtable map = new Hashtable();
            map[SAConstants.FILE_FOLDER_NAME] = fileRecordStruct.FileFolderName;
            map[SAConstants.FULL_PATH] = fileRecordStruct.FullPath;
            map[SAConstants.DRIVE_LETTER] = fileRecordStruct.drive;
            map[SAConstants.FILE_EXTENSION] = fileRecordStruct.FileExtension;
            map[SAConstants.IS_DIRECTORY] = fileRecordStruct.IsDirectory;
            map[SAConstants.SIZE] = fileRecordStruct.Size;
            map[SAConstants.ATTRIBUTES] = (long)fileRecordStruct.Attributes;
            map[SAConstants.CREATION_TIME] = fileRecordStruct.CreationTime;
            map[SAConstants.LAST_ACCESSED_TIME] = fileRecordStruct.LastAccessedTime;
            map[SAConstants.LAST_MODIFIED_TIME] = fileRecordStruct.LastModifiedTime;
            map[SAConstants.NodeIndex] = fileRecordStruct.nodeIndex;
            map[SAConstants.FILE_ID] = fileRecordStruct.FileID;
            map[SAConstants.IsDeleted] = fileRecordStruct.isDeleted;
            map[SAConstants.IsStale] = fileRecordStruct.IsStale;
            map[SAConstants.IsNonBusiness] = fileRecordStruct.IsNonBusiness;
            map[SAConstants.IsIncident] = fileRecordStruct.isIncident;
            map[SAConstants.IncidentResults] = fileRecordStruct.incidentResults;
            return map;
        }
    }

    /// <summary>
    /// One security descriptor of a volume: its DACL's ACEs, its unique key and IS_EXCESSIVE.
    /// </summary>
    public class SecurityDescriptor
    {
        public Hashtable map;

        public SecurityDescriptor(Hashtable descriptor)
        {
            map = descriptor;
        }
    }
}
