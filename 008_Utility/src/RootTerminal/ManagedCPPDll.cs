using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Utility.RootTerminal
{
    /// <summary>
    /// The native RootTerminal export: "RootTerminal.dll /r &lt;verb&gt; @&lt;device instance path&gt;".
    /// </summary>
    public class ManagedCPPDll
    {
        [DllImport("RootTerminal.dll", EntryPoint = "RootTerminal", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 RootTerminal(StringBuilder sb);
    }

    /// <summary>
    /// Lets callers outside Utility.LocalPolicy that import this namespace write
    /// PolicyConstants.SCConstants.
    /// </summary>
    public class PolicyConstants
    {
        public class SCConstants : Utility.LocalPolicy.PolicyConstants.SCConstants
        {
        }
    }
}
