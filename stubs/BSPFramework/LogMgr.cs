// Stand-in for the integration framework's log manager: each call writes one line through
// System.Diagnostics.Trace.
using System;
using System.Diagnostics;

namespace Obdalia.Int.Pub.Log
{
    public class LogMgr
    {
        public void LogMessage(string sMessage)
        {
            Trace.WriteLine(sMessage);
        }

        public void LogException(Exception ex)
        {
            Trace.WriteLine("Exception: " + ex.Message);
        }

        public void LogMethodStarted(string sClassName, string sMethodName, params object[] args)
        {
            Trace.WriteLine(sClassName + "." + sMethodName + " started");
        }

        public void LogMethodEnded(string sClassName, string sMethodName, params object[] args)
        {
            Trace.WriteLine(sClassName + "." + sMethodName + " ended");
        }
    }
}
