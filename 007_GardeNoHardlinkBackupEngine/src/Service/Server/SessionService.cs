/*
 * Hosts a single-instance, multi-threaded WCF service that creates, tracks and closes sessions by
 * id. Each session is built by reflection from the implementation type registered for its session
 * interface. All registration and session state lives in two dictionaries guarded by lock(this),
 * and daemon session types are created and started as soon as they are registered. When a snapshot
 * file name is given, a timer periodically writes each snapshot-capable session to that file as
 * length-prefixed records, and ResumeFromSnapShot reads them back to recreate sessions.
 * SessionServiceClientCallback fans calls out to the attached client callback channels, drops any
 * channel that fails, and can wrap itself in a typed dynamic proxy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.Logging;
using GardeNo.Net;
using GardeNo.Net.Services;
using GardeNo.Threading;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;
using GardeNo.Utilities.Serialization;

namespace GardeNo.HardlinkBackup.Engine.Service.Server
{
  /// <summary>
  /// One instance serves every client and calls may run concurrently, so every access to the shared
  /// dictionaries below goes through lock(this); the lock is re-entrant, which lets locked methods
  /// call each other.
  /// </summary>
  [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false, IncludeExceptionDetailInFaults = true)]
  public class SessionService : ISessionService, ISessionManagementService, IDisposable
  {

    #region Constants

    /// <summary>
    /// User name given to daemon sessions that RegisterSessionImplementation creates on its own;
    /// their client process id is 0.
    /// </summary>
    public const string DEAMON_USER_NAME = "system";

    /// <summary>
    /// Period of the snapshot timer; RequestSnapShot can also fire it early.
    /// </summary>
    public static readonly TimeSpan SNAPSHOT_TIME_INTERVAL = TimeSpan.FromMinutes ( 30 );

    #endregion

    #region Fields

    /// <summary>
    /// Null disables snapshotting entirely: no timer is created, and ResumeFromSnapShot and the
    /// tick handler return at once.
    /// </summary>
    private readonly string mSnapshotFileName;
    private readonly SingleThreadTimer mTimerSnapshot;
    private readonly ISessionServiceService mServiceLocator;
    /// <summary>
    /// Maps a session interface type to the AbstractSession subclass that CreateSession
    /// instantiates for it.
    /// </summary>
    private readonly Dictionary<Type, Type> mSessionImplementationTypes = new Dictionary<Type, Type> ();
    /// <summary>
    /// Live sessions keyed by the 32-hex-digit id that CreateSession generates; entries leave only
    /// through CloseSession.
    /// </summary>
    private readonly Dictionary<string, AbstractSession> mSessions = new Dictionary<string, AbstractSession> ();

    #endregion

    #region Constructor

    public SessionService ( string snapshotFileName = null )
    {
      mSnapshotFileName = snapshotFileName;
      // The locator is handed to every session constructor so sessions can find other sessions and
      // ask for closing or snapshots without holding the service itself.
      mServiceLocator = new ISessionServiceService ( this );

      if ( mSnapshotFileName != null )
      {
        mTimerSnapshot = new SingleThreadTimer ( SNAPSHOT_TIME_INTERVAL, false );
        mTimerSnapshot.Tick += mTimerSnapshot_Tick;
        // The timer only starts when a file name is present; everything that touches
        // mTimerSnapshot afterwards checks for null or for a null file name first.
        mTimerSnapshot.Start ( false );
      }
      else mTimerSnapshot = null;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Compile-time checked form of the overload below; the constraints enforce the same rules that
    /// the runtime checks verify by reflection.
    /// </summary>
    public void RegisterSessionImplementation<TSessionType, TImplementationType> () where TSessionType : ISession where TImplementationType : AbstractSession, TSessionType
    {
      RegisterSessionImplementation ( typeof ( TSessionType ), typeof ( TImplementationType ) );
    }

    /// <summary>
    /// Validates the pair by reflection, then stores it. Registering an interface that is already
    /// registered first closes every session of that interface, so no session keeps running the old
    /// implementation.
    /// </summary>
    public void RegisterSessionImplementation ( Type sessionType, Type sessionImplementationType )
    {
      ArgumentChecker.CheckNotNull ( sessionType, "sessionType" );
      ArgumentChecker.CheckNotNull ( sessionImplementationType, "sessionImplementationType" );
      ArgumentChecker.CheckTrue ( typeof ( ISession ).IsAssignableFrom ( sessionType ), "sessionType is not derived from ISession!" );
      ArgumentChecker.CheckTrue ( sessionType.IsInterface, "sessionType is not interface!" );
      ArgumentChecker.CheckTrue ( typeof ( AbstractSession ).IsAssignableFrom ( sessionImplementationType ), "sessionImplementationType is not derived from AbstractSession!" );
      // Checked at registration so a bad type fails here instead of at the first CreateSession;
      // CreateSession repeats the check anyway.
      ArgumentChecker.CheckTrue ( sessionImplementationType.GetConstructor ( AbstractSession.CONSTRUCTOR_SIGNATURE ) != null, "{0} does not have Constructor with correct signature (Type sessionType, string sessionId, int clientProcessId, string username, AbstractSession.ISessionServiceService sessionService)!", sessionImplementationType.Name );

      lock ( this )
      {
        if ( mSessionImplementationTypes.ContainsKey ( sessionType ) )
        {
          // Close attempts go through CloseSession, which skips sessions that are executing, so
          // such a session can survive the replacement.
          foreach ( var sessionId in GetAllSessionIds ( TypeName.Create ( sessionType ) ) ) CloseSession ( sessionId );
          mSessionImplementationTypes[ sessionType ] = sessionImplementationType;
        }
        else mSessionImplementationTypes.Add ( sessionType, sessionImplementationType );
      }

      // Daemon types get an instance right away, created outside the registration lock and cast to
      // AbstractDeamonSession so it can be started.
      if ( typeof ( IDeamonSession ).IsAssignableFrom ( sessionType ) )
      {
        var sessionId = CreateSession ( TypeName.Create ( sessionType ), DEAMON_USER_NAME, 0 );
        ( ( AbstractDeamonSession ) GetSession ( sessionId ) ).Start ();
      }
    }

    /// <summary>
    /// Returns the implementation registered for an interface, or throws ArgumentException naming
    /// the interface when none is registered.
    /// </summary>
    private Type GetSessionImplementationTypes ( Type sessionType )
    {
      ArgumentChecker.CheckNotNull ( sessionType, "sessionType" );
      lock ( this )
      {
        if ( mSessionImplementationTypes.TryGetValue ( sessionType, out var type ) ) return type;
        throw new ArgumentException ( string.Format ( "No implementation registered: {0}", sessionType.FullName ) );
      }
    }

    /// <summary>
    /// Stops the timer first so no snapshot runs during shutdown, closes every session that is not
    /// disposing, and then deletes the snapshot file. A normal disposal therefore leaves nothing
    /// for ResumeFromSnapShot to restore.
    /// </summary>
    public void Dispose ()
    {
      if ( mTimerSnapshot != null ) mTimerSnapshot.Stop ();
      foreach ( var sessionId in GetAllSessionIds () )
      {
        try
        {
          // GetSession throws ArgumentException for ids that vanished or began disposing after the
          // id list was taken, which sends those ids to the silent catch below.
          GetSession ( sessionId );
          CloseSession ( sessionId );
        }
        catch ( ArgumentException )
        {
          // session has already been closed or is being closed
        }
        catch ( Exception e )
        {
          Logger.Exception ( e, "Failed to close session: {0}", sessionId );
          try
          {
            // Second close attempt after a logged failure; any error from it is dropped so the
            // remaining sessions still get closed.
            CloseSession ( sessionId );
          }
          catch
          {
            // ignore
          }
        }
      }

      if ( mSnapshotFileName != null )
      {
        try
        {
          // Missing file is expected when the last tick found nothing to save and deleted it.
          FileSystem.Instance.DeleteFile ( mSnapshotFileName );
        }
        catch ( FileNotFoundException )
        {
          // ignore
        }
        catch ( Exception e )
        {
          Logger.Exception ( e, "Failed to delete snapshot file: '{0}'", mSnapshotFileName );
        }
      }
    }

    /// <summary>
    /// Asks the timer to write a snapshot now rather than waiting for the next interval; does
    /// nothing when snapshotting is off.
    /// </summary>
    public void RequestSnapShot ()
    {
      if ( mTimerSnapshot != null ) mTimerSnapshot.FireImmediately ();
    }

    /// <summary>
    /// Rebuilds sessions from the snapshot file. Each record is an int32 length plus a
    /// DataContract-serialized SessionInfoTO, followed by an int32 length plus the session's own
    /// payload. Restored sessions get new ids and client process id -1; a session whose creation or
    /// restore fails is logged and skipped, and the rest are still read.
    /// </summary>
    public void ResumeFromSnapShot ()
    {
      if ( mSnapshotFileName == null ) return;
      lock ( this )
      {
        try
        {
          if ( !FileSystem.Instance.FileExists ( mSnapshotFileName ) ) return;

          // Timer is stopped while reading so no tick rewrites the file that is being read.
          mTimerSnapshot.Stop ();
          using ( var stream = FileSystem.Instance.Open ( mSnapshotFileName, FileMode.Open, System.IO.FileAccess.Read, FileShare.Read ) )
          {
            var streamLength = stream.Length;
            var serializer = new DataContractSerializer ( typeof ( SessionInfoTO ) );
            // Records are read until the position reaches the length taken before the loop, so the
            // file must hold only whole records.
            while ( stream.Position < streamLength )
            {
              SessionInfoTO sessionInfo;
              var infoSize = stream.ReadInt32 ();
              using ( var infoStream = new MemoryStream ( stream.ReadBuffer ( infoSize ) ) )
              {
                sessionInfo = ( SessionInfoTO ) serializer.ReadObject ( infoStream );
              }
              string sessionId = null;
              try
              {
                // Creation failures are caught here so the loop can still consume this record's
                // payload below.
                sessionId   = CreateSession ( sessionInfo.SessionTypeName, sessionInfo.UserName, -1 );
              }
              catch ( Exception e )
              {
                Logger.Exception ( e, "Failed to create session: '{0}', '{1}'", sessionInfo.Name, sessionInfo.UserName );
              }

              // Payload bytes are read before the null check, so a failed creation still advances
              // the stream past the record and the next record stays aligned.
              var itemSize = stream.ReadInt32 ();
              using ( var itemStream = new MemoryStream ( stream.ReadBuffer ( itemSize ) ) )
              {
                if ( sessionId == null ) continue;
                try
                {
                  var session = mSessions[ sessionId ];
                  // Name is set before the restore so the session has it while restoring, and set
                  // again afterwards so the saved name wins over anything RestoreSnapShot assigns.
                  session.Name = sessionInfo.Name;
                  session.RestoreSnapShot ( itemStream );
                  session.Name = sessionInfo.Name;
                }
                catch ( Exception e )
                {
                  // A session that fails to restore is removed rather than left half-initialised.
                  CloseSession ( sessionId );
                  Logger.Exception ( e, "Failed to restore session: {0}, '{1}', '{2}', '{3}'", sessionId, sessionInfo.Name, sessionInfo.UserName, sessionInfo.SessionType.Name );
                }
              }
            }
          }
        }
        catch ( Exception e )
        {
          Logger.Exception ( e, "Failed to resume session from shapshot." );
        }
      }

      // Restarts the timer that was stopped before reading; the early returns above leave this
      // line unreached.
      mTimerSnapshot.Start ( false );
    }

    /// <summary>
    /// Rewrites the whole snapshot file from current sessions, skipping disposing and terminated
    /// ones and any session whose SupportSnapshot is false. Runs under lock(this) so the session
    /// set cannot change mid-write.
    /// </summary>
    private void mTimerSnapshot_Tick ( SingleThreadTimer obj )
    {
      if ( mSnapshotFileName == null ) return;
      lock ( this )
      {
        try
        {
          // Counts written sessions; if it stays 0 the file is deleted below, so resume later
          // finds no file instead of an empty one.
          var snapshot = 0;
          using ( var stream = FileSystem.Instance.Open ( mSnapshotFileName, FileMode.Create, System.IO.FileAccess.Write, FileShare.None ) )
          {
            var serializer = new DataContractSerializer ( typeof ( SessionInfoTO ) );
            foreach ( var session in mSessions.Values.Where ( e => e.SessionState != SessionState.Disposing && !( e.SessionState == SessionState.Terminated ) ) )
            {
              if ( session.SupportSnapshot )
              {
                snapshot++;
                var sessionInfo = new SessionInfoTO
                {
                  SessionType  = session.SessionType,
                  SessionId    = session.SessionId,
                  SessionState = session.SessionState,
                  Name         = session.Name,
                  UserName     = session.UserName
                };
                // Lets the session add its own details to the info record before it is serialized.
                session.QuerySessionInfo ( sessionInfo );

                using ( var infoStream = new MemoryStream () )
                {
                  serializer.WriteObject ( infoStream, sessionInfo );
                  var infoStreamLength = ( int ) infoStream.Length;
                  stream.Write ( infoStreamLength );
                  // GetBuffer returns the backing array, which may be longer than the data, so
                  // only the first Length bytes are written after the length prefix.
                  stream.Write ( infoStream.GetBuffer (), 0, infoStreamLength );
                }

                using ( var   sessionStream = new MemoryStream () )
                { 
                  // Session writes its own state format; the service only frames it with a length
                  // so it can be handed back unchanged to RestoreSnapShot.
                  session.SaveSnapShot ( sessionStream );
                  var sessionStreamLength = ( int ) sessionStream.Length;
                  stream.Write ( sessionStreamLength );
                  stream.Write ( sessionStream.GetBuffer (), 0, sessionStreamLength );
                }
              }
            }

            // Closed explicitly so the file is released before the possible delete below, which is
            // still inside the using block's scope.
            stream.Close ();
          }

          if ( snapshot == 0 ) FileSystem.Instance.DeleteFile ( mSnapshotFileName );
        }
        catch ( Exception e )
        {
          Logger.Exception ( e, "Failed to write snapshot." );
        }
      }
    }

    #endregion

    #region ISessionService - Implementation

    /// <summary>
    /// Builds a session of the registered implementation for the given interface and returns its
    /// new id. For daemon interfaces, an existing session of the same interface makes the call
    /// fail, so at most one daemon per interface can be created here.
    /// </summary>
    public string CreateSession ( TypeName sessionType, string username, int clientProcessId )
    {
      ArgumentChecker.CheckNotNull ( sessionType, "sessionType" );
      string result;
      lock ( this )
      {
        if ( typeof ( IDeamonSession ).IsAssignableFrom ( sessionType.Type ) )
        {
          ArgumentChecker.CheckTrue ( GetAllSessionIds ( sessionType ).Length == 0, "Session of type IDeamonSession exists already, only on instance per time is supported. Type:'{0}'", sessionType.FullName );
        }

        // Format "N" gives 32 hex digits without hyphens.
        var sessionId = Guid.NewGuid ().ToString ( "N" );
        Logger.Info ( "Creating new session, sessionId:'{0}', sessionType:'{1}', username:'{2}', clientProcessId:'{3}'", sessionId, sessionType.FullName, username, clientProcessId );

        var sessionSystemType = sessionType.Type;
        var type = GetSessionImplementationTypes ( sessionSystemType );
        var con  = type.GetConstructor ( AbstractSession.CONSTRUCTOR_SIGNATURE );
        if ( con == null ) throw new ArgumentException ( string.Format ( "{0} does not have Constructor with correct signature (Type sessionType, string sessionId, int clientProcessId, string username, AbstractSession.ISessionServiceService sessionService)!", type ) );
        // Arguments are passed in the order of AbstractSession.CONSTRUCTOR_SIGNATURE; the
        // requested interface type is stored as the session's SessionType, which the id lookups
        // later compare against.
        var session = ( AbstractSession ) con.Invoke ( new object[] { sessionSystemType, sessionId, clientProcessId, username, mServiceLocator } );
        mSessions.Add ( sessionId, session );
        // Called inside the lock; the timer decides when the write actually runs.
        RequestSnapShot ();
        result = sessionId;
      }

      return result;
    }

    /// <summary>
    /// Resolves an id to its session, treating unknown ids and sessions in Disposing state alike:
    /// both are logged and raise ArgumentException, which Dispose relies on.
    /// </summary>
    AbstractSession GetSession ( string sessionId )
    {
      ArgumentChecker.CheckNotNull ( sessionId, "sessionId" );
      lock ( this )
      {
        AbstractSession session = null;
        if ( mSessions.TryGetValue ( sessionId, out session ) )
        {
          if ( session.SessionState != SessionState.Disposing ) return session;
        }

        Logger.Error ( "Given sessionId '{0}' is not valid!", sessionId );
        throw new ArgumentException ( string.Format ( "Given sessionId '{0}' is not valid!", sessionId ) );
      }
    }

    /// <summary>
    /// Null type means every session; otherwise the TypeName is turned into a Type for the overload
    /// below.
    /// </summary>
    public string[] GetAllSessionIds ( TypeName sessionType )
    {
      var type = sessionType == null ? null : sessionType.Type;
      return GetAllSessionIds ( type );
    }

    /// <summary>
    /// Returns ids of sessions that are not disposing, filtered by exact equality of SessionType
    /// with the given interface; a session registered under a derived interface does not match its
    /// base. Null selects all.
    /// </summary>
    string[] GetAllSessionIds ( Type sessionType = null )
    {
      var type = sessionType;
      lock ( this )
      {
        return mSessions.Values
                        .Where ( session => session.SessionState != SessionState.Disposing )
                        .Where ( session => type == null || session.SessionType == type )
                        .Select ( session => session.SessionId ).ToArray ();
      }
    }

    public string GetDeamonSessionId ( TypeName sessionType )
    {
      ArgumentChecker.CheckNotNull ( sessionType, "sessionType" );
      return GetDeamonSessionId ( sessionType.Type );
    }

    /// <summary>
    /// Returns the id of the first non-disposing session of a daemon interface, or null when there
    /// is none; a non-daemon type raises an ArgumentException.
    /// </summary>
    string GetDeamonSessionId ( Type type )
    {
      ArgumentChecker.CheckNotNull ( type, "sessionType" );
      ArgumentChecker.CheckTrue ( typeof ( IDeamonSession ).IsAssignableFrom ( type ), "sessionType is no derivate of IDeamonSession" );
      lock ( this )
      {
        return mSessions.Values.Where ( session => session.SessionState != SessionState.Disposing && session.SessionType == type ).FirstOrDefault ()?.SessionId;
      }
    }

    /// <summary>
    /// Removes and disposes a session unless it is executing an action, in which case only a
    /// warning is logged and nothing is thrown. Unknown ids are ignored silently.
    /// </summary>
    public void CloseSession ( string sessionId )
    {
      AbstractSession session = null;
      lock ( this )
      {
        if ( mSessions.TryGetValue ( sessionId, out session ) )
        {
          if ( session.SessionState != SessionState.Executing )
          {
            Logger.Info ( "Closing session, sessionId:'{0}', username:'{1}', clientProcessId:'{2}'", sessionId, session.UserName, session.ClientProcessId );
            mSessions.Remove ( sessionId );
          }
          else
          {
            Logger.Warn ( "Cannot close session, session is executing action, sessionId:'{0}', username:'{1}', clientProcessId:'{2}'", sessionId, session.UserName, session.ClientProcessId );
            // Clearing the local makes the code after the lock skip disposal for an executing
            // session.
            session = null;
          }
        }
      }

      //Disposing of session must be outside of current lock to avoid dead locks
      if ( session != null )
      {
        session.Dispose ();
        // Requests a new snapshot so a closed session is not restored from an older file.
        RequestSnapShot ();
      }
    }

    /// <summary>
    /// The lock is held across listing and querying so every id found is still present when
    /// GetSession reads it.
    /// </summary>
    public SessionInfoTO[] GetAllSessionInfos ( TypeName sessionType )
    {
      lock ( this )
      {
        var sessionIds = GetAllSessionIds ( sessionType );
        var result     = new SessionInfoTO[ sessionIds.Length ];
        for ( var i = 0; i < result.Length; i++ )
        {
          var session = GetSession ( sessionIds[ i ] );
          result[ i ] = new SessionInfoTO
          {
            SessionType  = session.SessionType,
            SessionId    = session.SessionId,
            SessionState = session.SessionState,
            Name         = session.Name,
            UserName     = session.UserName
          };
          session.QuerySessionInfo ( result[ i ] );
        }

        return result;
      }
    }

    /// <summary>
    /// Finds non-disposing sessions of the type whose Name equals the given name. With several
    /// matches it prefers one in Executing, then one in Init, then the first found; for example
    /// matches in states Init and Executing return the Executing one. Returns null when nothing
    /// matches.
    /// </summary>
    public SessionInfoTO GetSessionInfo ( TypeName sessionType, string name )
    {
      ArgumentChecker.CheckNotNull ( name, "name" );
      lock ( this )
      {
        var sessionInfos = GetAllSessionIds ( sessionType ).Select ( GetSession ).Where ( e => e != null && e.Name != null && e.Name.Equals ( name ) )
                                                           .Select ( e =>
                                                                     {
                                                                       var result = new SessionInfoTO
                                                                       {
                                                                         SessionType  = e.SessionType,
                                                                         SessionId    = e.SessionId,
                                                                         SessionState = e.SessionState,
                                                                         Name         = e.Name,
                                                                         UserName     = e.UserName
                                                                       };
                                                                       e.QuerySessionInfo ( result );
                                                                       return result;
                                                                     } ).ToArray ();
        if ( sessionInfos.Length == 0 ) return null;
        if ( sessionInfos.Length == 1 ) return sessionInfos[ 0 ];
        var sessionInfo = sessionInfos.FirstOrDefault ( e => e.SessionState == SessionState.Executing );
        if ( sessionInfo != null ) return sessionInfo;
        sessionInfo = sessionInfos.FirstOrDefault ( e => e.SessionState == SessionState.Init );
        if ( sessionInfo != null ) return sessionInfo;
        return sessionInfos[ 0 ];
      }
    }

    /// <summary>
    /// Attaches the caller's duplex callback channel to the session; OperationContext.Current is
    /// only set inside a service call, so this works only when invoked through the service.
    /// </summary>
    public void ConnectSession ( string sessionId, string username, int clientProcessId )
    {
      ArgumentChecker.CheckNotNull ( sessionId, "sessionId" );
      var session        = GetSession ( sessionId );
      var clientCallback = OperationContext.Current.GetCallbackChannel<ISessionServiceCallback> ();
      Logger.Info ( "Connecting session, sessionId: '{0}', clientCallback: '{1}', username: '{2}'", sessionId, clientCallback, username );
      session.Attach ( clientCallback );
    }

    /// <summary>
    /// Same lookup as ConnectSession, but every error including an invalid id is logged at fatal
    /// level and swallowed, so disconnecting never faults the client.
    /// </summary>
    public void DisconnectSession ( string sessionId )
    {
      ArgumentChecker.CheckNotNull ( sessionId, "sessionId" );
      try
      {
        var session        = GetSession ( sessionId );
        var clientCallback = OperationContext.Current.GetCallbackChannel<ISessionServiceCallback> ();
        Logger.Info ( "Disconnecting session, sessionId: '{0}', clientCallback: '{1}'", sessionId, clientCallback );
        session.Detach ( clientCallback );
      }
      catch ( Exception e )
      {
        Logger.Exception ( LogLevel.Fatal, e, "Error occurred while disconnection session, sessionId: {0}", sessionId );
      }
    }

    TypeName ISessionService.GetSessionType ( string sessionId )
    {
      ArgumentChecker.CheckNotNull ( sessionId, "sessionId" );
      return TypeName.Create ( GetSession ( sessionId ).SessionType );
    }

    public SessionState GetSessionState ( string sessionId )
    {
      ArgumentChecker.CheckNotNull ( sessionId, "sessionId" );
      return GetSession ( sessionId ).SessionState;
    }

    public string GetName ( string sessionId )
    {
      ArgumentChecker.CheckNotNull ( sessionId, "sessionId" );
      return GetSession ( sessionId ).Name;
    }

    public int GetClientProcessId ( string sessionId )
    {
      ArgumentChecker.CheckNotNull ( sessionId, "sessionId" );
      return GetSession ( sessionId ).ClientProcessId;
    }

    public string GetUserName ( string sessionId )
    {
      ArgumentChecker.CheckNotNull ( sessionId, "sessionId" );
      return GetSession ( sessionId ).UserName;
    }

    /// <summary>
    /// Runs a method on the session, or on the object behind targetPropertyName, and returns the
    /// serialized result produced by SerializeCallHelper.
    /// </summary>
    public byte[] CallMethod ( string sessionId, string targetPropertyName, string targetType, string methodName, byte[][] parameters )
    {
      ArgumentChecker.CheckNotNull ( sessionId, "sessionId" );
      ArgumentChecker.CheckNotNull ( targetType, "targetType" );
      ArgumentChecker.CheckNotNull ( methodName, "methodName" );

      return SerializeCallHelper.CallLocalMethod ( GetSession ( sessionId ), targetPropertyName, targetType, methodName, parameters );
    }

    /// <summary>
    /// Same dispatch as CallMethod, but the serialized result is discarded.
    /// </summary>
    public void CallActionMethod ( string sessionId, string targetPropertyName, string targetType, string methodName, byte[][] parameters )
    {
      ArgumentChecker.CheckNotNull ( sessionId, "sessionId" );
      ArgumentChecker.CheckNotNull ( targetType, "targetType" );
      ArgumentChecker.CheckNotNull ( methodName, "methodName" );

      SerializeCallHelper.CallLocalMethod ( GetSession ( sessionId ), targetPropertyName, targetType, methodName, parameters );
    }

    #endregion

    /// <summary>
    /// Debug dump listing each registered interface-to-implementation pair and each session on its
    /// own tab-indented line.
    /// </summary>
    public override String ToString ()
    {
      return $"{Environment.NewLine}{GetType().Name}{Environment.NewLine}Registered Types:{mSessionImplementationTypes.ToString ( e => $"{e.Key} -> {e.Value}", "\t" + Environment.NewLine, null )}{Environment.NewLine}Sessions: {mSessions.ToString ( e => $"{e}", "\t" + Environment.NewLine, null )}";
    }

    /// <summary>
    /// Service locator handed to sessions, in which the services are other sessions looked up by
    /// their interface type through the owning SessionService.
    /// </summary>
    private sealed class ISessionServiceService : AbstractSession.ISessionServiceService, IServiceLocator
    {
      private readonly SessionService mSessionService;

      public ISessionServiceService ( SessionService sessionService )
      {
        ArgumentChecker.CheckNotNull ( sessionService, "sessionService" );
        mSessionService = sessionService;
      }

      public bool HasService<TServiceType> ()
      {
        return HasService ( typeof ( TServiceType ) );
      }

      public TServiceType GetService<TServiceType> ()
      {
        return ( TServiceType ) GetService ( typeof ( TServiceType ) );
      }

      public bool HasService ( Type serviceType )
      {
        // True only when exactly one non-disposing session has this exact type; zero or several
        // give false.
        return mSessionService.GetAllSessionIds ( serviceType ).Length == 1;
      }

      public object GetService ( Type serviceType )
      {
        var ids = mSessionService.GetAllSessionIds ( serviceType );
        if ( ids.Length == 1 ) return mSessionService.GetSession ( ids[ 0 ] );
        // Zero or more than one match both end here, so callers should test HasService first or
        // use GetServices.
        throw new ArgumentException ( string.Format ( "No or to many service services of type '{0}' found!", serviceType.FullName ) );
      }

      public TServiceType[] GetServices<TServiceType> ()
      {
        return GetServices ( typeof ( TServiceType ) ).Cast<TServiceType> ().ToArray ();
      }

      public object[] GetServices ( Type serviceType )
      {
        // Returns every matching session, possibly none, in dictionary order.
        return mSessionService.GetAllSessionIds ( serviceType ).Select ( x => ( object ) mSessionService.GetSession ( x ) ).ToArray ();
      }

      public void CloseSession ( string sessionId )
      {
        mSessionService.CloseSession ( sessionId );
      }

      public void RequestSnapShot ()
      {
        mSessionService.RequestSnapShot ();
      }
    }

  }

  /// <summary>
  /// Combines several client callback channels into one ISessionServiceCallback: each call goes to
  /// every attached channel, and a channel that throws is removed.
  /// </summary>
  public class SessionServiceClientCallback : ISessionServiceCallback
  {

    /// <summary>
    /// Copy-on-write array: attach and remove replace the array under the lock, so GetCallbacks can
    /// hand out the current array and callers iterate it without locking while changes go to a new
    /// array.
    /// </summary>
    private ISessionServiceCallback[] mISessionServiceCallback = new ISessionServiceCallback[ 0 ];

    public SessionServiceClientCallback () { }

    /// <summary>
    /// Adding a channel that is already present has no effect.
    /// </summary>
    public void AttachCallback ( ISessionServiceCallback callback )
    {
      ArgumentChecker.CheckNotNull ( callback, "callback" );
      lock ( this )
      {
        if ( mISessionServiceCallback.FindIndexOf ( callback ) < 0 )
        {
          mISessionServiceCallback = mISessionServiceCallback.Add ( callback );
        }
      }
    }

    public void RemoveCallback ( ISessionServiceCallback callback )
    {
      ArgumentChecker.CheckNotNull ( callback, "callback" );
      lock ( this )
      {
        mISessionServiceCallback = mISessionServiceCallback.Remove ( callback );
      }
    }

    public Boolean IsAlive
    {
      get
      {
        lock ( this )
        {
          return mISessionServiceCallback != null && mISessionServiceCallback.Length > 0;
        }
      }
    }

    /// <summary>
    /// Hands out the current array and reports whether it has any entries, so callers can return
    /// early when no client is attached.
    /// </summary>
    private Boolean GetCallbacks ( out ISessionServiceCallback[] callback )
    {
      lock ( this )
      {
        callback = mISessionServiceCallback;
        return mISessionServiceCallback != null && mISessionServiceCallback.Length > 0;
      }
    }

    /// <summary>
    /// Any failure removes the channel for good; the exception is not logged or rethrown.
    /// </summary>
    private void OnCallbackFailure ( ISessionServiceCallback callback, Exception e )
    {
      RemoveCallback ( callback );
    }

    #region ISessionServiceClientCallback Implementation

    public String GetClientId ()
    {
      // First id from GetClientIds, or null when there are no channels or all of them failed.
      return GetClientIds ().FirstOrDefault ();
    }

    /// <summary>
    /// Collects one id per channel that answers; failing channels are removed and contribute
    /// nothing.
    /// </summary>
    public String[] GetClientIds ()
    {
      if ( !GetCallbacks ( out var callbacks ) ) return new String[ 0 ];

      var result = new List<String> ();
      foreach ( var e in callbacks )
      {
        try
        {
          result.Add ( e.GetClientId () );
        }
        catch ( Exception ex )
        {
          OnCallbackFailure ( e, ex );
        }
      }

      return result.ToArray ();
    }

    public void SessionStateChanged ( SessionState sessionState )
    {
      if ( !GetCallbacks ( out var callbacks ) ) return;

      foreach ( var e in callbacks )
      {
        try
        {
          e.SessionStateChanged ( sessionState );
        }
        catch ( Exception ex )
        {
          OnCallbackFailure ( e, ex );
        }
      }
    }

    public void PropertyChanged ( string propertyName )
    {
      if ( !GetCallbacks ( out var callbacks ) ) return;

      foreach ( var e in callbacks )
      {
        try
        {
          e.PropertyChanged ( propertyName );
        }
        catch ( Exception ex )
        {
          OnCallbackFailure ( e, ex );
        }
      }
    }

    /// <summary>
    /// Calls every channel in turn and returns the first non-null result. An ExceptionFault from a
    /// client rethrows the client's exception and stops the loop, so later channels are not called;
    /// other errors only drop the failing channel.
    /// </summary>
    Byte[] ISessionServiceCallback.CallMethod ( string targetPropertyName, string methodName, string targetType, byte[][] parameters )
    {
      if ( !GetCallbacks ( out var callbacks ) ) return null;

      Byte[] result = null;
      foreach ( var e in callbacks )
      {
        try
        {
          var r = e.CallMethod ( targetPropertyName, methodName, targetType, parameters );
          if ( result == null ) result = r;
        }
        catch ( FaultException<ExceptionFault> ex )
        {
          throw ex.Detail.Exception;
        }
        catch ( Exception ex )
        {
          OnCallbackFailure ( e, ex );
        }
      }

      return result;
    }

    /// <summary>
    /// Same fan-out and fault handling as CallMethod, without a result.
    /// </summary>
    void ISessionServiceCallback.CallActionMethod ( string targetPropertyName, string methodName, string targetType, byte[][] parameters )
    {
      if ( !GetCallbacks ( out var callbacks ) ) return;

      foreach ( var e in callbacks )
      {
        try
        {
          e.CallActionMethod ( targetPropertyName, methodName, targetType, parameters );
        }
        catch ( FaultException<ExceptionFault> ex )
        {
          throw ex.Detail.Exception;
        }
        catch ( Exception ex )
        {
          OnCallbackFailure ( e, ex );
        }
      }
    }

    #endregion

    /// <summary>
    /// Builds a dynamic proxy of TProxy whose method calls are serialized and sent through this
    /// object to every client channel, aimed at targetPropertyName on the client side.
    /// </summary>
    public TProxy CreateCallbackProxy<TProxy> ( string targetPropertyName = null )
    {
      var type    = typeof ( TProxy );
      var handler = new SessionClientCallbackProxyInvocationHandler ( this, targetPropertyName );
      return ( TProxy ) ProxyFactory.GetInstance ().Create ( handler, type, true );
    }

    /// <summary>
    /// Turns each proxy call into a serialized remote call through the given callback channel.
    /// </summary>
    private sealed class SessionClientCallbackProxyInvocationHandler : IProxyInvocationHandler
    {

      private readonly ISessionServiceCallback mSessionServiceClientCallback;
      private readonly string                  mTargetPropertyName;

      public SessionClientCallbackProxyInvocationHandler ( ISessionServiceCallback sessionServiceClientCallback, string targetPropertyName )
      {
        ArgumentChecker.CheckNotNull ( sessionServiceClientCallback, "sessionServiceClientCallback" );
        mSessionServiceClientCallback = sessionServiceClientCallback;
        mTargetPropertyName           = targetPropertyName;
      }

      /// <summary>
      /// Void methods marked FireAndForget go through CallActionMethod and yield null; every other
      /// method, void or not, goes through CallMethod and waits for a serialized result.
      /// </summary>
      public object Invoke ( object proxy, MethodInfo targetMethod, object[] args )
      {
        if ( targetMethod.ReturnType == typeof ( void ) && targetMethod.GetCustomAttribute<FireAndForgetAttribute> ( true ) != null )
        {
          return SerializeCallHelper.CallRemoteMethod ( ( methodName, targetType, parameters ) =>
                                                        {
                                                          mSessionServiceClientCallback.CallActionMethod ( mTargetPropertyName, methodName, targetType, parameters );
                                                          return null;
                                                        }, targetMethod, args );
        }

        return SerializeCallHelper.CallRemoteMethod ( SerializeCall, targetMethod, args );
      }

      /// <summary>
      /// Forwards an already serialized call to the channel's CallMethod, adding the stored target
      /// property name.
      /// </summary>
      private byte[] SerializeCall ( string methodName, string targetType, byte[][] parameters )
      {
        return mSessionServiceClientCallback.CallMethod ( mTargetPropertyName, methodName, targetType, parameters );
      }

    }

  }

}
