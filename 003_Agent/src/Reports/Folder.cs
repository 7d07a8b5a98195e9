/*
 * A MonitorObject built from a folder table; it adds no members.
 */
using System.Collections;

namespace Agent.Reports
{
    public class Folder : MonitorObject
    {
        public Folder(Hashtable folderInfo)
            : base(folderInfo)
        {
        }
    }
}
