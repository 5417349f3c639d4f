// Stands in for CredentialManagement's Credential (a wrapper of the Windows Credential Manager),
// which no registry here serves. A plain replacement: Save keeps the credential in this process's
// store, keyed by target and type, and Load returns what Save kept. A Load that finds nothing sets
// the last Win32 error to ERROR_NOT_FOUND, as the Credential Manager does, because callers read it
// through Marshal.GetLastWin32Error.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CredentialManagement
{
    public enum CredentialType
    {
        Generic = 1
    }

    public enum PersistanceType
    {
        LocalComputer = 2
    }

    public class Credential
    {
        private static readonly Dictionary<(CredentialType, string), (string Username, string Password, PersistanceType Persistance)> Store
            = new Dictionary<(CredentialType, string), (string, string, PersistanceType)>();

        public string Target { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public CredentialType Type { get; set; } = CredentialType.Generic;
        public PersistanceType PersistanceType { get; set; } = PersistanceType.LocalComputer;

        public bool Save()
        {
            if (string.IsNullOrEmpty(Target))
            {
                Marshal.SetLastPInvokeError((int)NativeMethods.CREDErrorCodes.ERROR_INVALID_PARAMETER);
                return false;
            }
            lock (Store)
            {
                Store[(Type, Target)] = (Username, Password, PersistanceType);
            }
            Marshal.SetLastPInvokeError((int)NativeMethods.CREDErrorCodes.NO_ERROR);
            return true;
        }

        public bool Load()
        {
            lock (Store)
            {
                if (Target != null && Store.TryGetValue((Type, Target), out var stored))
                {
                    Username = stored.Username;
                    Password = stored.Password;
                    PersistanceType = stored.Persistance;
                    Marshal.SetLastPInvokeError((int)NativeMethods.CREDErrorCodes.NO_ERROR);
                    return true;
                }
            }
            Marshal.SetLastPInvokeError((int)NativeMethods.CREDErrorCodes.ERROR_NOT_FOUND);
            return false;
        }
    }
}
