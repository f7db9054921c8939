/*
 * Builds the process-wide set of service implementations and hosts each one in its own
 * SingleServiceServer. Start first calls CreateServices, which, under a lock, disposes any
 * previous locator and registers the general, scheduling, callback and session services. It also
 * maps the session interfaces to their classes and resumes sessions from an optional snapshot
 * file. Start then creates a server for each registered service type, keeps it in tag slot 0 and
 * starts it. Stop reads those tags back, stops all servers in parallel, logs failures, and
 * disposes and clears the locator.
 */
using System;
using System.Threading.Tasks;
using JetBrains.Annotations;
using GardeNo.Logging;
using GardeNo.Net;
using GardeNo.Net.Services;
using GardeNo.Net.Services.Server;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.Service.Server {
   public static class HardlinkBackupServiceFactory {
      private static readonly object SERVERS_LOCK = new object();
      /// <summary>
      /// Written only under SERVERS_LOCK; the ServiceLocator getter reads it without taking the
      /// lock.
      /// </summary>
      private static ServiceLocator SERVERS;

      [CanBeNull] public static ServiceLocator ServiceLocator { [CanBeNull] get { return SERVERS; } }

      private static void CreateServices(string serviceName, bool allowSnapshots)
      {
         lock(SERVERS_LOCK) {
            // Calling Start again replaces the old locator, and the old one is disposed first.
            if (SERVERS != null) {
               SERVERS.Dispose();
            }

            SERVERS = new ServiceLocator();

            SERVERS.RegisterService<IHardlinkBackupService>(new HardlinkBackupService());
            SERVERS.RegisterService<ISchedulingService>(new SchedulingService());
            SERVERS.RegisterService<ICallbackSessionService>(new CallbackSessionService());

            var snapShotPath = GetSnapShotPath();
            // Null when no base folder was found or snapshots are disabled; otherwise the base
            // folder plus "<serviceName>.snap", so a service named "Backup" uses "Backup.snap".
            snapShotPath = snapShotPath == null || !allowSnapshots ? null : PathUtilities.CombinePaths(snapShotPath, $"{serviceName}.snap");
            var sessionService = new SessionService(snapShotPath);
            // One SessionService object is registered under both contracts.
            SERVERS.RegisterService<ISessionManagementService>(sessionService);
            SERVERS.RegisterService<ISessionService>(sessionService);
            sessionService.RegisterSessionImplementation<IBackupSession, BackupSession>();
            sessionService.RegisterSessionImplementation<IRestoreSession, RestoreSession>();
            sessionService.RegisterSessionImplementation<INotificationSession, NotificationSession>();
            sessionService.RegisterSessionImplementation<IRemindersSession, RemindersSession>();

            // Called last, after all four session implementations have been registered.
            sessionService.ResumeFromSnapShot();
         }
      }

      /// <summary>
      /// Start runs outside the lock. The first server that fails to start rethrows after
      /// relabelling its timing log entry, and servers started before it are left running.
      /// </summary>
      public static void Start(string serviceName, IServiceHostFactory serviceHostFactory, bool allowSnapshots)
      {
         CreateServices(serviceName, allowSnapshots);

         foreach(var serviceType in ServiceLocator.AllServiceTypes) {
            Logger.Info("serviceType: {0}", serviceType.Name);
            using(var timingLogger = Logger.LogTiming("Created {0}", serviceType.Name)) {
               var server = new SingleServiceServer(serviceType, serviceHostFactory, ServiceLocator.GetService(serviceType));
               // Tag slot 0 holds the server so that Stop can find and stop it later.
               ServiceLocator.GetServiceTaggable(serviceType).SetTag(server, 0);
               try {
                  server.Start();
               } catch {
                  timingLogger.SetMessage("Starting Problem with {0}", serviceType.Name);
                  throw;
               }
            }
         }
      }

      /// <summary>
      /// serviceName is used only in log text. An exception thrown inside the parallel body reaches
      /// here as an AggregateException, and each inner exception is logged as fatal. Disposal and
      /// clearing happen whether or not any stop failed.
      /// </summary>
      public static void Stop(string serviceName)
      {
         lock(SERVERS_LOCK) {
            if (SERVERS != null) {
               try {
                  // Captures the locator in a local variable so the parallel lambdas use the
                  // instance this call is stopping.
                  var services = SERVERS;
                  Parallel.ForEach(ServiceLocator.AllServiceTypes,
                                   serviceType => {
                                      if (serviceType != null) {
                                         Logger.Info("serviceType '{0}' will be stopped", serviceType.Name);
                                         using(var timingLogger = Logger.LogTiming("{0} stopped", serviceType.Name)) {
                                            try {
                                               services.GetServiceTaggable(serviceType).GetTag<SingleServiceServer>(0).Stop();
                                            } catch {
                                               timingLogger.SetMessage("Error while shutting down server {0}", serviceType.Name);
                                               throw;
                                            }
                                         }
                                      }
                                   });
               } catch (AggregateException aex) {
                  foreach(var ex in aex.InnerExceptions) {
                     Logger.Exception(LogLevel.Fatal, ex, "Shutdown after exception before termination of service '{0}'!", serviceName);
                  }
               } catch (Exception ex) {
                  Logger.Exception(LogLevel.Fatal, ex, "Shutdown after exception before termination of service '{0}'!", serviceName);
               }

               SERVERS.Dispose();
               SERVERS = null;
            }
         }
      }

      /// <summary>
      /// Combines the common application data folder, the assembly company and the assembly name
      /// cut at its first dot, so a name "Alpha.Beta" yields ".../Alpha". A name with no dot, or
      /// one whose only dot is its first character, is kept whole. Without an assembly the bare
      /// folder is returned, and an empty folder is returned unchanged.
      /// </summary>
      private static string GetSnapShotPath()
      {
         var allUserCommonApplicationPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
         if(!String.IsNullOrEmpty(allUserCommonApplicationPath)) {
            var assembly = AssemblyHelper.GetAssembly();
            if(assembly != null) {
               allUserCommonApplicationPath = PathUtilities.CombinePaths(allUserCommonApplicationPath, AssemblyHelper.GetAssemblyCompany(assembly));
               var assemblyName = AssemblyHelper.GetAssemblyName(assembly);
               if(assemblyName.IndexOf('.') > 0) {
                  assemblyName = assemblyName.Substring(0, assemblyName.IndexOf('.'));
               }
               allUserCommonApplicationPath = PathUtilities.CombinePaths(allUserCommonApplicationPath, assemblyName);
            }
         }

         return allUserCommonApplicationPath;
      }
   }
}
