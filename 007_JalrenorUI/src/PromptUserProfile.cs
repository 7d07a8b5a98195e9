/*
 * Holds the clipboard copy policy: a method ID and a message for local and for network copies,
 * plus an auditing flag. These static fields are guarded by promptUserLock. SetPromptUserProfile
 * merges one configuration entry at a time into the fields. For each copy, ProcessAndValidateEvent
 * reads the matching pair and shows a modal block box (method 2) or confirmation box (method 3).
 * It reports the copy as blocked when the dialog returns Cancel. JalrenorUIMain resets the fields
 * before merging a new configuration.
 */
using System;
using System.Windows.Forms;
using System.Collections;
using JalrenorUI.Log;
using Utility;
using JalrenorUI.NotificationForms;


namespace JalrenorUI
{
    public class PromptUserProfile
    {
        /// <summary>
        /// The last dialog shown is kept here so CloseAlreadyOpenBoxes can close it if it is still
        /// visible.
        /// </summary>
        private static ConfirmationBox ConfirmationBox = null;
        private static BlockBox BlockBox = null;

        /// <summary>
        /// Values 2 and 3 show a dialog; 0, 1 and any other value show nothing and never block.
        /// </summary>
        public static int LocalMethodID = 0;
        private static string LocalCopyMessage = "";
        public static int NetworkMethodID = 0;
        private static string NetworkCopyMessage = "";
        /// <summary>
        /// Once an entry sets this to false, later entries cannot turn it back on until
        /// JalrenorUIMain resets it.
        /// </summary>
        public static bool IsAuditingEnabled = true;
        private static readonly object isInitializedLock = new object();
        public static readonly object promptUserLock = new object();
        private static bool isInitialized = false;

        #region -------------- Attributes ---------------

        /// <summary>
        /// Boolean to hold whether Initialization has happened or not
        /// </summary>
        public static bool IsInitialized
        {
            get
            {
                lock (isInitializedLock)
                {
                    return isInitialized;
                }
            }
            set
            {
                lock (isInitializedLock)
                {
                    isInitialized = value;
                }
            }
        }
       
        #endregion -------------- Attributes ---------------

        #region -------------- Methods -----------------
        /// <summary>
        /// Main function to handle each copy event and corresponding message
        /// </summary>
        /// <param name="isNetworkCopy"></param>
        /// <returns></returns>
        public static bool ProcessAndValidateEvent(bool isNetworkCopy)
        {
            bool isBlocked = false;
            try
            {
                // Any box from an earlier event that is still visible is closed before a new one
                // appears.
                CloseAlreadyOpenBoxes();
                int MethodID = 0;
                string message = "";
                // The values are copied under the lock and the dialog is shown after releasing it,
                // so a configuration update need not wait for the user.
                lock (promptUserLock)
                {
                    if (isNetworkCopy)
                    {
                        MethodID = NetworkMethodID;
                        message = NetworkCopyMessage;
                    }
                    else
                    {
                        MethodID = LocalMethodID;
                        message = LocalCopyMessage;
                    }
                }
                DialogResult ReturnMessage = DialogResult.OK;

                // Any other method ID leaves ReturnMessage as OK, so the copy is not blocked.
                switch (MethodID)
                {
                    case 2:
                        BlockBox = new BlockBox(message);
                        ReturnMessage = BlockBox.ShowDialog();
                        break;
                    case 3:
                        ConfirmationBox = new ConfirmationBox(message);
                        ReturnMessage = ConfirmationBox.ShowDialog();
                        break;
                }

                // Only Cancel blocks; the result returned by each box decides.
                if (ReturnMessage.Equals(DialogResult.Cancel))
                {
                    isBlocked = true;
                }
                CloseAlreadyOpenBoxes();
            }
            catch (Exception Ex)
            {
                Logger.JalrenorUI.ErrorFormat("Exception in processAndValidateEvent: {0}", Ex);
            }
            // If an exception occurs, the copy is reported as not blocked.
            return isBlocked;
        }

        /// <summary>
        /// Closes boxes with already open event notifs
        /// </summary>
        private static void CloseAlreadyOpenBoxes()
        {
            try
            {
                // The Visible check skips boxes that have already closed.
                if (ConfirmationBox != null && ConfirmationBox.Visible)
                {
                    ConfirmationBox.Close();
                    ConfirmationBox.Dispose();
                }
                if (BlockBox != null && BlockBox.Visible)
                {
                    BlockBox.Close();
                    BlockBox.Dispose();
                }
            }
            catch (Exception Ex)
            {
                Logger.JalrenorUI.ErrorFormat("Exception in closeAlreadyOpenBoxes: {0}", Ex);
            }
        }

