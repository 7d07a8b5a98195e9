/*
 * Holds one remote client of a server session, or the local machine when built without arguments,
 * and looks up the host name only when first asked.
 */
using static Agent.Reports.AuditReport.EventSourceResolver;

namespace Agent.Reports.AuditReport
{
    public class Client
    {
        public Client(EventSourceResolver.SESSION_INFO_502 s) {
            this.ip = s.sesi502_cname;
            this.LogonTime = s.sesi502_time;
            this.IdleTime = s.sesi502_idle_time;
        }

        /// <summary>
        /// Takes the first address the local host name resolves to and sets host at once, so
        /// getHost does no lookup for this client.
        /// </summary>
        public Client() {
            ip = System.Net.Dns.GetHostAddresses("")[0].ToString();
            host = System.Net.Dns.GetHostName();
        }

        public string ip;

        public uint LogonTime;
        public uint IdleTime;


        string host;
        /// <summary>
        /// Reverse-resolves ip once and caches the name; a SocketException caches ip itself as the
        /// host so the lookup is not retried, while other exceptions reach the caller.
        /// </summary>
        public string getHost()
        {
            try
            {
                if (host == null)
                {
                    host = System.Net.Dns.GetHostEntry(ip).HostName;
                }

            }
            catch (System.Net.Sockets.SocketException e)
            {
                Log.Logger.Driver.ErrorFormat("host name not found for" + "{0}: exception: {1} ", ip, e);
                host = ip;
            }

            return host;
        }
    }
}
