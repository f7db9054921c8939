/*
 * Base for server sessions started once by a client. Start moves the session from Init to
 * Executing and runs the OnStart hook inside that state change.
 */
#region

using System;
using GardeNo.Utilities;

#endregion

namespace GardeNo.HardlinkBackup.Engine.Service.Server {
  public abstract class AbstractDeamonSession : AbstractSession, IDeamonSession {
    protected AbstractDeamonSession(Type sessionType, string sessionId, int clientProcessId, string userName,
                                    ISessionServiceService sessionService) :
                                      base(sessionType, sessionId, clientProcessId, userName, sessionService) { }

    #region IDeamonSession Members

    public void Start() {
      // A second Start throws because the state is no longer Init. Clients hear of Executing when
      // the using block ends, after OnStart returns or throws.
      ArgumentChecker.CheckTrueState(SessionState == SessionState.Init, @"Session already executed");
      using (ChangeSessionState(SessionState.Executing)) {
        OnStart();
      }
    }

    #endregion

    protected virtual void OnStart() {}
  }
}
