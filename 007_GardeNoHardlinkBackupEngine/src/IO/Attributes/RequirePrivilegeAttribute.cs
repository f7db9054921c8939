using System;

namespace GardeNo.HardlinkBackup.Engine.IO.Attributes
{
    /// <summary>
    /// Marks a file system access method with the access it needs; AbstractDelegateFileSystemAccess raises the
    /// matching privileges around the call.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = true)]
    public sealed class RequirePrivilegeAttribute : Attribute
    {
        public RequirePrivilegeAttribute(PrivilegeAccess access)
        {
            Access = access;
        }

        public PrivilegeAccess Access { get; }
    }
}
