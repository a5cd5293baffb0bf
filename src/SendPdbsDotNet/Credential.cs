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
        public CredentialSafeHandle()
            : base(true)
        {
        }

        /// <summary>
        /// The returned struct still holds pointers into memory owned by this handle, so read its
        /// strings before the handle is released.
        /// </summary>
        public CREDENTIAL GetCredential()
        {
            if (IsInvalid)
            {
                throw new InvalidOperationException("Invalid CriticalHandle!");
            }

            var credential = (CREDENTIAL)Marshal.PtrToStructure(handle, typeof(CREDENTIAL));
            return credential;
        }

        /// <summary>
        /// Memory returned by CredRead has to be freed with CredFree rather than by the runtime.
        /// </summary>
        protected override bool ReleaseHandle()
        {
            return Advapi32.CredFree(handle);
        }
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

        /// <summary>
        /// The output includes the password in plain text.
        /// </summary>
        public override string ToString()
        {
            return $"CredentialType: {CredentialType}, ApplicationName: {ApplicationName}, UserName: {UserName}, Password: {Password}, Comment: {Comment}";
        }
    }
}
