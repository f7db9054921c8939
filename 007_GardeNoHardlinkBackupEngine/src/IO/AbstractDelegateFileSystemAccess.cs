/*
 * Forwards file system operations to an inner IFileSystemAccess supplied by a subclass through
 * DelegateInstance, wrapping each forwarded call in an optional impersonation context and a set of
 * enabled Windows privileges. Each public operation passes a delegate bound to DelegateInstance to
 * a typed CallActionProxy, CallFunctionProxy or CallOutFunctionProxy. That proxy boxes the
 * arguments and hands them to CallMethodProxy, which impersonates, picks privileges from
 * RequirePrivilegeAttribute on the target method, and invokes it dynamically. The services stored
 * by the explicit InstallFilesystemServices are what later let Impersonate find an impersonator.
 * Exceptions from the inner call are unwrapped so callers see the original exception type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using GardeNo.HardlinkBackup.Engine.IO.Attributes;
using GardeNo.Progress;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;
using GardeNo.Utilities.Globalization;
using GardeNo.Win32;
using GardeNo.Win32.Impersonator;

namespace GardeNo.HardlinkBackup.Engine.IO
{
    public abstract class AbstractDelegateFileSystemAccess : IFileSystemAccess
    {
        public const int DEFAULT_COPY_BUFFER_SIZE = 4096;
        /// <summary>
        /// Evaluated once when the type is initialised; it decides whether the CreateSymbolicLink
        /// privilege is added to the Read and Write privilege sets.
        /// </summary>
        private static readonly bool isOSAtLeastVista = OSUtilities.IsOSAtLeastVista();
        /// <summary>
        /// Stays null until the interface method installs services; while null, Impersonate returns
        /// null and calls run under the current identity.
        /// </summary>
        private IFilesystemServices FilesystemServices;

        /// <summary>
        /// Only calls made through the IFileSystemAccess interface reach this explicit
        /// implementation and store the services. Calling the public abstract overload directly on
        /// the class skips storing them, so impersonation stays off.
        /// </summary>
        void IFileSystemAccess.InstallFilesystemServices(IFilesystemServices filesystemServices)
        {
            FilesystemServices = filesystemServices;
            InstallFilesystemServices(filesystemServices);
        }

        public abstract void InstallFilesystemServices(IFilesystemServices filesystemServices);

        /// <summary>
        /// Read on every forwarded call, so each method group such as DelegateInstance.FileExists
        /// is bound to whatever instance the property returns at that moment.
        /// </summary>
        protected abstract IFileSystemAccess DelegateInstance { get; }

        /// <summary>
        /// Create an instance for this abstract delegate class.
        /// </summary>
        protected AbstractDelegateFileSystemAccess()
        {
        }

        /// <summary>
        /// Reads RequirePrivilegeAttribute, including inherited ones, from the method the delegate
        /// refers to, and keeps the highest value by enum order. A method with no such attribute
        /// yields None, which enables no privileges.
        /// </summary>
        protected PrivilegeAccess DetermineRequiredAccess(Delegate method)
        {
            var requiredAccess = PrivilegeAccess.None;

            // Collect all attributes from method, not return value.
            var methodAttributes = method.Method.GetCustomAttributes(typeof (RequirePrivilegeAttribute), true);
            foreach (var methodAttribute in methodAttributes)
            {
                var attributeRequiredAccess = ((RequirePrivilegeAttribute) methodAttribute).Access;

                // Raise required privileges if required, never lower them.
                if (requiredAccess < attributeRequiredAccess)
                    requiredAccess = attributeRequiredAccess;
            }
            return requiredAccess;
        }

        /// <summary>
        /// Maps an access level to the privileges to enable. Write is the Read set plus
        /// TakeOwnership, and both include CreateSymbolicLink only on Vista or later. The result is
        /// never null, so callers can always dispose it.
        /// </summary>
        protected PrivilegeEnabler EnablePrivilegesFor(PrivilegeAccess privilegeAccess)
        {
            switch (privilegeAccess)
            {
                // None breaks out of the switch and, like any unlisted value, ends with the empty
                // enabler below.
                case PrivilegeAccess.None:
                    // No Authorization required.
                    break;
                case PrivilegeAccess.Read:
                    if (isOSAtLeastVista)
                    {
                        return new PrivilegeEnabler(new[] {Privilege.Security, Privilege.Restore, Privilege.Backup, Privilege.CreateSymbolicLink});
                    }
                    return new PrivilegeEnabler(new[] {Privilege.Security, Privilege.Restore, Privilege.Backup});
                case PrivilegeAccess.Write:
                    if (isOSAtLeastVista)
                    {
                        return new PrivilegeEnabler(new[] { Privilege.Security, Privilege.Restore, Privilege.Backup, Privilege.CreateSymbolicLink, Privilege.TakeOwnership });
                    }
                    return new PrivilegeEnabler(new[] { Privilege.Security, Privilege.Restore, Privilege.Backup, Privilege.TakeOwnership });
            }

            return new PrivilegeEnabler(new Privilege[] {});
        }

        /// <summary>
        /// Return an impersonation context for the configured impersonation user.
        /// </summary>
        protected Impersonation Impersonate()
        {
            // A null result is fine for callers, since a using statement on null skips disposal;
            // the call then runs without impersonation.
            if (FilesystemServices == null)
                return null;

            if (FilesystemServices.FileSystemInstance.Impersonator == null)
                return null;

            return FilesystemServices.FileSystemInstance.Impersonator.Impersonate();
        }

        /// <summary>
        /// Calls a method with the given arguments with impersonation to get sufficient rights.
        /// </summary>
        protected virtual object CallMethodProxy(Delegate method, params object[] args)
        {
            // Impersonation starts first and privileges are enabled inside it, so they apply to
            // the impersonated identity. Disposal runs in reverse: privileges are released before
            // impersonation ends, and both before any exception leaves the method.
            try
            {
                using (Impersonate())
                {
                    using (EnablePrivilegesFor(DetermineRequiredAccess(method)))
                    {
                        // DynamicInvoke writes values of out parameters back into args; the out
                        // proxies rely on this when they pass their own array here.
                        return method.DynamicInvoke(args);
                    }
                }
            }
            catch (TargetInvocationException ex)
            {
                // DynamicInvoke wraps whatever the target throws in TargetInvocationException.
                // Rethrowing the inner exception with its stack trace kept means callers catch the
                // real type, such as IOException, rather than the reflection wrapper.
                ex.InnerException.PreserveStackTrace();
                throw ex.InnerException;
            }
        }

        /// <summary>
        /// Calls an action (procedure) with the given privilege level and impersonation.
        /// </summary>
        public virtual void RunWithPrivileges(PrivilegeAccess access, string accessPath, Action action)
        {
            // Checked before impersonation starts, so a null action fails without entering any
            // context.
            ArgumentChecker.CheckNotNull(action, TypedText.t("delegate"));

            using (Impersonate())
            {
                using (EnablePrivilegesFor(access))
                {
                    try
                    {
                        action();
                    }
                    catch (TargetInvocationException ex)
                    {
                        // The action is not invoked by reflection, so this only applies when the
                        // action itself throws a TargetInvocationException; its inner exception is
                        // then rethrown.
                        ex.InnerException.PreserveStackTrace();
                        throw ex.InnerException;
                    }
                }
            }
        }

        #region CallProxies with up to 7 parameters

        /// <summary>
        /// Each typed overload lets the compiler turn a method group into a matching Action or
        /// Func. The arguments are then boxed into the params array for CallMethodProxy, so
        /// value-type arguments are boxed on every call.
        /// </summary>
        protected void CallActionProxy(Action methodDelegate)
        {
            CallMethodProxy(methodDelegate);
        }

        protected void CallActionProxy<T1>(Action<T1> methodDelegate, T1 param1)
        {
            CallMethodProxy(methodDelegate, param1);
        }

        protected void CallActionProxy<T1, T2>(Action<T1, T2> methodDelegate, T1 param1, T2 param2)
        {
            CallMethodProxy(methodDelegate, param1, param2);
        }

        protected void CallActionProxy<T1, T2, T3>(Action<T1, T2, T3> methodDelegate, T1 param1, T2 param2, T3 param3)
        {
            CallMethodProxy(methodDelegate, param1, param2, param3);
        }

        protected void CallActionProxy<T1, T2, T3, T4>(Action<T1, T2, T3, T4> methodDelegate, T1 param1, T2 param2, T3 param3, T4 param4)
        {
            CallMethodProxy(methodDelegate, param1, param2, param3, param4);
        }

        protected void CallActionProxy<T1, T2, T3, T4, T5>(Action<T1, T2, T3, T4, T5> methodDelegate, T1 param1, T2 param2, T3 param3, T4 param4, T5 param5)
        {
            CallMethodProxy(methodDelegate, param1, param2, param3, param4, param5);
        }

        protected void CallActionProxy<T1, T2, T3, T4, T5, T6>(Action<T1, T2, T3, T4, T5, T6> methodDelegate, T1 param1, T2 param2, T3 param3, T4 param4, T5 param5, T6 param6)
        {
            CallMethodProxy(methodDelegate, param1, param2, param3, param4, param5, param6);
        }

        protected void CallActionProxy<T1, T2, T3, T4, T5, T6, T7>(Action<T1, T2, T3, T4, T5, T6, T7> methodDelegate, T1 param1, T2 param2, T3 param3, T4 param4, T5 param5, T6 param6, T7 param7)
        {
            CallMethodProxy(methodDelegate, param1, param2, param3, param4, param5, param6, param7);
        }

        protected TResult CallFunctionProxy<TResult>(Func<TResult> methodDelegate)
        {
            // The cast unboxes a value-type result or casts a reference back to TResult; a null
            // returned for a reference type passes through as null.
            return (TResult) CallMethodProxy(methodDelegate);
        }

        protected TResult CallFunctionProxy<T1, TResult>(Func<T1, TResult> methodDelegate, T1 param1)
        {
            return (TResult)CallMethodProxy(methodDelegate, param1);
        }

        protected TResult CallFunctionProxy<T1, T2, TResult>(Func<T1, T2, TResult> methodDelegate, T1 param1, T2 param2)
        {
            return (TResult)CallMethodProxy(methodDelegate, param1, param2);
        }

        protected TResult CallFunctionProxy<T1, T2, T3, TResult>(Func<T1, T2, T3, TResult> methodDelegate, T1 param1, T2 param2, T3 param3)
        {
            return (TResult)CallMethodProxy(methodDelegate, param1, param2, param3);
        }

        protected TResult CallFunctionProxy<T1, T2, T3, T4, TResult>(Func<T1, T2, T3, T4, TResult> methodDelegate, T1 param1, T2 param2, T3 param3, T4 param4)
        {
            return (TResult)CallMethodProxy(methodDelegate, param1, param2, param3, param4);
        }

        protected TResult CallFunctionProxy<T1, T2, T3, T4, T5, TResult>(Func<T1, T2, T3, T4, T5, TResult> methodDelegate, T1 param1, T2 param2, T3 param3, T4 param4, T5 param5)
        {
            return (TResult)CallMethodProxy(methodDelegate, param1, param2, param3, param4, param5);
        }

        protected TResult CallFunctionProxy<T1, T2, T3, T4, T5, T6, TResult>(Func<T1, T2, T3, T4, T5, T6, TResult> methodDelegate, T1 param1, T2 param2, T3 param3, T4 param4, T5 param5, T6 param6)
        {
            return (TResult)CallMethodProxy(methodDelegate, param1, param2, param3, param4, param5, param6);
        }

        protected TResult CallFunctionProxy<T1, T2, T3, T4, T5, T6, T7, TResult>(Func<T1, T2, T3, T4, T5, T6, T7, TResult> methodDelegate, T1 param1, T2 param2, T3 param3, T4 param4, T5 param5, T6 param6, T7 param7)
        {
            return (TResult)CallMethodProxy(methodDelegate, param1, param2, param3, param4, param5, param6, param7);
        }

        /// <summary>
        /// Func cannot declare out parameters, so these delegate types make the fourth parameter
        /// out; BackupFileCopy matches the five-parameter form, with its checksum as the out value.
        /// </summary>
        public delegate TResult Func4Out5<in T1, in T2, in T3, T4, in T5, out TResult> (T1 param1, T2 param2, T3 param3, out T4 param4, T5 param5);
        public delegate TResult Func4Out6<in T1, in T2, in T3, T4, in T5, in T6, out TResult> (T1 param1, T2 param2, T3 param3, out T4 param4, T5 param5, T6 param6); 
        public delegate TResult Func4Out7<in T1, in T2, in T3, T4, in T5, in T6, in T7, out TResult> (T1 param1, T2 param2, T3 param3, out T4 param4, T5 param5, T6 param6, T7 param7);

        /// <summary>
        /// Builds the argument array itself, with a default placeholder in slot 3, and passes it as
        /// the params array. DynamicInvoke then stores the delegate's out value into that same
        /// array. If the delegate throws, the exception propagates and param4 is never read back.
        /// </summary>
        protected TResult CallOutFunctionProxy<T1, T2, T3, T4, T5, TResult>(Func4Out5<T1, T2, T3, T4, T5, TResult> methodDelegate, T1 param1, T2 param2, T3 param3, out T4 param4, T5 param5)
        {
            var newParams = new object[] { param1, param2, param3, default(T4), param5 };

            // Because newParams is already an object array, C# passes it directly as args instead
            // of wrapping it, which is what makes slot 3 visible here afterwards.
            var result = (TResult)CallMethodProxy(methodDelegate, newParams);
            
            // For BackupFileCopy this slot holds the checksum byte array assigned by the inner
            // call.
            param4 = (T4)newParams[3];
            return result;
        }

        protected TResult CallOutFunctionProxy<T1, T2, T3, T4, T5, T6, TResult>(Func4Out6<T1, T2, T3, T4, T5, T6, TResult> methodDelegate, T1 param1, T2 param2, T3 param3, out T4 param4, T5 param5, T6 param6)
        {
            var newParams = new object[] { param1, param2, param3, default(T4), param5, param6 };

            var result = (TResult)CallMethodProxy(methodDelegate, newParams);

            param4 = (T4)newParams[3];
            return result;
        }

        protected TResult CallOutFunctionProxy<T1, T2, T3, T4, T5, T6, T7, TResult>(Func4Out7<T1, T2, T3, T4, T5, T6, T7, TResult> methodDelegate, T1 param1, T2 param2, T3 param3, out T4 param4, T5 param5, T6 param6, T7 param7)
        {
            var newParams = new object[] { param1, param2, param3, default(T4), param5, param6, param7 };

            var result = (TResult)CallMethodProxy(methodDelegate, newParams);

            param4 = (T4)newParams[3];
            return result;
        }

        #endregion

        #region Delegating Interface Implementations

        /// <summary>
        /// Every member in this region forwards to DelegateInstance through a proxy. Optional
        /// parameters are passed explicitly because delegate invocation needs every argument. If
        /// the inner instance returns a lazily produced sequence, enumerating it happens after the
        /// impersonation and privileges from the call have been released.
        /// </summary>
        public virtual IEnumerable<IFilesystemEntryInfo> ListFileSystemEntries(string directory, bool includeDirectories,
                                                                               bool includeFiles, bool includeLinks,
                                                                               string searchPattern = null)
        {
            return CallFunctionProxy(DelegateInstance.ListFileSystemEntries, directory, includeDirectories, includeFiles, includeLinks, searchPattern);
        }

        public virtual string GetFullPath(string path)
        {
            return CallFunctionProxy(DelegateInstance.GetFullPath, path);
        }

        public virtual bool FileExists(string path)
        {
            return CallFunctionProxy(DelegateInstance.FileExists, path);
        }

        public virtual bool DirectoryExists(string path)
        {
            return CallFunctionProxy(DelegateInstance.DirectoryExists, path);
        }

        /// <summary>
        /// This method is not virtual, so subclasses cannot change how it forwards, unlike most
        /// other members here.
        /// </summary>
        public void DeleteFile(string path, IProgressMonitor progressMonitor = null)
        {
            CallActionProxy(DelegateInstance.DeleteFile, path, progressMonitor);
        }

        public void DeleteDirectory(string path, bool recursive = false, IProgressMonitor progressMonitor = null)
        {
            CallActionProxy(DelegateInstance.DeleteDirectory, path, recursive, progressMonitor);
        }

        public virtual void MoveFile(string sourceFile, string targetFile, IProgressMonitor progressMonitor)
        {
            CallActionProxy(DelegateInstance.MoveFile, sourceFile, targetFile, progressMonitor);
        }

        public virtual void CreateDirectory(string path)
        {
            CallActionProxy(DelegateInstance.CreateDirectory, path);
        }

        /// <summary>
        /// The stream is opened inside the impersonated, privileged scope but is returned and used
        /// after that scope has been disposed.
        /// </summary>
        public virtual FileStream Open(string path, FileMode fileMode, FileAccess fileAccess, FileShare share)
        {
            return CallFunctionProxy(DelegateInstance.Open, path, fileMode, fileAccess, share);
        }

        public FileSystemCapabilities CheckFileSystemCapabilities(string path, FileSystemCapability requested, bool allowChecks)
        {
            return CallFunctionProxy(DelegateInstance.CheckFileSystemCapabilities, path, requested, allowChecks);
        }

        public string[] GetAlternativeDataStreams(string path, bool names = false)
        {
            return CallFunctionProxy(DelegateInstance.GetAlternativeDataStreams, path, names);
        }

        public virtual IFilesystemEntryInfo GetFileSystemEntryInfo(string path)
        {
            return CallFunctionProxy(DelegateInstance.GetFileSystemEntryInfo, path);
        }

        public virtual IEnumerable<string> EnumerateHardlinks(string path)
        {
            return CallFunctionProxy(DelegateInstance.EnumerateHardlinks, path);
        }

        public void CreateHardlink(string sourceFile, string destinationFile, bool overwrite = false)
        {
            // Not virtual; forwarded with the overwrite flag, which defaults to false.
            CallActionProxy(DelegateInstance.CreateHardlink, sourceFile, destinationFile, overwrite);
        }

        public virtual void CreateJunctionPoint(string sourceFile, string destinationFile, bool overwrite)
        {
            CallActionProxy(DelegateInstance.CreateJunctionPoint, sourceFile, destinationFile, overwrite);
        }

        public void CreateSymbolicLink(string sourceFile, string destinationFile, bool targetIsDirectory, bool overwrite = false)
        {
            CallActionProxy(DelegateInstance.CreateSymbolicLink, sourceFile, destinationFile, targetIsDirectory, overwrite);
        }

        public virtual CopyResult CopyFile(string sourceFile, string targetFile, CopyFileOptions copyOptions, IProgressMonitor progressMonitor = null)
        {
            return CallFunctionProxy(DelegateInstance.CopyFile, sourceFile, targetFile, copyOptions, progressMonitor);
        }

        /// <summary>
        /// The block callback and progress monitor are passed through unchanged to the inner
        /// instance.
        /// </summary>
        public CopyResult BlockReadFile(string sourceFile, int blockSize, CopyFileOptions copyFileOptions, BlockReadOperationDelegate blockReadOperation, IProgressMonitor progressMonitor = null)
        {
            return CallFunctionProxy(DelegateInstance.BlockReadFile, sourceFile, blockSize, copyFileOptions, blockReadOperation, progressMonitor);
        }

        public CopyResult BlockWriteFile(string targetFile, IFileAttributeData fileAttributeData, CopyFileOptions copyFileOptions, GetBlockOperationDelegate getBlockOperation, long fileSize = -1, IProgressMonitor progressMonitor = null)
        {
            // The default fileSize of -1 is forwarded as is; its meaning is left to the inner
            // instance.
            return CallFunctionProxy(DelegateInstance.BlockWriteFile, targetFile, fileAttributeData, copyFileOptions, getBlockOperation, fileSize, progressMonitor);
        }

        public virtual Exception[] BackupFileCopy(string sourceFile, string targetFile, bool copySecurity, out byte[] checksum, IProgressMonitor progressMonitor)
        {
            // Uses the out proxy so the checksum written by the inner call is copied back into the
            // caller's out parameter.
            return CallOutFunctionProxy(DelegateInstance.BackupFileCopy, sourceFile, targetFile, copySecurity, out checksum, progressMonitor);
        }

        public byte[] CalcChecksumForFile(string filename, CopyFileOptions copyFileOptions, IProgressMonitor progressMonitor = null)
        {
            return CallFunctionProxy(DelegateInstance.CalcChecksumForFile, filename, copyFileOptions, progressMonitor);
        }

        public virtual bool CopyInformation(string sourcePath, string targetPath, bool attributes, bool creationDate, bool modificationDate, bool lastAccessDate, bool securityInfo)
        {
            // Seven arguments, so this uses the largest CallFunctionProxy overload; forwarding an
            // operation with more parameters would need a further overload.
            return CallFunctionProxy(DelegateInstance.CopyInformation, sourcePath, targetPath, attributes, creationDate, modificationDate, lastAccessDate, securityInfo);
        }

        public virtual IVolumeInformation GetVolumeInformationFor(string path)
        {
            return CallFunctionProxy(DelegateInstance.GetVolumeInformationFor, path);
        }

        public virtual IDiskSpaceInfo GetDiskSpaceInfo(string path)
        {
            return CallFunctionProxy(DelegateInstance.GetDiskSpaceInfo, path);
        }

        #endregion

    }
}
