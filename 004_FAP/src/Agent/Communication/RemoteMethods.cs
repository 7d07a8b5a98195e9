/*
 * Derives from MarshalByRefObject, so remote callers get proxies; both methods simply return true.
 */
using System;

namespace Agent.Communication
{
    public class RemoteMethods : MarshalByRefObject
    {
        public bool Shutdown()
        {
            return true;

        }
        public Boolean SendUserSessionInfo(System.ServiceProcess.SessionChangeReason reason) { return true; }
    }
}
