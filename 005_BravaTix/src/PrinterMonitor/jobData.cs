using System.Runtime.InteropServices;

namespace BravaTix.PrinterMonitor
{
    /// <summary>
    /// One finished print job as PrinterMonitor.dll hands it to the callback; strings are
    /// char pointers, the time a SYSTEMTIME.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct jobData
    {
        [MarshalAs(UnmanagedType.LPStr)] public string m_strDocument;
        [MarshalAs(UnmanagedType.LPStr)] public string m_strMachine;
        [MarshalAs(UnmanagedType.LPStr)] public string m_strPrinter;
        [MarshalAs(UnmanagedType.LPStr)] public string m_strPort;
        [MarshalAs(UnmanagedType.LPStr)] public string m_strUser;
        [MarshalAs(UnmanagedType.LPStr)] public string m_strNotify;
        public int m_nTotalPages;
        public long m_nTotalBytes;
        public SubmitTime m_timeSubmitted;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SubmitTime
    {
        public ushort Year;
        public ushort Month;
        public ushort DayOfWeek;
        public ushort Day;
        public ushort Hour;
        public ushort Minute;
        public ushort Second;
        public ushort Milliseconds;
    }
}
