using System;
using System.Threading;

namespace GardeNo.Win32 {
    [Flags]
    public enum ServiceRights {
        QueryConfig         = 0x0001,       // QueryServiceConfig(), QueryServiceConfig2()
        ChangeConfig        = 0x0002,       // ChangeServiceConfig(), ChangeServiceConfig2(), DeleteService(),
                                            //	 ChangeServiceConfigInGroup()
        QueryStatus         = 0x0004,       // QueryServiceStatus(), QueryServiceStatusEx()
        EnumerateDependants = 0x0008,       // EnumDependentServices()
        Start               = 0x0010,       // StartService(), StartServiceInGroup()
        Stop                = 0x0020,       // ControlService()
        PauseContinue       = 0x0040,       // ControlService()
        Interrogate         = 0x0080,       // ControlService() with SERVICE_CONTROL_INTERROGATE
        UserDefinedControl  = 0x0100,       // ControlService() - user-defined control code
        Delete              = 0x00010000,   // DeleteService()

        StandardRightsRequired = 0xF0000,

        AllAccess              = (StandardRightsRequired | QueryConfig | ChangeConfig | QueryStatus |
                                  EnumerateDependants | Start | Stop | PauseContinue | Interrogate |
                                  UserDefinedControl | Delete)
    }

    [Flags]
    public enum ServiceManagerRights {
        Connect                = 0x0001, // Required to connect to the service control manager
        CreateService          = 0x0002, // Required to call the CreateService function to create a service object and add it to the database
        EnumerateService       = 0x0004, // Required to call the EnumServicesStatus or EnumServicesStatusEx function to list the services that are in the database
        Lock                   = 0x0008, // Required to call the LockServiceDatabase function to acquire a lock on the database
        QueryLockStatus        = 0x0010, // Required to call the QueryServiceLockStatus function to retrieve the lock status information for the database
        ModifyBootConfig       = 0x0020, // Required to call the NotifyBootConfigStatus function

        StandardRightsRequired = 0xF0000,

        AllAccess              = (StandardRightsRequired | Connect | CreateService | EnumerateService | Lock | QueryLockStatus | ModifyBootConfig)
    }

    public enum ServiceBootFlag {
        Start         = 0x00000000,
        SystemStart   = 0x00000001,
        AutoStart     = 0x00000002,
        DemandStart   = 0x00000003,
        Disabled      = 0x00000004
    }

    public enum ServiceState {
        Unknown = -1, // The state cannot be (has not been) retrieved.
        NotFound = 0, // The service is not known on the host server.
        Stop = 1,
        Run = 2,
        Stopping = 3,
        Starting = 4,
    }

    public enum ServiceControl {
        Stop        = 0x00000001,
        Pause       = 0x00000002,
        Continue    = 0x00000003,
        Interrogate = 0x00000004,
        Shutdown    = 0x00000005,
        ParamChange = 0x00000006,
        NetBindAdd  = 0x00000007,
        NetBindRemove    = 0x00000008,
        NetBindEnable    = 0x00000009,
        NetBindDisable   = 0x0000000A
    }

    public enum ServiceError {
        Ignore   = 0x00000000,
        Normal   = 0x00000001,
        Severe   = 0x00000002,
        Critical = 0x00000003
    }
}
