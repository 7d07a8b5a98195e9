using System;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Utility.Ipc
{
    /// <summary>
    /// The wire format between processes: one pipe per receiver name, one message per
    /// connection as a 4-byte length and UTF-8 JSON {cls, sender, notif, data}, answered by one
    /// byte once the receiver has queued it.
    /// </summary>
    internal static class Pipe
    {
        public static string Name(string receiverName)
        {
            return "Utility.Ipc." + receiverName;
        }

        public static void WriteFrame(Stream stream, JObject frame)
        {
            byte[] body = Encoding.UTF8.GetBytes(frame.ToString(Newtonsoft.Json.Formatting.None));
            stream.Write(BitConverter.GetBytes(body.Length), 0, 4);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        public static JObject ReadFrame(Stream stream)
        {
            byte[] length = ReadExactly(stream, 4);
            return JObject.Parse(Encoding.UTF8.GetString(ReadExactly(stream, BitConverter.ToInt32(length, 0))));
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                {
                    throw new EndOfStreamException();
                }
                read += n;
            }
            return buffer;
        }
    }
}
