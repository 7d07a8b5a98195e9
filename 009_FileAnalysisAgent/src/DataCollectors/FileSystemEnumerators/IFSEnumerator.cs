using System.Collections;
using System.Collections.Generic;
using FileAnalysisAgent.Constants;

namespace FileAnalysisAgent.DataCollectors.FileSystemEnumerators
{
    /// <summary>
    /// Walks drives or folders and hands each file record to its collector.
    /// </summary>
    public interface IFSEnumerator
    {
        bool StopFlag { get; set; }
        void setInput(Hashtable reportInputs);
        SAConstants.ScheduleStatus LoopThroughFiles(List<string> folderList, CollectionParams inputObj);
        SAConstants.ScheduleStatus LoopThroughFiles(string folder, CollectionParams inputObj);
        void stopEnumeration();
    }
}
