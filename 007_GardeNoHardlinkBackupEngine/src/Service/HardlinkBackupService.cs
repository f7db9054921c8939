/*
 * Serves as the single shared WCF endpoint for session housekeeping and machine-level tasks.
 * Session close and lookup calls pass straight through to the session service given to the
 * constructor. The remaining operations answer an availability probe, write values under
 * HKEY_LOCAL_MACHINE and send a test mail.
 */
using System;
using System.ServiceModel;
using GardeNo.Utilities;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.Options;
using GardeNo.HardlinkBackup.Engine.Workers;
using GardeNo.Worker.Error;
using Microsoft.Win32;

namespace GardeNo.HardlinkBackup.Engine.Service
{
  /// <summary>
  /// One instance handles all calls concurrently, so fields must stay shareable; the only field is
  /// a readonly reference.
  /// </summary>
  [ServiceBehavior(
    InstanceContextMode = InstanceContextMode.Single,
    ConcurrencyMode = ConcurrencyMode.Multiple,
    UseSynchronizationContext = false,
    IncludeExceptionDetailInFaults = true
  )]
  public class HardlinkBackupService : IHardlinkBackupService
  {
    private readonly HardlinkBackupSessionService sessionService;

    public HardlinkBackupService( HardlinkBackupSessionService hardlinkBackupSessionService )
    {
      // A null session service would otherwise surface later as a NullReferenceException on the
      // first forwarded call.
      ArgumentChecker.CheckNotNull( hardlinkBackupSessionService, p.ej( -756684897 ) );
      sessionService = hardlinkBackupSessionService;
    }

    #region IHardlinkBackupService Members

    public void CloseBackupSession( string sessionId ) {
      sessionService.CloseBackupSession( sessionId );
    }

    public string[] GetAllBackupSessionIds() {
      return sessionService.GetAllBackupSessionIds();
    }

    public BackupSessionInfoTO[] GetAllBackupSessionInfos() {
      return sessionService.GetAllBackupSessionInfos();
    }

    public BackupSessionInfoTO GetBackupSessionInfo( string fileName ) {
      return sessionService.GetBackupSessionInfo( fileName );
    }

    #endregion

    #region IHardlinkBackupService Members

    public bool CheckIsAvailable()
    {
      // Returns true whenever the call reaches the service, so callers can use it as a
      // reachability check.
      return true;
    }

    public void SaveLocalMachineRegistryKey( string registryPath, string name, string data ) {
      RegistryKey registryKey = Registry.LocalMachine.OpenSubKey( registryPath, true );
      // OpenSubKey returns null when the key does not exist; CreateSubKey then creates it,
      // including any missing parent keys.
      if ( registryKey == null ) {
        registryKey = Registry.LocalMachine.CreateSubKey( registryPath );
      }
      try {
        registryKey.SetValue( name, data, RegistryValueKind.String );
        registryKey.Flush();
      }
      finally {
        // Closing in finally releases the key handle even when SetValue or Flush throws.
        registryKey.Close();
      }
    }

    public void SaveLocalMachineRegistryKey( string registryPath, string name, int data ) {
      RegistryKey registryKey = Registry.LocalMachine.OpenSubKey( registryPath, true );
      if ( registryKey == null ) {
        registryKey = Registry.LocalMachine.CreateSubKey( registryPath );
      }
      try {
        // Same flow as the string overload, but the value is stored as a 32-bit DWORD instead of a
        // string.
        registryKey.SetValue( name, data, RegistryValueKind.DWord );
        registryKey.Flush();
      }
      finally {
        registryKey.Close();
      }
    }

    public void SendTestMail( string to, string subject, string message, EMailOptionsTO eMailOptions )
    {
      EMailHelper eMailHelper = new EMailHelper( eMailOptions );
      try {
        eMailHelper.SendMail( to, null, subject, message );
      }
      finally {
        // Disposing in finally frees the helper even when sending fails.
        eMailHelper.Dispose();
      }
    }

    #endregion
  }
}
