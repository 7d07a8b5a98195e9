using Agent.Log;

namespace Agent.Reports.ClipboardAuditing
{
    /// <summary>
    /// File copies JalrenorUI reports. [agent-c] turns them into reports.
    /// </summary>
    public static class ClipboardDataProcessor
    {
        public static void ProcessClipboardData(string data)
        {
            Logger.Event.InfoFormat("Clipboard data : {0}", data);
        }
    }
}
