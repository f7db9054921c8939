/*
 * Tracks whether the machine is online on an allowed network. CheckOnline lists the connected
 * network profiles and reports online only when at least one of them, followed up through its
 * parents, never meets a forbidden profile name. The result is stored with SetValue and, when
 * offline, explained in the reason parameters. Attaching listeners starts a 30-second
 * single-thread recheck timer, and removing them stops it. While the timer is off, every value
 * read triggers a fresh check.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using GardeNo.Logging;
using GardeNo.States;
using GardeNo.Threading;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;
using GardeNo.Win32;

#endregion

namespace GardeNo.HardlinkBackup.Engine.IO
  {
  public class NetworkConnectionWatcherState:AbstractBooleanState, IConditionalBooleanState
    {
    public const string STOP_REASON_FORBIDDEN_NETWORK_PROFILE = "RestrictedNetwork";
    public static readonly TimeSpan RECHECK_INTERVAL = TimeSpan.FromSeconds(30);
    private readonly SingleThreadTimer m_recheckTimer;
    private readonly HashSet<string> m_forbiddenProfileNames = new HashSet<string>();
    private NetworkAdapterHelper.NetworkProfile[] m_connectedProfiles;

    private StringParameters m_reasonParameters = new StringParameters("reasonParameters");

    public NetworkConnectionWatcherState(string name, IEnumerable<string> forbiddenProfileNames):base(name, false)
      {
      if(forbiddenProfileNames!=null)
        foreach(string forbiddenProfileName in forbiddenProfileNames)
          if(forbiddenProfileName!=null)
            {
            m_forbiddenProfileNames.Add(forbiddenProfileName);
            }
      m_recheckTimer=new SingleThreadTimer("ConnectionProfile"+m_forbiddenProfileNames.ToString(", ")+"\\checker", RECHECK_INTERVAL, false);
      m_recheckTimer.Tick+=OnCheckAvailability;
      }

    /// <summary>
    /// Gets a <see cref="Boolean"/> value indicating whether the machine is online.
    /// </summary>
    public bool IsOnline
      {
      get {return Value;}
      }

    public StringParameters StopReasonParameters
      {
      get {return m_reasonParameters;}
      }

    public bool CheckOnline()
      {
      try
        {
        m_connectedProfiles=NetworkAdapterHelper.ListNetworkProfiles(null, true, false).Where(e => e.Connected).ToArray();
        // A profile is allowed when the walk from it up through Parent ends at null without
        // meeting a forbidden name. Example: forbidden {"Public"} and one connected "Office"
        // profile whose parent is "Public": the walk stops on "Public", so online is false and the
        // reason is RestrictedNetwork.
        bool online= m_connectedProfiles.Any(e => {
          while(e!=null && !m_forbiddenProfileNames.Contains(e.Name))
             {
             e=e.Parent;
             }
          return e==null;
                                       });
        SetValue(online);
       
        if(!online)
          {
          // Names every connected profile, since m_connectedProfiles holds all of them. No
          // connected profile gives an empty list and the reason NotConnected.
          m_reasonParameters["connectionProfiles"]=string.Join(", ", m_connectedProfiles.Select(e => e.Name));
          m_reasonParameters["reason"]=m_connectedProfiles.Length==0?"NotConnected":STOP_REASON_FORBIDDEN_NETWORK_PROFILE;
          }
        return online;
        }
      catch
        {
        // A failed profile query reports online and leaves the stored value and reason untouched.
        return true;
        }
      }

    public void Start()
      {
      if(!m_recheckTimer.IsRunning)
        {
        m_recheckTimer.Start(true);
        }
      }

    public void Stop()
      {
      m_recheckTimer.Stop();
      }

    private void OnCheckAvailability(SingleThreadTimer sender)
     {
     CheckOnline();
     }

    public override void Dispose()
      {
      Stop();
      base.Dispose();
      }

    protected override void PreValueAccess(bool currentState, bool checkActual)
      {
      // While the timer runs it keeps Value current, so a new query is needed only when the caller
      // asks for the actual state or the timer is idle.
      if(checkActual || !m_recheckTimer.IsRunning)
        {
        CheckOnline();
        }
      }

    protected override void OnListenersAdded()
      {
      Start();
      }

    protected override void OnListenersRemoved()
      {
      Stop();
      }

    protected override void OnStateChanged(bool oldValue, bool newValue)
    {
      base.OnStateChanged(oldValue, newValue);
      Logger.Debug("Network Connection is {0}",Value?Localizer.LocalizeString("online"):Localizer.LocalizeString("offline"));      
    }

    public void Check()
      {
      CheckOnline();
      }

    public string Reason
      {
      get { return m_reasonParameters.ToParameterString();  }
      }
    }
  }
