/*
 * Installs a COM message filter on the calling thread so that calls into a busy Word instance are
 * retried instead of failing, and removes it again. Register passes a new MessageFilter to
 * CoRegisterMessageFilter and Revoke passes null, so calls into Word belong between the two calls.
 * Off Windows NT both methods return at once. COM calls the three interface methods back, and each
 * answers with a fixed code.
 */
using System;
using System.Runtime.InteropServices;

namespace WordProcessing
{
#region COM Helper classes and interfaces...

    // retries at once a call that Word rejected while busy; ole32 is there on Windows only, elsewhere it does nothing
    class MessageFilter : IOleMessageFilter
    {
        /// <summary>
        /// These values are the codes COM uses for HandleInComingCall's result, RetryRejectedCall's
        /// reject type and MessagePending's result, so they must keep their COM values.
        /// </summary>
        private const int SERVERCALL_ISHANDLED = 0;
        private const int SERVERCALL_RETRYLATER = 2;
        private const int PENDINGMSG_WAITDEFPROCESS = 2;

        public static void Register()
        {
            if (PlatformID.Win32NT != Environment.OSVersion.Platform)
                return;
            // The filter that was in place before is handed back but not kept, so Revoke restores
            // COM's default handling rather than any earlier filter.
            IOleMessageFilter oldFilter = null;
            CoRegisterMessageFilter(new MessageFilter(), out oldFilter);
        }

        public static void Revoke()
        {
            if (PlatformID.Win32NT != Environment.OSVersion.Platform)
                return;
            IOleMessageFilter oldFilter = null;
            CoRegisterMessageFilter(null, out oldFilter);
        }

        int IOleMessageFilter.HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo)
        {
            // Every incoming call is accepted unchanged.
            return SERVERCALL_ISHANDLED;
        }

        int IOleMessageFilter.RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType)
        {
            // Only a busy rejection is retried; a call rejected outright is cancelled and fails at
            // the caller.
            if (SERVERCALL_RETRYLATER == dwRejectType)
                return 99; // 0 to 99: retry at once
            return -1; // cancel the call
        }

        int IOleMessageFilter.MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType)
        {
            // COM handles pending window messages in its default way while the outgoing call
            // waits.
            return PENDINGMSG_WAITDEFPROCESS;
        }

        [DllImport("Ole32.dll")]
        private static extern int CoRegisterMessageFilter(IOleMessageFilter newFilter, out IOleMessageFilter oldFilter);
    }

    /// <summary>
    /// PreserveSig keeps each int result as a raw return code instead of turning it into an
    /// exception; the method order follows the COM interface layout and must not change.
    /// </summary>
    [ComImport(), Guid("00000016-0000-0000-C000-000000000046"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IOleMessageFilter
    {
        [PreserveSig]
        int HandleInComingCall
          (
            int dwCallType,
            IntPtr hTaskCaller,
            int dwTickCount,
            IntPtr lpInterfaceInfo
          );

        [PreserveSig]
        int RetryRejectedCall
       (
            IntPtr hTaskCallee,
            int dwTickCount,
            int dwRejectType
       );

        [PreserveSig]
        int MessagePending
       (
            IntPtr hTaskCallee,
            int dwTickCount,
            int dwPendingType
        );
    }
#endregion

}
