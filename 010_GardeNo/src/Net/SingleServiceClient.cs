/*
 * Wraps one client channel for TServiceType that is built from the injected factory and rebuilt on
 * demand after it has been dropped. Service and OperationTimeout first call EnsureProxyCreated, so
 * they never see a null channel field. The channel's Faulted and Closed events null that shared
 * field and detach the handlers, and a fault also raises ChannelFaulted. Every change to the field
 * locks on this instance.
 */
namespace GardeNo.Net
{
  using System;
  using System.ServiceModel;
  using Logging;
  using Utilities;

  public class SingleServiceClient<TServiceType> : IServiceHolder<TServiceType>, IDisposable
  {
    private readonly object callbackInstance;
    private readonly IClientChannelFactory channelFactory;
    /// <summary>
    /// Null means no channel is held, and the next Service or OperationTimeout access creates one.
    /// </summary>
    private IClientChannel clientChannel;
    /// <summary>
    /// The timeout a caller set, kept for the channels created after this one; Zero when none was set.
    /// </summary>
    private TimeSpan operationTimeout = TimeSpan.Zero;

    public SingleServiceClient(IClientChannelFactory clientChannelFactory, object callbackinstance = null)
    {
      ArgumentChecker.CheckNotNull(clientChannelFactory, nameof(clientChannelFactory));
      this.channelFactory = clientChannelFactory;
      this.callbackInstance = callbackinstance;
      // The first channel is created right away, and later ones are created only on demand.
      this.CreateClientChannel();
    }

    public event Action ChannelFaulted;

    public IClientChannelFactory ClientChannelFactory => this.channelFactory;

    public string ServiceAddress => this.channelFactory.GetEndpointAddress(typeof(TServiceType)).Uri.ToString();

    public TServiceType Service
    {
      get
      {
        lock (this)
        {
          this.EnsureProxyCreated();
          // The channel came from a ChannelFactory<TServiceType>, so casting it back to the contract
          // succeeds.
          return (TServiceType)this.clientChannel;
        }
      }
    }

    public TimeSpan OperationTimeout
    {
      get
      {
        // Creating the channel before reading or writing means the timeout belongs to the same
        // channel that Service will return.
        lock (this)
        {
          this.EnsureProxyCreated();//the proxy is created on demand delay the delegate binding
          return this.clientChannel.OperationTimeout;
        }
      }

      set
      {
        lock (this)
        {
          this.EnsureProxyCreated();//the proxy is created on demand delay the delegate binding
          this.clientChannel.OperationTimeout = value;
          this.operationTimeout = value;
        }
      }
    }

    ~SingleServiceClient()
    {
      this.Dispose(false);
    }

    public void Dispose()
    {
      this.Dispose(true);
      GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing)
    {
      if (disposing)
      {
        Logger.Debug("DISPOSING", new object[] { });
        this.Close();
      }
    }

    protected void EnsureProxyCreated()
    {
      lock(this)
      {
        //create the client on demand
        if (this.clientChannel == null)
        {
          this.CreateClientChannel();
        }
      }
    }

    private void CreateClientChannel()
    {
      lock (this)
      {
        // Zero means no timeout was set, so the new channel keeps the binding's; otherwise the
        // timeout a caller set (or the one of an old channel still held), for example 30 seconds,
        // is set on the new one.
        var operationTimeOut = this.operationTimeout;
        //if the client is faulted cleanup this instance and create one a new
        if (this.clientChannel != null)
        {
          operationTimeOut = this.clientChannel.OperationTimeout;
          // The handlers are detached before Abort, so aborting the old channel does not run
          // ClientChannelClosed and log a warning.
          this.clientChannel.Faulted -= this.ClientChannelFaulted;
          this.clientChannel.Closed -= this.ClientChannelClosed;

          try
          {
            this.clientChannel.Abort();
          }
          catch
          { }//ignore all exceptions during creation
        }

        ChannelFactory<TServiceType> factory = this.channelFactory.CreateChannelFactory<TServiceType>(this.callbackInstance);
        this.clientChannel = (IClientChannel)factory.CreateChannel();
        if(!operationTimeOut.Equals(TimeSpan.Zero))
        {
          this.clientChannel.OperationTimeout = operationTimeOut;
        }
        this.clientChannel.Faulted += this.ClientChannelFaulted;
        this.clientChannel.Closed += this.ClientChannelClosed;
      }
    }

    private void ClientChannelClosed(object sender, EventArgs e)
    {
      Logger.Warn("HANDLED EVENT. Client {0} closed", new object[] { this });
      this.CleanUpClientChannel();
    }

    private void ClientChannelFaulted(object sender, EventArgs e)
    {
      Logger.Error("HANDLED EVENT. Client {0} faulted", new object[] { this });
      this.CleanUpClientChannel();
      try
      {
        ((ICommunicationObject)sender).Abort();
      }
      catch
      { }
      // The null check skips raising the event when nobody has subscribed.
      if (this.ChannelFaulted != null)
      {
        this.ChannelFaulted.Invoke();
      }
    }

    [Obsolete("Use Service instead")]
    public TServiceType GetService()
    {
      return this.Service;
    }

    public void Close()
    {
      lock (this)
      {
        // A faulted channel is aborted rather than closed, because WCF throws when Close is called
        // on a faulted channel.
        if (this.clientChannel != null && this.clientChannel.State != CommunicationState.Closed)
        {
          try
          {
            var toClose = this.clientChannel;
            // The field is cleared first, so the Closed event raised by Close finds no handlers
            // attached.
            this.CleanUpClientChannel();

            // A duplex channel (with a callback) is aborted too: under Mono its Close blocks until the
            // close timeout, in a finalizer at process exit as well.
            if(toClose.State == CommunicationState.Faulted || this.callbackInstance != null)
            {
              toClose.Abort();
            }
            else
            {
              toClose.Close();
            }
          }
          catch(Exception e)
          {
            // Close errors are only logged, so Dispose does not throw.
            Logger.Exception(e, "Error closign the channel of client {0}", new object[] { typeof(TServiceType).FullName });
          }
        }
        else
        {
          this.CleanUpClientChannel();
        }
      }
    }

    private void CleanUpClientChannel()
    {
      // Close calls this while it already holds the lock, and Monitor allows the same thread to
      // re-enter.
      lock (this)
      {
        var toClose = this.clientChannel;
        if (toClose != null)
        {
          this.clientChannel = null;

          toClose.Faulted -= this.ClientChannelFaulted;
          toClose.Closed -= this.ClientChannelClosed;
        }
      }
    }

    public override string ToString()
    {
      // This text goes into the log messages, and reading ServiceAddress asks the factory for the
      // endpoint each time.
      return $"{this.GetType().Name}[{this.ServiceAddress}]";
    }
  }
}
