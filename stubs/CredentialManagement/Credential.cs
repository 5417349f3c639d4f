// Stands in for CredentialManagement's Credential (a wrapper of the Windows Credential Manager),
// which no registry here serves. Save and Load write and read a generic credential in the Windows
// Credential Manager through advapi32 (CredWriteW, CredReadW, CredFree), the password kept as its
// UTF-16 blob, so what one start saves the next one loads. A call that fails leaves the Win32 error
// it got as the last error, as callers read it through Marshal.GetLastWin32Error.
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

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
        public string Target { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public CredentialType Type { get; set; } = CredentialType.Generic;
        public PersistanceType PersistanceType { get; set; } = PersistanceType.LocalComputer;

        public bool Save()
        {
            byte[] blob = System.Text.Encoding.Unicode.GetBytes(Password ?? "");
            IntPtr target = Marshal.StringToCoTaskMemUni(Target);
            IntPtr username = Marshal.StringToCoTaskMemUni(Username);
            IntPtr secret = Marshal.AllocCoTaskMem(Math.Max(blob.Length, 1));
            try
            {
                Marshal.Copy(blob, 0, secret, blob.Length);
                var credential = new NativeCredential
                {
                    Type = (uint)Type,
                    TargetName = target,
                    CredentialBlobSize = (uint)blob.Length,
                    CredentialBlob = secret,
                    Persist = (uint)PersistanceType,
                    UserName = username
                };
                return CredWrite(ref credential, 0);
            }
            finally
            {
                Marshal.FreeCoTaskMem(target);
                Marshal.FreeCoTaskMem(username);
                Marshal.FreeCoTaskMem(secret);
            }
        }

        public bool Load()
        {
            if (!CredRead(Target, (uint)Type, 0, out IntPtr found))
            {
                return false;
            }
            try
            {
                var credential = Marshal.PtrToStructure<NativeCredential>(found);
                Username = Marshal.PtrToStringUni(credential.UserName);
                Password = credential.CredentialBlobSize == 0 ? "" : Marshal.PtrToStringUni(credential.CredentialBlob, (int)credential.CredentialBlobSize / 2);
                PersistanceType = (PersistanceType)credential.Persist;
                return true;
            }
            finally
            {
                CredFree(found);
            }
        }

        /// <summary>advapi32's CREDENTIALW.</summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeCredential
        {
            public uint Flags;
            public uint Type;
            public IntPtr TargetName;
            public IntPtr Comment;
            public FILETIME LastWritten;
            public uint CredentialBlobSize;
            public IntPtr CredentialBlob;
            public uint Persist;
            public uint AttributeCount;
            public IntPtr Attributes;
            public IntPtr TargetAlias;
            public IntPtr UserName;
        }

        [DllImport("advapi32.dll", EntryPoint = "CredWriteW", SetLastError = true)]
        private static extern bool CredWrite(ref NativeCredential credential, uint flags);

        [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredRead(string target, uint type, uint flags, out IntPtr credential);

        [DllImport("advapi32.dll")]
        private static extern void CredFree(IntPtr buffer);
    }
}
