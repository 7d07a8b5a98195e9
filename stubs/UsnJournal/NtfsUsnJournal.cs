// Stand-in for the NTFS change journal of a volume (a directory tree, see stubs/NtfsReader): a
// USN is a UTC FILETIME, and the entries since a state are the nodes written or changed after
// its NextUsn. Only the members the suite calls.
using System;
using System.Collections.Generic;
using System.IO.Filesystem.Ntfs;
using Mono.Unix;
using Mono.Unix.Native;
using Utility.Native.Structs;

namespace UsnJournal
{
    public class UsnEntry
    {
        // The low 32 bits are the node index NtfsReader uses.
        public ulong FileReferenceNumber;
        public string Name;
    }

    public class NtfsUsnJournal : IDisposable
    {
        public enum UsnJournalReturnCode
        {
            USN_JOURNAL_SUCCESS = 0,
            ERROR_INVALID_FUNCTION = 1
        }

        private readonly string drive;

        public NtfsUsnJournal(string drive)
        {
            this.drive = drive;
        }

        public UsnJournalReturnCode GetUsnJournalState(ref USN_JOURNAL_DATA state)
        {
            string root = NtfsReader.VolumeRoot(drive);
            state.UsnJournalID = (ulong)UnixFileSystemInfo.GetFileSystemEntry(root).Inode;
            state.FirstUsn = 0;
            state.LowestValidUsn = 0;
            state.NextUsn = DateTime.UtcNow.ToFileTimeUtc();
            state.MaxUsn = long.MaxValue;
            state.MaximumSize = 0;
            state.AllocationDelta = 0;
            return UsnJournalReturnCode.USN_JOURNAL_SUCCESS;
        }

        public UsnJournalReturnCode GetUsnJournalEntries(USN_JOURNAL_DATA previousState, uint reasonMask, out List<UsnEntry> entries, out USN_JOURNAL_DATA newState)
        {
            newState = new USN_JOURNAL_DATA();
            GetUsnJournalState(ref newState);
            entries = new List<UsnEntry>();
            using (NtfsReader reader = new NtfsReader(drive, RetrieveMode.StandardInformations))
            {
                foreach (NtfsReader.NodeWrapper node in reader.GetNodes(null, 0))
                {
                    Stat stat;
                    Syscall.stat(NtfsReader.VolumeRoot(drive) + "/" + node.FullName.Substring(3).Replace('\\', '/'), out stat);
                    long changed = Math.Max(FileTime(stat.st_mtime, stat.st_mtime_nsec), FileTime(stat.st_ctime, stat.st_ctime_nsec));
                    if (changed > previousState.NextUsn)
                    {
                        entries.Add(new UsnEntry { FileReferenceNumber = node.FileReferenceNumber, Name = node.Name });
                    }
                }
            }
            return UsnJournalReturnCode.USN_JOURNAL_SUCCESS;
        }

        private static long FileTime(long seconds, long nanoseconds)
        {
            return seconds * 10000000L + nanoseconds / 100 + 116444736000000000L;
        }

        public void Dispose()
        {
        }
    }
}
