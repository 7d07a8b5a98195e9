// Stand-in for the raw NTFS volume reader: the volume is a device, here a directory tree that a
// setting maps to each drive letter. A node is a file or folder of that tree; its index is the
// low 32 bits of its inode, so indexes stay the same between runs. Only the members the suite
// calls.
using System.Collections;
using System.Collections.Generic;
using Mono.Unix;

namespace System.IO.Filesystem.Ntfs
{
    [Flags]
    public enum RetrieveMode
    {
        None = 0,
        Minimal = 1,
        StandardInformations = 2,
        FileNameAndAttributes = 4,
        Deleted = 8,
        All = Minimal | StandardInformations | FileNameAndAttributes | Deleted
    }

    public enum StorageMediaType
    {
        Unknown = 0,
        HDD = 1,
        SSD = 2
    }

    public class NtfsReader : IDisposable
    {
        private readonly string drive;
        private readonly string root;
        private List<NodeWrapper> nodes;

        /// <summary>
        /// The directory that stands for a drive such as "C:\": SECURITY_VOLUME_C, else
        /// install/volumes/C.
        /// </summary>
        public static string VolumeRoot(string drive)
        {
            string letter = drive.Substring(0, 1).ToUpperInvariant();
            string root = Environment.GetEnvironmentVariable("SECURITY_VOLUME_" + letter);
            if (string.IsNullOrEmpty(root))
            {
                root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "volumes", letter);
            }
            if (drive.Length < 2 || drive[1] != ':' || !Directory.Exists(root))
            {
                throw new DirectoryNotFoundException("No volume for " + drive);
            }
            return Path.GetFullPath(root);
        }

        public NtfsReader(string drive, RetrieveMode retrieveMode)
        {
            this.drive = drive.Substring(0, 2).ToUpperInvariant() + "\\";
            root = VolumeRoot(drive);
        }

        private List<NodeWrapper> Nodes
        {
            get
            {
                if (nodes == null)
                {
                    nodes = new List<NodeWrapper>();
                    Walk(new DirectoryInfo(root));
                    nodes.Sort((a, b) => a.NodeIndex.CompareTo(b.NodeIndex));
                }
                return nodes;
            }
        }

        private void Walk(DirectoryInfo directory)
        {
            foreach (FileSystemInfo entry in directory.GetFileSystemInfos())
            {
                UnixFileSystemInfo unix = UnixFileSystemInfo.GetFileSystemEntry(entry.FullName);
                if (unix.IsSymbolicLink)
                {
                    continue;
                }
                nodes.Add(new NodeWrapper(drive, drive + entry.FullName.Substring(root.Length).TrimStart('/').Replace('/', '\\'), entry, unix));
                if (entry is DirectoryInfo)
                {
                    Walk((DirectoryInfo)entry);
                }
            }
        }

        /// <summary>
        /// The highest node index of the volume.
        /// </summary>
        public uint maxInode
        {
            get { return Nodes.Count == 0 ? 0 : Nodes[Nodes.Count - 1].NodeIndex; }
        }

        /// <summary>
        /// Every node in index order, after startIndex when one is given.
        /// </summary>
        public IEnumerable<NodeWrapper> GetNodes(string rootPath, uint startIndex = 0)
        {
            foreach (NodeWrapper node in Nodes)
            {
                if (startIndex == 0 || node.NodeIndex > startIndex)
                {
                    yield return node;
                }
            }
        }

        public IEnumerable<NodeWrapper> GetNodes(List<uint> nodeIndexes)
        {
            HashSet<uint> wanted = new HashSet<uint>(nodeIndexes);
            return Nodes.FindAll(node => wanted.Contains(node.NodeIndex));
        }

