/*
 * Singleton WCF service that lets clients check that the service is reachable, write values under
 * the local machine registry hive, send a test e-mail and write a backup set file. The class holds
 * no state, so each call depends only on its arguments. Both registry methods open the key for
 * writing, create it if it is missing, then flush and close it.
 */
using System;
using System.ServiceModel;
using JetBrains.Annotations;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.HardlinkBackup.Engine.Options;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.Logging;
using GardeNo.Net;
using GardeNo.Utilities;
using Microsoft.Win32;

namespace GardeNo.HardlinkBackup.Engine.Service.Server {
   /// <summary>
   /// One instance serves all clients and calls may run on several threads at once; exception
   /// details are sent back to clients inside faults.
   /// </summary>
   [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single,
                   ConcurrencyMode = ConcurrencyMode.Multiple,
                   UseSynchronizationContext = false,
                   IncludeExceptionDetailInFaults = true)]
   public class HardlinkBackupService : IHardlinkBackupService {
      // ReSharper disable once EmptyConstructor
      public HardlinkBackupService()
      {
      }

      /// <summary>
      /// Always true; a successful call shows that the endpoint answered.
      /// </summary>
      public bool CheckIsAvailable()
      {
         return true;
      }

      /// <summary>
      /// OpenSubKey returns null for a missing key, in which case the key is created. The key is
      /// closed in finally even when SetValue or Flush throws.
      /// </summary>
      public void SaveLocalMachineRegistryKey([NotNull] string registryPath, [NotNull] string name, [NotNull] string data)
      {
         var key = Registry.LocalMachine.OpenSubKey(registryPath, true);
         if (key == null) {
            key = Registry.LocalMachine.CreateSubKey(registryPath);
         }
         try {
            key.SetValue(name, data, RegistryValueKind.String);
            key.Flush();
         } finally {
            key.Close();
         }
      }

      /// <summary>
      /// Same flow as the string overload, but the value is stored as a DWORD.
      /// </summary>
      public void SaveLocalMachineRegistryKey([NotNull] string registryPath, [NotNull] string name, int data)
      {
         var key = Registry.LocalMachine.OpenSubKey(registryPath, true);
         if (key == null) {
            key = Registry.LocalMachine.CreateSubKey(registryPath);
         }
         try {
            key.SetValue(name, data, RegistryValueKind.DWord);
            key.Flush();
         } finally {
            key.Close();
         }
      }

      public void SendTestMail(string to, string subject, string message, EMailOptionsTO eMailOptions)
      {
         // The helper is disposed when the block ends, even if sending fails; no CC addresses are
         // passed.
         using(EMailHelper mailHelper = new EMailHelper(eMailOptions.SMTPServer, eMailOptions.SMTPPort, eMailOptions.SMTPSSL, eMailOptions.EMailAddress, eMailOptions.SMTPUser, eMailOptions.SMTPPassword)) {
            mailHelper.SendMail(to, null, subject, message, false);
         }
      }

      public bool WriteBackupSet(BackupSetTO backupSet, bool allowCreate = true)
      {
         ArgumentChecker.CheckNotNull(backupSet, nameof(backupSet));
         // Returns Write's result; allowCreate defaults to true when the caller omits it.
         return backupSet.Write(FileSystem.Instance, allowCreate);
      }
   }
}
