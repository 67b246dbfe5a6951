using Microsoft.ExtendedReflection.ComponentModel;
using Microsoft.ExtendedReflection.Logging;
using Microsoft.ExtendedReflection.Remote;
using Microsoft.VisualStudio.TestTools.Execution;
using System;
using System.Diagnostics.CodeAnalysis;

namespace MolesVS2012.Host.Agent
{
	/// <summary>
	/// An engine that represents the MSTest host in the AppDomain and routes commands between
	/// MSTest to the remote Host in the test AppDomain
	/// </summary>
	sealed class MolesAgentEngine :
		Engine
	{
		/// <summary>
		/// The base engine receives the adapter and options; the adapter's Initialize then looks up
		/// the host adapter manager and result logger that AddComponents registers.
		/// </summary>
		public MolesAgentEngine(IContainer container, MolesAgentAdapter adapter, MolesVsHostOptions options)
			: base(container, adapter, options, new EventLog())
		{
		}

		/// <summary>
		/// Both components are registered unnamed, so the adapter's Initialize finds each one by
		/// type with GetService.
		/// </summary>
		protected override void AddComponents()
		{
			// add driver
			AddComponent(null, new MolesHostAdapterManager());
			// add remote result logger
			AddComponent(null, new RunResultSyncLogger(RemotingEntityKind.Agent));
		}
	}
}
