/*
 * Logs a Windows account on through the native LogonUser call and starts impersonating it on the
 * current thread. The two enums hold the numeric logon type and provider, which are cast to int
 * and passed straight to the native call, so their values must stay as they are. The caller owns
 * the returned context and must call Undo on it to return to its own identity, as
 * DeleteFileFromDisk does in a finally block.
 */
using Microsoft.Xrm.Sdk;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace ALVORIA.CrmDataProvider.NetworkIO
{
    public enum LogonType
    {
        LOGON32_LOGON_INTERACTIVE = 2,
        LOGON32_LOGON_NETWORK = 3,
        LOGON32_LOGON_BATCH = 4,
        LOGON32_LOGON_SERVICE = 5,
        LOGON32_LOGON_UNLOCK = 7,
        LOGON32_LOGON_NETWORK_CLEARTEXT = 8,
        LOGON32_LOGON_NEW_CREDENTIALS = 9
    }

    public enum LogonProvider
    {
        LOGON32_PROVIDER_DEFAULT = 0,
        LOGON32_PROVIDER_WINNT35 = 1,
        LOGON32_PROVIDER_WINNT40 = 2,
        LOGON32_PROVIDER_WINNT50 = 3
    }

    public static class NetworkSecurity
    {
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, out IntPtr phToken);

        public static WindowsImpersonationContext ImpersonateUser(string domain, string user, string password, LogonType logonType, LogonProvider logonProvider, ITracingService tracingService)
        {
            IntPtr token;
            if (!LogonUser(user, domain, password, (int)logonType, (int)logonProvider, out token))
            {
                // This is read right after the failed call because SetLastError makes the runtime
                // keep the native error code. The Win32Exception built from it carries the
                // matching system message.
                int error = Marshal.GetLastWin32Error();
                tracingService?.Trace($"LogonUser failed for {domain}\\{user}: {error}");
                throw new Win32Exception(error);
            }

            tracingService?.Trace($"LogonUser succeeded for {domain}\\{user}");
            return new WindowsIdentity(token).Impersonate();
        }
    }
}
