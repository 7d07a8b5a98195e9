using System.Collections.Concurrent;

namespace FileAnalysisAgent.DataCollectors.Message
{
    /// <summary>
    /// Messages a collector run leaves for its status.
    /// </summary>
    public class MessageQueue : ConcurrentQueue<string>
    {
    }
}
