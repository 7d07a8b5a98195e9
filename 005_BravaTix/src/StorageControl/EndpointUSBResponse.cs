using Constants;
using BravaTix.Common;
using BravaTix.Communication;
using BravaTix.Log;
using System;
using System.Linq;
using System.Threading.Tasks;
using Utility.LocalPolicy;
using Utility.RootTerminal;

namespace BravaTix.StorageControl
{
    /// <summary>
    ///     Class name                 : BravaTix.StorageControl
    ///     Description                : Handles USB block and unblock requests and sends the response to the server
    /// </summary>
    class EndpointUSBResponse
    {
        /// <summary>
        /// Serialises the USB registry actions between the threads below.
        /// </summary>
        private static object gpoEdit = new object(); // Handle object for USB Enable Disable

        /// <summary>    
        ///     Member name       : UnBlockUSB
        ///     Description       : Enables the USB devices and sets the result of the registry edit
        /// </summary>
        private static void UnBlockUSB(TaskCompletionSource<bool> tcs, long action)
        {
            try
            {
                lock (gpoEdit)
                {
                    USBActions UNBlockUSBObject = new USBActions();
                    tcs.SetResult(UNBlockUSBObject.BlockUsbRegEdit(0/* Unused Param for DEVICE_ENABLE */, GPOConstants.DEVICE_ENABLE, action));
                }
            }
            catch (Exception e)
            {
                Logger.Endpoint.InfoFormat("Exception while unblock USB : {0}", e);
                tcs.TrySetResult(false);
            }
        }

        /// <summary>    
        ///     Member name       : CheckUSBBlocked
        ///     Description       : Checks whether USB is blocked and sets the result
        /// </summary>
        private static void CheckUSBBlocked(TaskCompletionSource<bool> tcs)
        {
            try
            {
                lock (gpoEdit)
                {
                    USBActions UNBlockUSBObject = new USBActions();
                    tcs.SetResult(UNBlockUSBObject.CheckUSBBlocked());
                }
            }
            catch (Exception e)
            {
                Logger.Endpoint.InfoFormat("Exception while unblock USB : {0}", e);
                tcs.TrySetResult(false);
            }
        }

        /// <summary>    
        ///     Member name       : GetToken
        ///     Description       : Runs the unblock or the block check on an STA thread
        /// </summary>
        static Task<bool> GetToken(String responseType, long action)
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            Task<bool> t1 = tcs.Task;
            // Any other response type starts no thread, so the returned task never completes.
            if (responseType.Equals("usbUnBlockStatus"))
            {
                System.Threading.Thread t = new System.Threading.Thread(() =>
                {
                    UnBlockUSB(tcs, action);
                });
                t.SetApartmentState(System.Threading.ApartmentState.STA);
                t.Start();
            }
            else if (responseType.Equals("usbBlockStatus"))
            {
                System.Threading.Thread t = new System.Threading.Thread(() =>
                {
                    CheckUSBBlocked(tcs);
                });
                t.SetApartmentState(System.Threading.ApartmentState.STA);
                t.Start();
            }
            return t1;
        }

        public static void SendUSBUnBlockedResponse(AgentToServerMsgType msgType, String dataToBeSent)
        {
            try
            {
                Logger.Endpoint.InfoFormat("SendUSBUnBlockedResponse Check, Messenger.Out.IsChannelAlive : {0} dataToBeSent : {1}",
                    Messenger.Out.IsChannelAlive, dataToBeSent);

                // The message is dropped when the channel is down or the data is empty.
                if (Messenger.Out.IsChannelAlive && dataToBeSent.Length > 0)
                {
                    Messenger.Out.SendMessage(msgType, dataToBeSent);
                }
            }
            catch(Exception e)
            {
                Logger.Endpoint.ErrorFormat("Exception in SendUSBUnBlockedResponse : {0}", e);
            }
        }

        /// <summary>    
        ///     Member name       : GetAndSendUSBResponse
        ///     Description       : Delay the thread and check UsbBlockOrNot
        /// </summary>
        public static void GetAndSendUSBResponse(String responseStatus, long usbAction, string deviceInstance)
        {
            // Clears restrict-all mode on a separate thread without waiting for it to finish.
            System.Threading.Thread t = new System.Threading.Thread(() =>
            {
                EndpointNotifyUSBEvents.SetBlockRestrictAll(false);
            });
            t.SetApartmentState(System.Threading.ApartmentState.STA);
            t.Start();

            Task<Boolean> response = GetToken(responseStatus, usbAction);
            // Result blocks the calling thread until the STA worker has set it.
            if (response.Result)
            {
                if (responseStatus.Equals("usbUnBlockStatus"))
                {
                    Logger.Endpoint.InfoFormat("DEVICE_ENABLE call : Response From usbUnBlockStatus after regedit : {0}", response.Result);

                    // Action 2 enables only the given device instance, and action 1 enables every
                    // disabled disk drive and leaves restrict mode.
                    if (usbAction.Equals(2L))
                    {
                        /* Handles the Restrict Read Write and Execute Cases, so need not to handle popup */
                        System.Threading.Thread t1 = new System.Threading.Thread(() =>
                        {
                            EndpointNotifyUSBEvents.SetBlockRestrictOnlyConnected(true);
                        });
                        t1.SetApartmentState(System.Threading.ApartmentState.STA);
                        t1.Start();

                        /* Enable only each Disabled device, use action as usbAction and np need of sqlite usb group */
                        WMIQuery.Instance.WMIQueryForDeviceMgr(GPOConstants.DEV_MGR_DISK_DRIVE, PolicyConstants.SCConstants.DEVICE_ENABLE, usbAction, deviceInstance);
                    }
                    else if (usbAction.Equals(1L))
                    {
                        /* Make this false indicates exiting from restrict mode */
                        ConfigurationManager.isUSBBlocked = false;

                        System.Threading.Thread t1 = new System.Threading.Thread(() =>
                        {
                            EndpointNotifyUSBEvents.SetBlockRestrictOnlyConnected(false);
                        });
                        t1.SetApartmentState(System.Threading.ApartmentState.STA);
                        t1.Start();

                        /* Enable all Disabled device and clean sqlite DB black listed devices active group */
                        WMIQuery.Instance.WMIQueryForDeviceMgr(GPOConstants.DEV_MGR_DISK_DRIVE, PolicyConstants.SCConstants.DEVICE_ENABLE, usbAction, null);
                    }

                    WMIQuery.Instance.RefreshDeviceManager();
                    SendUSBUnBlockedResponse(AgentToServerMsgType.usbUnBlockStatusResponse, "UnBlocked Response From Endpoint");
                }
                else if (responseStatus.Equals("usbBlockStatus"))
                {
                    Logger.Endpoint.InfoFormat("Response From usbBlockStatus : {0}", response.Result);
                    SendUSBUnBlockedResponse(AgentToServerMsgType.usbBlockStatusResponse, "true");
                }
            }
            else if (responseStatus.Equals("usbBlockStatus"))
            {
                // A false check and a failed unblock differ here: only the block check replies
                // with "false".
                SendUSBUnBlockedResponse(AgentToServerMsgType.usbBlockStatusResponse, "false");
            }
        }
    }
}
