/*
 * Registers a remoting client on the server channel of the host's MolesHostAdapterManager when
 * built, then uses the returned ID to hand out connectors and, on Close, to wait till the server
 * is ready for it.
 */
using System.Runtime.Remoting;
using Microsoft.ExtendedReflection.ComponentModel;
using Microsoft.ExtendedReflection.Remote;

namespace MolesVS2012.Host.Agent
{
	/// <summary>
	/// A component to handle remoting
	/// </summary>
	sealed class MolesAgentRemotingManager
		: ComponentElementBase
	{
		private readonly string clientID;
		/// <summary>
		/// Gets the Client ID used to register this service
		/// </summary>
		public string ClientID { get { return this.clientID; } }


		public MolesAgentRemotingManager(IComponent host)
			: base(host)
		{
			// ServerChannel is set by the manager's Initialize, so that must run before this
			// constructor.
			this.clientID = RemoteServer.RegisterClient(Host.Site, Host.GetService<MolesHostAdapterManager>().ServerChannel);
			Host.Log.LogMessage("Agent", "client {0} registered", this.clientID);
		}

		public IRemoteClientConnector GetConnector()
		{
			return RemoteClient.GetConnector(Host.GetService<MolesHostAdapterManager>().ServerChannel, this.clientID);
		}

		public void Close()
		{
			Host.Log.LogMessage("Agent", "waiting for client {0}", this.clientID);
			RemoteServer.WaitTillServerReady(this.clientID);
		}
	}
}
