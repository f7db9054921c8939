/*
 * A scope object that, while alive, holds backup-related privileges and optionally the file
 * system's permanent impersonation, and releases both in Dispose. Impersonation starts only for a
 * non-blank path, and only when the file system's impersonator is not already impersonating. Only
 * an impersonation started here is later undone. The privilege set always includes Security,
 * Backup and Restore. It adds CreateSymbolicLink on Vista or newer and TakeOwnership when write is
 * true.
 */
#region Using Directives

using System;
using GardeNo.Logging;
using GardeNo.Utilities;
using GardeNo.Win32;

#endregion

namespace GardeNo.HardlinkBackup.Engine.IO
{
  public class RightsEnabler: IDisposable
	{
		private static readonly bool IS_VISTA_OR_NEWER=OSUtilities.IsOSAtLeastVista();
		private readonly Impersonator m_impersonator;
		private readonly PrivilegeEnabler m_privilegeEnabler;

    public RightsEnabler(FileSystem fileSystem, string path = null, bool write=false)
      {
      ArgumentChecker.CheckNotNull(fileSystem, "fileSystem");
      if(!string.IsNullOrWhiteSpace(path))
        {
        m_impersonator=fileSystem.Impersonator;
        if(m_impersonator!=null && !m_impersonator.IsImpersonated)
          {
          Logger.Debug("ImpersonatePermanent {0}", path);
          m_impersonator.ImpersonatePermanent();
          }
        else
          {
          // Clearing the reference keeps Dispose from undoing an impersonation that some other
          // owner started.
          m_impersonator=null;
          }
        }
      else
        {
        m_impersonator=null;
        }

			try
				{
				if(IS_VISTA_OR_NEWER)
					{
					if(write)
					  {
					  m_privilegeEnabler=new PrivilegeEnabler(new[] {Privilege.Security, Privilege.Backup, Privilege.Restore, Privilege.CreateSymbolicLink, Privilege.TakeOwnership});
						}
					else
					  {
					  m_privilegeEnabler=new PrivilegeEnabler(new[] {Privilege.Security, Privilege.Restore, Privilege.Backup, Privilege.CreateSymbolicLink});
						}
					}
				else
					{
					if(write)
					  {
					  m_privilegeEnabler=new PrivilegeEnabler(new[] {Privilege.Security, Privilege.Restore, Privilege.Backup, Privilege.TakeOwnership});
						}
					else
					  {
					  m_privilegeEnabler=new PrivilegeEnabler(new[] {Privilege.Security, Privilege.Restore, Privilege.Backup});
						}
					}
				}
			catch(Exception ex)
				{
        if(m_impersonator!=null)
          {
          Logger.Debug("UndoImpersonationPermanent {0}", path);
          m_impersonator.UndoImpersonationPermanent();
          m_impersonator=null;
          }
        Logger.Exception(ex, "Failed to set requested priviliges!");
				}
			}

		public PrivilegeEnabler PrivilegeEnabler 
			{
			get {return m_privilegeEnabler;}
			}

    public void Dispose()
			{
      // Impersonation is undone before the privilege enabler is disposed.
      if(m_impersonator!=null)
        {
        Logger.Debug("UndoImpersonationPermanent");
        m_impersonator.UndoImpersonationPermanent();
        }

      if(m_privilegeEnabler!=null)
				{
				m_privilegeEnabler.Dispose();
				}
      }
  }
}
