/*
 * Keeps one HostTestAdapterDriver per assembly path, made on demand once Initialize has opened a
 * remoting server channel under a fresh unique name. Broadcasts such as ForAllHostAdapters and
 * CleanUpHostAdapters walk a snapshot of the drivers, skip those not alive and log failures
 * instead of throwing, so one dead host does not stop the rest. CloseHostAdapters empties the
 * table, disposes the drivers and unregisters the channel, after which TryGetOrCreateHostAdapter
 * returns false; Dispose calls it.
 */
using System;
using System.Collections.Generic;
using Microsoft.ExtendedReflection.ComponentModel;
using System.Runtime.Remoting;
using Microsoft.VisualStudio.TestTools.TestAdapter;
using Microsoft.ExtendedReflection.Logging;
using Microsoft.ExtendedReflection.Utilities.Safe;
using Microsoft.ExtendedReflection.Collections;

namespace MolesVS2012.Host.Agent
{
	/// <summary>
	/// An agent component that manages all host adapters
	/// </summary>
	[Serializable]
	sealed class MolesHostAdapterManager : ComponentBase, IService
	{
		/// <summary>
		/// Keys ignore letter case under the invariant culture, so paths differing only in case
		/// share one driver; the dictionary itself is the lock object for every access.
		/// </summary>
		private readonly SafeDictionary<string, HostTestAdapterDriver> hostAdapterDrivers = new SafeDictionary<string, HostTestAdapterDriver>(StringComparer.InvariantCultureIgnoreCase);
		private string _serverChannel;
		private System.Runtime.Remoting.Channels.IChannel _channel;

		/// <summary>
		/// Gets the Contract uri
		/// </summary>
		public string ServerChannel { get { return this._serverChannel; } }

		#region State
		/// <summary>
		/// Enumerates all host test adapters
		/// </summary>
		public IEnumerable<ITestAdapter> HostAdapters
		{
			get
			{
				// Iterates a copy taken under the lock, so the lock is not held during remote
				// IsAlive calls; a driver whose liveness check throws is logged and treated as
				// dead.
				foreach (var had in GetAllHostAdapterDrivers())
				{
					bool alive;
					try
					{
						alive = had.IsAlive;
					}
					catch (RemotingException e)
					{
						Log.LogWarningFromException(e, "Missing Wiki Topic", "Host", "communication with the remote test host was lost");
						alive = false;
					}
					catch (Exception e)
					{
						Log.LogWarningFromException(e, "Missing Wiki Topic", "Host", "unexpected error in Pex Host type");
						alive = false;
					}
					if (alive)
						yield return had;
				}
			}
		}

		public bool TryGetOrCreateHostAdapter(string assembly, out ITestAdapter hostAdapter)
		{
			// With no open channel, before Initialize or after CloseHostAdapters, no driver is
			// made and false is returned, which the agent's Run reports as a failure to start the
			// host.
			if (_channel == null)
			{
				hostAdapter = null;
				return false;
			}

			lock (hostAdapterDrivers)
			{
				HostTestAdapterDriver had;
				if (!hostAdapterDrivers.TryGetValue(assembly, out had))
					hostAdapterDrivers[assembly] = had = new HostTestAdapterDriver(this, assembly);
				hostAdapter = had;
			}
			return true;
		}
		private HostTestAdapterDriver[] GetAllHostAdapterDrivers()
		{
			lock (hostAdapterDrivers)
				return hostAdapterDrivers.Values.ToArray();
		}

		#endregion

		public void CleanUpHostAdapters()
		{
			foreach (var had in HostAdapters)
			{
				try
				{
					had.Cleanup();
				}
				catch (RemotingException e)
				{
					Log.LogWarningFromException(e, "Missing Wiki Topic", "Host", "communication with the remote test host was lost");
				}
				catch (Exception e)
				{
					Log.LogWarningFromException(e, "Missing Wiki Topic", "Host", "unexpected error in Pex Host type");
				}
			}
		}

		/// <summary>
		/// Executes a command on all available hosts
		/// </summary>
		/// <param name="action"></param>
		public void ForAllHostAdapters(Action<ITestAdapter> action)
		{
			foreach (var had in HostAdapters)
				try
				{
					action(had);
				}
				catch (RemotingException e)
				{
					Log.LogErrorFromException(e, "Missing Wiki Topic", "Host", "communication with the remote test host was lost");
				}
				catch (Exception e)
				{
					Log.LogErrorFromException(e, "Missing Wiki Topic", "Host", "unexpected error in Pex Host type");
				}
		}

		public void CloseHostAdapters()
		{
			HostTestAdapterDriver[] hads;
			lock (hostAdapterDrivers)
			{
				// Drivers are taken and removed under the lock, then disposed outside it with any
				// exception ignored so each one is tried.
				hads = hostAdapterDrivers.Values.ToArray();
				hostAdapterDrivers.Clear();
			}
			foreach (var had in hads)
				try
				{
					had.Dispose();
				}
				catch { }

			// Copying the channel to a local and nulling the field makes a second call, such as
			// Dispose after Close, skip unregistering.
			var chan = _channel;
			if (chan == null)
				return;
			_channel = null;
			try
			{
				Microsoft.ExtendedReflection.Remote.RemoteServer.UnregisterServer(chan);
			}
			catch (RemotingException) { }
		}

		/// <summary>
		/// Opens the server channel that the hosts connect to.
		/// </summary>
		public override void Initialize()
		{
			base.Initialize();
			this._serverChannel = "MolesVS2012.Host." + Guid.NewGuid().ToString("N");
			this._channel = Microsoft.ExtendedReflection.Remote.RemoteServer.RegisterServer(this.Site, this._serverChannel);
		}

		#region Uninitialize
		public override void Dispose()
		{
			CloseHostAdapters();
			base.Dispose();
		}
		#endregion
	}
}