        /// <summary>
        /// One descriptor per owner, group and mode in use: the owner, group and everyone allow
        /// ACEs that the mode grants, with Unix users and groups as S-1-22 SIDs.
        /// </summary>
        public IEnumerable<Hashtable> GetSecurityDescriptors()
        {
            HashSet<string> seen = new HashSet<string>();
            foreach (NodeWrapper node in Nodes)
            {
                UnixFileSystemInfo unix = UnixFileSystemInfo.GetFileSystemEntry(node.LocalPath);
                int mode = (int)unix.FileAccessPermissions;
                string key = unix.OwnerUserId + ":" + unix.OwnerGroupId + ":" + Convert.ToString(mode, 8);
                if (!seen.Add(key))
                {
                    continue;
                }
                List<Hashtable> aces = new List<Hashtable>();
                AddAce(aces, "S-1-22-1-" + unix.OwnerUserId, mode >> 6);
                AddAce(aces, "S-1-22-2-" + unix.OwnerGroupId, mode >> 3);
                AddAce(aces, "S-1-1-0", mode);
                Hashtable dacl = new Hashtable();
                dacl["ACE_MAP_LIST"] = aces;
                Hashtable descriptor = new Hashtable();
                descriptor["SECURITY_UNIQUE_KEY"] = key;
                descriptor["OWNER"] = "S-1-22-1-" + unix.OwnerUserId;
                descriptor["GROUP"] = "S-1-22-2-" + unix.OwnerGroupId;
                descriptor["DACL"] = dacl;
                yield return descriptor;
            }
        }

        private static void AddAce(List<Hashtable> aces, string sid, int rwx)
        {
            long mask = 0;
            if ((rwx & 4) != 0) mask |= 0x120089;
            if ((rwx & 2) != 0) mask |= 0x120116;
            if ((rwx & 1) != 0) mask |= 0x1200A0;
            if (mask == 0)
            {
                return;
            }
            Hashtable ace = new Hashtable();
            ace["ACE_TYPES"] = (byte)0;
            ace["ACCESS_MASK"] = mask;
            ace["SID"] = sid;
            aces.Add(ace);
        }

        /// <summary>
        /// Whether the disk holding the volume rotates, from /sys/dev/block.
        /// </summary>
        public StorageMediaType GetStorageMediaType()
        {
            ulong device = (ulong)UnixFileSystemInfo.GetFileSystemEntry(root).Device;
            ulong major = ((device >> 8) & 0xfff) | ((device >> 32) & ~0xfffUL);
            ulong minor = (device & 0xff) | ((device >> 12) & ~0xffUL);
            string block = "/sys/dev/block/" + major + ":" + minor;
            foreach (string rotational in new[] { block + "/queue/rotational", block + "/../queue/rotational" })
            {
                if (File.Exists(rotational))
                {
                    return File.ReadAllText(rotational).Trim() == "1" ? StorageMediaType.HDD : StorageMediaType.SSD;
                }
            }
            return StorageMediaType.Unknown;
        }

        public void Dispose()
        {
        }

        public class NodeWrapper
        {
            internal NodeWrapper(string drive, string fullName, FileSystemInfo entry, UnixFileSystemInfo unix)
            {
                Drive = drive;
                FullName = fullName;
                LocalPath = entry.FullName;
                Name = entry.Name;
                NodeIndex = (uint)(unix.Inode & 0xFFFFFFFF);
                FileReferenceNumber = NodeIndex;
                Attributes = entry.Attributes;
                Size = entry is FileInfo ? (ulong)((FileInfo)entry).Length : 0;
                CreationTime = entry.CreationTime;
                LastAccessTime = entry.LastAccessTime;
                LastChangeTime = entry.LastWriteTime;
            }

            public string Drive { get; private set; }
            public string Name { get; private set; }
            // Windows form, such as C:\Folder\File.txt.
            public string FullName { get; private set; }
            internal string LocalPath { get; private set; }
            public uint NodeIndex { get; private set; }
            public ulong FileReferenceNumber { get; private set; }
            public FileAttributes Attributes { get; private set; }
            public ulong Size { get; private set; }
            public DateTime CreationTime { get; private set; }
            public DateTime LastAccessTime { get; private set; }
            public DateTime LastChangeTime { get; private set; }
            public bool IsDirectory { get { return (Attributes & FileAttributes.Directory) == FileAttributes.Directory; } }
            public bool IsDeleted { get { return false; } }

            public override string ToString()
            {
                return NodeIndex + " " + FullName;
            }
        }
    }
}
