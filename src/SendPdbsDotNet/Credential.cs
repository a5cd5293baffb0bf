/*
 * Reads a Windows generic credential through CredReadW and turns it into managed strings. CredRead
 * hands back a block the system allocated, wrapped in CredentialSafeHandle. GetCredential copies
 * that block's fixed fields into CREDENTIAL, whose strings are still pointers into the same block,
 * so they must be converted before the handle is disposed and CredFree releases it. Credential
 * holds the managed result.
 */
using System;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using Microsoft.Win32.SafeHandles;

namespace SendPdbsDotNet
{
    sealed class CredentialSafeHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Passing true makes the handle own the block, so ReleaseHandle runs when the handle is
        /// disposed or finalized.
        /// </summary>
        public CredentialSafeHandle()
            : base(true)
        {
        }

        public CREDENTIAL GetCredential()
        {
            // IsInvalid is true for a zero or -1 pointer, which is what a failed CredRead leaves
            // behind.
            if (IsInvalid)
            {
                throw new InvalidOperationException("Invalid CriticalHandle!");
            }

            return (CREDENTIAL)Marshal.PtrToStructure(handle, typeof(CREDENTIAL));
        }

        /// <summary>
        /// Returns CredFree's result; false tells the runtime the release failed.
        /// </summary>
        protected override bool ReleaseHandle()
        {
            return Advapi32.CredFree(handle);
        }
    }

    static class Advapi32
    {
        /// <summary>
        /// SetLastError lets a caller read the Win32 error through Marshal.GetLastWin32Error after
        /// a false return.
        /// </summary>
        [DllImport("Advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool CredRead(string target, CredentialType type, int reservedFlag, out CredentialSafeHandle credential);

        [DllImport("Advapi32.dll", SetLastError = true)]
        public static extern bool CredFree(IntPtr buffer);
    }

    /// <summary>
    /// Windows' CREDENTIALW, with its strings left as pointers into the block CredRead returns.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct CREDENTIAL
    {
        public UInt32 Flags;
        public CredentialType Type;
        public IntPtr TargetName;
        public IntPtr Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public UInt32 CredentialBlobSize;
        public IntPtr CredentialBlob;
        public UInt32 Persist;
        public UInt32 AttributeCount;
        public IntPtr Attributes;
        public IntPtr TargetAlias;
        public IntPtr UserName;
    }

    public enum CredentialType
    {
        Generic = 1,
    }

    public sealed class Credential
    {
        public CredentialType CredentialType { get; }
        public string ApplicationName { get; }
        public string UserName { get; }
        public string Password { get; }
        public string Comment { get; }

        public Credential(CredentialType credentialType, string applicationName, string userName, string password, string comment)
        {
            ApplicationName = applicationName;
            UserName = userName;
            Password = password;
            CredentialType = credentialType;
            Comment = comment;
        }

        public override string ToString()
        {
            return $"CredentialType: {CredentialType}, ApplicationName: {ApplicationName}, UserName: {UserName}, Password: {Password}, Comment: {Comment}";
        }
    }
}
