using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using Agent.Communication;

namespace Service_Monitor
{
    public partial class ServiceMonitor : ServiceBase
    {
        public static string appPoolNameJalrenor = "DataSecurityPlusAgent";
        public static string appPoolNameJalrenor2 = "DataSecurityPlusAgent";
        public static string appPoolNameFA = "FileAnalysisAgent";
        public static string appPoolNameMaster = "JalrenorMaster";
        public static string appPoolNameDEP = "BravaTix";
        public static string appPoolNameUI = "JalrenorUI";

        private static bool continueCheck = true;
        private static string installationDirectory = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
        private IContainer components;

        public ServiceMonitor()
        {
            this.InitializeComponent();
        }

        public ServiceMonitor(int x)
        {
        }

        private static void Main()
        {
            ServiceBase.Run(new ServiceMonitor());
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                continueCheck = true;
                Thread thread = new Thread(new ThreadStart(this.CheckStatus));
                thread.Start();
            }
            catch (Exception ex)
            {
                General.Logging.Logger.Me.Error("Error in OnStart : \n" + ex.Message + "\n" + ex.InnerException + "\n" + ex.StackTrace);
            }
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            Agent.Communication.RemoteClient.sendUserSessionInformation(changeDescription);
        }

        private void CheckStatus()
        {

            while (true)
            {
                try
                {
                    if (!continueCheck)
                    {
                        break;
                    }
                    if (System.Diagnostics.Process.GetProcessesByName(appPoolNameMaster).Length == 0)
                    {
                        FAP.WindowsUtil.ExecuteBatch(installationDirectory, appPoolNameMaster, new System.Collections.Generic.List<string>(),false);
                    }
                    if (System.Diagnostics.Process.GetProcessesByName(appPoolNameJalrenor).Length == 0)
                    {
                        FAP.WindowsUtil.ExecuteBatch(installationDirectory, appPoolNameJalrenor, new System.Collections.Generic.List<string>(),false);
                    }
                    if (FAP.WindowsUtil.IsWindowsServer() && System.Diagnostics.Process.GetProcessesByName(appPoolNameFA).Length == 0)
                    {
                        FAP.WindowsUtil.ExecuteBatch(installationDirectory, appPoolNameFA, new System.Collections.Generic.List<string>(), false);
                    }
                    if (System.Diagnostics.Process.GetProcessesByName(appPoolNameDEP).Length == 0)
                    {
                        FAP.WindowsUtil.ExecuteBatch(installationDirectory, appPoolNameDEP, new System.Collections.Generic.List<string>(), false);
                    }
                    Thread.Sleep(60000);
                }
                catch (Exception ex)
                {
                    General.Logging.Logger.Me.Error("Error in CheckStatus : \n" + ex.Message + "\n" + ex.InnerException + "\n" + ex.StackTrace);
                }
            }
        }

        protected override void OnStop()
        {
            try
            {
                continueCheck = false;
                Agent.Communication.RemoteClient.ShutdownFapAgent();
                General.Logging.Logger.Me.Info("The Process has been stopped ");
            }
            catch (Exception ex)
            {
                General.Logging.Logger.Me.Error("Error in OnStop Method : \n" + ex.Message + "\n" + ex.InnerException + "\n" + ex.StackTrace);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            base.ServiceName ="WelreRelDataSecurityPlus -ServiceMonitor" ;
            base.CanHandleSessionChangeEvent = true;
        }
    }
}
