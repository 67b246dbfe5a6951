// Stand-in for the remoting of Microsoft.ExtendedReflection.dll, over .NET Remoting IPC channels.
// A server publishes one connector on its channel: it serves the site's services by type and keeps
// the ready handshake of the clients registered with it. A connector's uri is its channel's name.
namespace Microsoft.ExtendedReflection.Remote
{
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Runtime.Remoting;
  using System.Runtime.Remoting.Channels;
  using System.Runtime.Remoting.Channels.Ipc;
  using System.Runtime.Serialization.Formatters;
  using System.Threading;
  using Microsoft.ExtendedReflection.ComponentModel;

  public interface IRemoteServerConnector
  {
    void Ping();
    void ClientReady(string clientID);
    bool WaitUntilReady(string clientID);
  }

  public interface IRemoteClientConnector
  {
    bool TryGetService(Type serviceType, out IService service);
  }

  public static class RemoteServer
  {
    private static readonly TimeSpan ClientReadyTimeOut = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan ServerReadyTimeOut = TimeSpan.FromSeconds(10);
    private static readonly Dictionary<string, Client> clients = new Dictionary<string, Client>();
    private static readonly Dictionary<string, Connector> connectors = new Dictionary<string, Connector>();
    private static int lastClient;

    internal static string GetUrl(string channelName)
    {
      return "ipc://" + channelName + "/" + channelName;
    }

    public static IChannel RegisterServer(ISite site, string channelName)
    {
      Hashtable properties = new Hashtable();
      properties["name"] = channelName;
      properties["portName"] = channelName;
      BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider();
      serverProvider.TypeFilterLevel = TypeFilterLevel.Full;
      IpcChannel channel = new IpcChannel(properties, new BinaryClientFormatterSinkProvider(), serverProvider);
      ChannelServices.RegisterChannel(channel, false);
      Connector connector = new Connector(site);
      RemotingServices.Marshal(connector, channelName);
      lock (connectors)
        connectors[channelName] = connector;
      return channel;
    }

    public static void UnregisterServer(IChannel channel)
    {
      Connector connector;
      lock (connectors)
        if (connectors.TryGetValue(channel.ChannelName, out connector))
          connectors.Remove(channel.ChannelName);
      if (connector != null)
        RemotingServices.Disconnect(connector);
      ChannelServices.UnregisterChannel(channel);
    }

    /// <summary>Returns a new client ID, for a client of the server on that channel.</summary>
    public static string RegisterClient(ISite site, string serverChannel)
    {
      string clientID = serverChannel + "." + Interlocked.Increment(ref lastClient);
      GetClient(clientID);
      return clientID;
    }

    internal static Client GetClient(string clientID)
    {
      lock (clients)
      {
        Client client;
        if (!clients.TryGetValue(clientID, out client))
          clients[clientID] = client = new Client();
        return client;
      }
    }

    /// <summary>Waits, bounded, for the client's ClientReady; the wait consumes the signal.</summary>
    public static bool WaitTillClientReady(string clientID)
    {
      return GetClient(clientID).Ready.WaitOne(ClientReadyTimeOut);
    }

    /// <summary>
    /// Releases the client's WaitUntilReady, then waits, bounded, till the client's own channel is gone.
    /// </summary>
    public static void WaitTillServerReady(string clientID)
    {
      GetClient(clientID).Finished.Set();
      DateTime end = DateTime.UtcNow + ServerReadyTimeOut;
      while (DateTime.UtcNow < end)
      {
        try
        {
          GetConnector(clientID).Ping();
        }
        catch (Exception)
        {
          return;
        }
        Thread.Sleep(50);
      }
    }

    public static IRemoteServerConnector GetConnector(string serverChannel)
    {
      return (IRemoteServerConnector)Activator.GetObject(typeof(IRemoteServerConnector), GetUrl(serverChannel));
    }

    internal sealed class Client
    {
      public readonly AutoResetEvent Ready = new AutoResetEvent(false);
      public readonly ManualResetEvent Finished = new ManualResetEvent(false);
    }

    private sealed class Connector : MarshalByRefObject, IRemoteServerConnector, IRemoteClientConnector
    {
      private readonly ISite site;

      public Connector(ISite site)
      {
        this.site = site;
      }

      public override object InitializeLifetimeService()
      {
        return null;
      }

      public void Ping()
      {
      }

      public void ClientReady(string clientID)
      {
        GetClient(clientID).Ready.Set();
      }

      /// <summary>Blocks until the server side releases the client.</summary>
      public bool WaitUntilReady(string clientID)
      {
        return GetClient(clientID).Finished.WaitOne();
      }

      public bool TryGetService(Type serviceType, out IService service)
      {
        service = this.site.GetService(serviceType) as IService;
        return service != null;
      }
    }
  }

  public static class RemoteClient
  {
    /// <summary>The connector that the client published on the channel named by its ID.</summary>
    public static IRemoteClientConnector GetConnector(string serverChannel, string clientID)
    {
      return (IRemoteClientConnector)Activator.GetObject(typeof(IRemoteClientConnector), RemoteServer.GetUrl(clientID));
    }
  }
}
