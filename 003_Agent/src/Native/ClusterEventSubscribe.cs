using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Agent.Log;
using Agent.Reports;

namespace Agent.Native
{
    /// <summary>
    /// Follows the failover cluster this server belongs to: when a cluster group or resource
    /// changes state (it comes online here or moves away), the cluster's shares are attached or
    /// detached again.
    /// </summary>
    public static class ClusterEventSubscribe
    {
        private const uint CLUSTER_CHANGE_RESOURCE_STATE = 0x00000001;
        private const uint CLUSTER_CHANGE_GROUP_STATE = 0x00001000;
        private const uint ERROR_SUCCESS = 0;

        [DllImport("clusapi.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenCluster(string clusterName);

        [DllImport("clusapi.dll")]
        private static extern IntPtr CreateClusterNotifyPort(IntPtr hChange, IntPtr hCluster, uint dwFilter, IntPtr dwNotifyKey);

        [DllImport("clusapi.dll", CharSet = CharSet.Unicode)]
        private static extern uint GetClusterNotify(IntPtr hChange, out IntPtr lpdwNotifyKey, out uint lpdwFilterType, StringBuilder lpszName, ref uint lpcchName, uint dwMilliseconds);

        public static void StartClusterEventListener()
        {
            IntPtr cluster = OpenCluster(null);
            if (cluster == IntPtr.Zero)
            {
                Logger.Cluster.Info("Not a cluster node");
                return;
            }
            IntPtr port = CreateClusterNotifyPort(new IntPtr(-1), cluster, CLUSTER_CHANGE_GROUP_STATE | CLUSTER_CHANGE_RESOURCE_STATE, IntPtr.Zero);
            new Thread(() => Listen(port)) { IsBackground = true, Name = "ClusterEvents" }.Start();
        }

        private static void Listen(IntPtr port)
        {
            while (true)
            {
                try
                {
                    IntPtr key;
                    uint filter;
                    uint length = 512;
                    StringBuilder name = new StringBuilder((int)length);
                    if (GetClusterNotify(port, out key, out filter, name, ref length, 5000) == ERROR_SUCCESS)
                    {
                        Logger.Cluster.InfoFormat("Cluster change {0} : {1}", filter, name);
                        ReportProfileManager.clusterAttached();
                    }
                }
                catch (Exception e)
                {
                    Logger.Cluster.ErrorFormat("Exception in cluster event listener : {0}", e);
                    Thread.Sleep(5000);
                }
            }
        }
    }
}
