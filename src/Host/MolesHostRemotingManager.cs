/*
 * Connects the host to the agent over .NET remoting. Initialize reads the agent's channel and this
 * host's client id and registers the host's own channel, and Connected reports whether that
 * succeeded. The driver calls TrySetClientReady and then WaitTillFinished, each reaching the
 * agent's connector through the server channel. Dispose unregisters the channel once.
 */
namespace MolesVS2012.Host.Host {
  using System.Runtime.Remoting.Channels;
  using System.Runtime.Remoting;
  using Microsoft.ExtendedReflection.ComponentModel;
  using Microsoft.ExtendedReflection.Collections;
  using Microsoft.ExtendedReflection.Remote;
  using Microsoft.Moles.Framework.Engine;
  using Microsoft.ExtendedReflection.Monitoring;

  internal class MolesHostRemotingManager : ComponentBase, IService {
    private string serverChannel;
    private string clientID;
    private IChannel _channel;

    public bool Connected {
      get { return _channel != null; }
    }

    public string ServerChannel {
      get { return serverChannel; }
    }

    public bool Ping() {
      if (Connected)
        using (_ProtectingThreadContext.Acquire())
          RemoteServer.GetConnector(this.serverChannel).Ping();
      return true;
    }

    public bool TrySetClientReady() {
      // Without a registered channel the agent is not called at all, and the driver returns
      // NoConnection.
      if (!Connected) return false;
      using (_ProtectingThreadContext.Acquire())
        RemoteServer.GetConnector(this.serverChannel).ClientReady(this.clientID);
      return true;
    }

    /// <summary>
    /// Blocks in the connector call until the agent is done with this client id. It does not check
    /// Connected, and the driver ignores its result.
    /// </summary>
    public bool WaitTillFinished() {
      using (_ProtectingThreadContext.Acquire())
        return RemoteServer.GetConnector(this.serverChannel).WaitUntilReady(this.clientID);
    }

    /// <summary>
    /// Reads the agent's server channel and this host's client ID, and registers this host's own
    /// channel under the client ID; without both settings the host stays unconnected.
    /// </summary>
    public override void Initialize() {
      base.Initialize();
      this.serverChannel = MolesVsHostEnvironmentSettings.ServerChannel.Value;
      this.clientID = MolesVsHostEnvironmentSettings.ClientID.Value;
      if (this.serverChannel == null || this.clientID == null) return;
      using (_ProtectingThreadContext.Acquire())
        this._channel = RemoteServer.RegisterServer(this.Site, this.clientID);
    }

    public override void Dispose() {
      base.Dispose();
      IChannel c = this._channel;
      if (c == null) return;
      // The field is cleared before unregistering, so a second Dispose returns early.
      this._channel = null;
      using(_ProtectingThreadContext.Acquire())
        RemoteServer.UnregisterServer(c);
    }
  }
}
