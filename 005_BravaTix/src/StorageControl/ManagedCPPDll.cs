/*
 * Binds the cdecl RootTerminal export of RootTerminal.dll, passing a StringBuilder the native code
 * reads and fills.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace BravaTix.StorageControl
{
    public class ManagedCPPDll
    {
        [DllImport("RootTerminal.dll", EntryPoint = "RootTerminal", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 RootTerminal(StringBuilder sb);
    }
}
