using System.IO;

using log4net;
using log4net.Config;

namespace JalrenorMaster.Log
{
	/// <summary>
	/// Logger class of the JALRENOR master
	/// </summary>
	public class Logger
	{
		#region Public Variables

		public static ILog JalrenorMaster;		
		#endregion 

		#region Constructor & static initializer

		/// <summary>
		/// Runs before the first use of JalrenorMaster, so the logger is configured before anything
		/// writes to it.
		/// </summary>
		static Logger()
		{
			// ConfigureAndWatch reloads the settings whenever this file changes.
			XmlConfigurator.ConfigureAndWatch(new FileInfo(@"..\conf\JalrenorLogger.config"));

			JalrenorMaster = LogManager.GetLogger("JalrenorMaster");
		}

		#endregion

		#region Internal Methods

		internal static void Initialize()
		{
			Utility.Log.Logger.Initialize(Logger.JalrenorMaster);
		}

		#endregion
	}
}
