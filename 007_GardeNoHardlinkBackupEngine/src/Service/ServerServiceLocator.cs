/*
 * Builds a fresh set of four services in one shared locator, hosts each one, and later stops and
 * discards them. CreateServices replaces any existing locator under a lock. Start calls it, wraps
 * every registered service in a SingleServiceServer and saves that server as the service's tag.
 * Stop reads those tags back to shut the servers down in parallel, then disposes the locator and
 * clears it. Stop therefore depends on Start having tagged each service, and a later Start
 * rebuilds everything from scratch.
 */
using System;
using System.ServiceModel;
using System.Threading.Tasks;
using GardeNo.Logging;
using GardeNo.Net;
using GardeNo.Net.Services;
using GardeNo.Net.Services.Server;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.Service
{
    public class ServerServiceLocator
    {
        /// <summary>
        /// Guards replacement and teardown of the static locator so CreateServices and Stop don't
        /// interleave; the ServiceLocator getter reads the field without taking it.
        /// </summary>
        static readonly object lockWhileCreationOfServiceLocator = new object();
        static ServiceLocator serviceLocator = null;

        public static ServiceLocator ServiceLocator
        {
            get { return serviceLocator; }
        }

        /// <summary>
        /// Puts all services in the ServiceLocator.
        /// </summary>
        public static void CreateServices()
        {
            lock (lockWhileCreationOfServiceLocator)
            {
                // An earlier locator is disposed before being replaced, so calling this twice
                // leaves one live set of services.
                if (serviceLocator != null)
                    serviceLocator.Dispose();
                serviceLocator = new ServiceLocator();

                // One session service instance backs both the session interface and the backup
                // service, so both work on the same sessions.
                HardlinkBackupSessionService sessionService = new HardlinkBackupSessionService();
                serviceLocator.RegisterService<IHardlinkBackupSessionService>(sessionService);
                serviceLocator.RegisterService<IHardlinkBackupService>(new HardlinkBackupService(sessionService));
                serviceLocator.RegisterService<ISchedulingService>(new SchedulingService());
                serviceLocator.RegisterService<ICallbackSessionService>(new CallbackSessionService());
            }
        }

        /// <summary>
        /// Starts all services in ServiceLocator.
        /// </summary>
        public static void Start(IServiceHostFactory serviceHostFactory)
        {
            Logger.TimingStart("HardlinkBackup Start Services");
            CreateServices();
            foreach (var serviceType in ServiceLocator.AllServiceTypes)
            {
                Logger.TimingStart("HardlinkBackup Start Service {0}", serviceType.Name);
                SingleServiceServer service = new SingleServiceServer(serviceType, serviceHostFactory, ServiceLocator.GetService(serviceType));
                // The server is kept as the service's tag because Stop can reach it only through
                // this tag.
                ServiceLocator.GetServiceTaggable(serviceType).SetTag(service);
                // On a start failure the timing entry is logged and the exception rethrown, so
                // services later in the list are neither tagged nor started.
                try
                {
                    service.Start();
                    Logger.Timing("HardlinkBackup Start Service {0}", serviceType.Name);
                }
                catch
                {
                    Logger.Timing("HardlinkBackup Failed Start Service {0}", serviceType.Name);
                    throw;
                }
            }
        }

        /// <summary>
        /// Stop all services using parallel threads.
        /// </summary>
        public static void Stop(string serviceName)
        {
            lock (lockWhileCreationOfServiceLocator)
            {
                if (serviceLocator != null)
                {
                    Logger.TimingStart(LogLevel.Debug, "HardlinkBackup Stop Services: {0}", serviceName);
                    try
                    {
                        Type[] serviceTypes = ServiceLocator.AllServiceTypes;
                        // Servers are stopped concurrently; exceptions thrown by individual stops
                        // are gathered into one AggregateException.
                        Parallel.ForEach(serviceTypes, (serviceType) =>
                        {
                            if (serviceType != null)
                                serviceLocator.GetServiceTaggable(serviceType).GetTag<SingleServiceServer>().Stop();
                        });
                        Logger.Timing(LogLevel.Debug, "HardlinkBackup Stop Services: {0}", serviceName);
                    }
                    catch (AggregateException aggregateExceptions)
                    {
                        // The matching Timing call was skipped, so the pending start time is
                        // popped instead.
                        Logger.TimingPopStartTime();
                        Logger.Fatal("HardlinkBackup Stop Service {0} executed with Exceptions.", serviceName);
                        foreach (Exception e in aggregateExceptions.InnerExceptions)
                        {
                            Logger.Exception(e, null);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.TimingPopStartTime();
                        Logger.Exception(e, "HardlinkBackup Stop Services: {0}", serviceName);
                    }
                    // Runs after success or either catch, so an existing locator is always
                    // disposed and cleared; when the locator is already null, Stop does nothing.
                    serviceLocator.Dispose();
                    serviceLocator = null;
                }
            }
        }
    }
}