        /// <summary>
        /// /// Function to interpret the json message from core
        /// Sets different profile variables which can then be used to display prompt user
        /// </summary>
        /// <param name="promptUserTable"></param>
        public static void SetPromptUserProfile(Hashtable promptUserTable)
        {
            try
            {
                lock (promptUserLock)
                {

                    if (promptUserTable != null)
                    {
                        if (promptUserTable.ContainsKey("localCopy"))
                        {
                            // The "localCopy" value is itself a JSON object that is parsed again.
                            // A non-numeric "method" makes Convert.ToInt32 throw, which leaves any
                            // earlier changes from this entry in place.
                            Hashtable localCopyTable = JsonAPI.JsonToHashtable(promptUserTable["localCopy"].ToString());
                            if (localCopyTable.ContainsKey("method"))
                            {
                                int promptUserRequestedMethodID = Convert.ToInt32(localCopyTable["method"]);

                                // The merge ranks 2 above 3 above 1 above 0, regardless of entry
                                // order. For example, entries 3 then 2 give 2 with the second
                                // message, and entries 2 then 3 keep 2. With two entries of 3, the
                                // first one's message stays.
                                switch (promptUserRequestedMethodID)
                                {
                                    case 1:
                                        // Method 1 only replaces 0 and never changes the message.
                                        if (LocalMethodID < promptUserRequestedMethodID)
                                        {
                                            LocalMethodID = promptUserRequestedMethodID;
                                        }
                                        break;
                                    case 2:
                                        {
                                            // Method 2 always wins; a later 2 also replaces the
                                            // message.
                                            LocalMethodID = promptUserRequestedMethodID;
                                            if (localCopyTable.ContainsKey("message") && localCopyTable["message"] != null)
                                            {

                                                LocalCopyMessage = localCopyTable["message"].ToString();
                                            }
                                        }
                                        break;
                                    case 3:
                                        // Method 3 replaces only 0 or 1, so it never overrides a
                                        // block (2) or an earlier 3.
                                        if (LocalMethodID <= 1)
                                        {
                                            LocalMethodID = promptUserRequestedMethodID;
                                            if (localCopyTable.ContainsKey("message") && localCopyTable["message"] != null)
                                            {
                                                LocalCopyMessage = localCopyTable["message"].ToString();
                                            }
                                        }
                                        break;
                                }
                            }
                        }

                        if (promptUserTable.ContainsKey("networkCopy"))
                        {
                            Hashtable networkCopyTable = JsonAPI.JsonToHashtable(promptUserTable["networkCopy"].ToString());
                            if (networkCopyTable.ContainsKey("method"))
                            {
                                int promptUserRequestedMethodID = Convert.ToInt32(networkCopyTable["method"]);

                                // Same ranking as the local branch, applied to network copies.
                                switch (promptUserRequestedMethodID)
                                {
                                    case 1:
                                        if (NetworkMethodID < promptUserRequestedMethodID)
                                        {
                                            NetworkMethodID = promptUserRequestedMethodID;
                                        }
                                        break;
                                    case 2:
                                        {
                                            NetworkMethodID = promptUserRequestedMethodID;
                                            if (networkCopyTable.ContainsKey("message") && networkCopyTable["message"] != null)
                                            {
                                                NetworkCopyMessage = networkCopyTable["message"].ToString();
                                            }
                                        }
                                        break;
                                    case 3:
                                        if (NetworkMethodID <= 1)
                                        {
                                            NetworkMethodID = promptUserRequestedMethodID;
                                            if (networkCopyTable.ContainsKey("message") && networkCopyTable["message"] != null)
                                            {
                                                NetworkCopyMessage = networkCopyTable["message"].ToString();
                                            }
                                        }
                                        break;
                                }
                            }
                        }
                        // Only when Last process then we initialize isAuditingEnabled so that it's not prematurely disabled
                        // Con-> If last process has no message sent it will be enabled by default
                        if (IsAuditingEnabled)
                        {
                            // A missing "isAuditingEnabled" key yields null, which
                            // Convert.ToBoolean turns into false. For example, entries true,
                            // false, true end with auditing off.
                            IsAuditingEnabled = Convert.ToBoolean(promptUserTable["isAuditingEnabled"]);
                        }

                        // IsInitialized takes its own lock inside promptUserLock, so
                        // promptUserLock is always acquired first here.
                        IsInitialized = true;

                        Logger.JalrenorUI.InfoFormat("Local Method: {0}", LocalMethodID);
                        Logger.JalrenorUI.InfoFormat("Local Message: {0}", LocalCopyMessage);
                        Logger.JalrenorUI.InfoFormat("Network Method: {0}", NetworkMethodID);
                        Logger.JalrenorUI.InfoFormat("Network Message: {0}", NetworkCopyMessage);
                        Logger.JalrenorUI.InfoFormat("IsAuditingEnabled: {0}", IsAuditingEnabled);
                    }
                    else
                    {
                        Logger.JalrenorUI.InfoFormat("PromptUser profile null");
                    }
                }
            }
            catch (Exception Ex)
            {
                Logger.JalrenorUI.ErrorFormat("Exception in PromptUserProfile: {0}", Ex);

            }

        }
        #endregion ------------- Methods ----------------
    }
}
