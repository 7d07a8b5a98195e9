/*
 * Works out the USB response to an incident on a new single-threaded apartment thread and returns
 * the result through a task. It reads the static flags of IncidentProfile and tells an IPC peer
 * whether USB is blocked. Then it blocks devices through the registry, leaves the registry
 * unchanged, or re-enables devices.
 */
using System.Threading;
using System.Threading.Tasks;
using Utility.LocalPolicy;
using Newtonsoft.Json.Linq;
using static Agent.Communication.IpcMessengerChannel;
using Constants;

namespace Agent.Reports.Incident
{
    class IncidentResponse
    {

        private static void NotifyBravaTix(bool usbBlockRestrict)
        {
            JObject obj = new JObject();
            obj.Add("usbBlockRestrict", usbBlockRestrict);
            IpcChannel.SendMessage("BravaTix", obj.ToString(), IpcNotifType.USB_EVENT_INCIDENT, IpcMessageType.MESSAGE);
        }

        static void BlockUSBGPODevcon(TaskCompletionSource<bool> tcs)
        {
            try
            {
                USBActions usbActions = new USBActions();
                // isBlockRestrictAll takes precedence when both flags are set. Restricting only
                // connected devices makes no registry change and gives true.
                if (IncidentProfile.isBlockRestrictAll)
                {
                    NotifyBravaTix(true);
                    tcs.SetResult(usbActions.BlockUsbRegEdit(1, GPOConstants.DEVICE_DISABLE, 1L));
                }
                else if (IncidentProfile.isBlockRestrictConnected)
                {
                    NotifyBravaTix(false);
                    tcs.SetResult(true);
                }
                else
                {
                    NotifyBravaTix(false);
                    tcs.SetResult(usbActions.BlockUsbRegEdit(2, GPOConstants.DEVICE_ENABLE, 2L));
                }
            }
            catch (System.Exception ex)
            {
                tcs.SetException(ex);
            }
        }

        /// <summary>
        /// The task completes when the thread calls SetResult or SetException. Callers wait on the
        /// task instead of joining the thread.
        /// </summary>
        public static Task<bool> GetIncidentResponseToken()
        {
            var tcs = new TaskCompletionSource<bool>();

            Task<bool> t1 = tcs.Task;
            Thread staThread = new Thread(() => BlockUSBGPODevcon(tcs));
            staThread.SetApartmentState(ApartmentState.STA);
            staThread.Start();
            return t1;
        }

    }
}
