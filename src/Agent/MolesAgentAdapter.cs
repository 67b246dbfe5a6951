using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.TestTools.Common;
using Microsoft.VisualStudio.TestTools.Execution;
using Microsoft.VisualStudio.TestTools.TestAdapter;
using Microsoft.ExtendedReflection.Utilities.Safe.Diagnostics;
using Microsoft.ExtendedReflection.ComponentModel;
using Microsoft.ExtendedReflection.Metadata;
using Microsoft.ExtendedReflection.Logging;
using Microsoft.ExtendedReflection.Remote;

namespace MolesVS2012.Host.Agent
{
	/// <summary>
	/// Implements the MSTest Agent to route requests between
	/// MSTest and the Pex Host in the test AppDomain
	/// </summary>
	[Serializable]
	[Guid("AB32F7A1-E909-4e7c-93E5-1BCD5C5A85BB")]
	sealed class MolesAgentAdapter :
		MolesAdapterBase
	{
		public static readonly string HostType = typeof(MolesAgentAdapter).AssemblyQualifiedName;

		private State state;
		private Container container;
		private MolesAgentEngine engine;
		private MolesHostAdapterManager hostAdapterManager;
		private readonly object runnerLock = new object();

		private string closeReason;

		public override void Initialize(IRunContext runContext)
		{
			SafeDebugger.BreakIf(MolesVsHostEnvironmentSettings.BreakOnAgentStart.Value);

			state = State.Initializing;
			base.Initialize(runContext);

			// create and populate agent container
			container = new Container();
			engine = new MolesAgentEngine(container, this, MolesVsHostOptions.FromEnvironment());
			
			// Get services
			GetService<RunResultSyncLogger>();
			hostAdapterManager = GetService<MolesHostAdapterManager>();
			state = State.Initialized;
		}

		/// <summary>
		/// determines whether this was compiled against version 10 of the API
		/// </summary>
		/// <returns></returns>
		public static bool IsVersion2010()
		{
			return typeof(TestRunConfiguration).Assembly.GetName().Version.Major == 10;
		}

		/// <summary>
		/// determines whether this was compiled against version 11 of the API
		/// </summary>
		/// <returns></returns>
		public static bool IsVersion2012()
		{
			return typeof(TestRunConfiguration).Assembly.GetName().Version.Major == 11;
		}

		#region assertions
		[Conditional("DEBUG")]
		void AssertInitialized(string caller)
		{
		}
		#endregion
		#region ITestAdapter Members

		public override void Run(ITestElement testElement, ITestContext testContext)
		{
			lock (this.runnerLock)
			{
				int retry = 0;
				ITestAdapter hostAdapter;
				while (TryGetHostTestAdapter(testElement, testContext, out hostAdapter))
				{
					try
					{
						hostAdapter.Run(testElement, testContext);
						return;
					}
					catch (RemotingException)
					{
						if (retry++ < 2)
						{
							Log.LogWarning("Missing Wiki Topic", "Agent", "remoting failure, retrying to execute {0}", testElement.Name);
							continue;
						}
						else
							throw;
					}
					// Pex Host threw an exception
					catch (Exception ex)
					{
						Log.LogErrorFromException(ex, "Missing Wiki Topic", "Agent",
							"an unexpected exception was thrown from the host ({0} - {1})", ex.GetType(), ex.Message);
						return;
					}
				}
				Log.LogError("Missing Wiki Topic", "Agent",
					"failed to start Pex Host for {0} (in {1})", testElement.Name, testElement.Storage);
			}
		}

		private bool TryGetHostTestAdapter(ITestElement testElement, ITestContext testContext, out ITestAdapter hostAdapter)
		{
			var assemblyLocation = testElement.Storage;
			if (TestRunConfiguration.IsDeploymentEnabled)
			{
				var deployedAssemblyLocation = Path.Combine(TestRunConfiguration.RunDeploymentOutDirectory, Path.GetFileName(assemblyLocation));
				Log.LogVerbose("agent", "assembly deployed {0} -> {1}", assemblyLocation, deployedAssemblyLocation);
				assemblyLocation = deployedAssemblyLocation;
			}

			if (!File.Exists(assemblyLocation))
			{
				Log.LogError("Missing Wiki Topic", "Agent",
					"could not find {0}", assemblyLocation);
				hostAdapter = null;
				return false;
			}

			var remoteAssemblyLocation = AnalyseAssemblyLocation(assemblyLocation);
			if (remoteAssemblyLocation != null)
				return hostAdapterManager.TryGetOrCreateHostAdapter(remoteAssemblyLocation, out hostAdapter);
			hostAdapter = null;
			return false;
		}
		#endregion

		/// <summary>
		/// Pull any necessary artifacts from the assembly location, e.g., for Silverlight
		/// </summary>
		/// <param name="assemblyLocation"></param>
		/// <returns>Local assembly location to load (to avoid unnecessary remoting)</returns>
		private string AnalyseAssemblyLocation(string assemblyLocation)
		{
			return assemblyLocation;
		}

		#region IBaseAdapter Members

		public override void AbortTestRun()
		{
			Trace.TraceInformation("Pex: AbortTestRun");
			hostAdapterManager.ForAllHostAdapters(delegate(ITestAdapter host) {
				host.AbortTestRun();
			});
		}

		public override void PauseTestRun()
		{
			Trace.TraceInformation("Pex: PauseTestRun");
			hostAdapterManager.ForAllHostAdapters(delegate(ITestAdapter host)
			{
				host.PauseTestRun();
			});
		}

		public override void ResumeTestRun()
		{
			Trace.TraceInformation("Pex: ResumeTestRun");
			hostAdapterManager.ForAllHostAdapters(delegate(ITestAdapter host)
			{
				host.ResumeTestRun();
			});
		}
#if VS2010
#pragma warning disable 618
#endif

		public override void StopTestRun()
		{
			Trace.TraceInformation("Pex: StopTestRun");
			hostAdapterManager.ForAllHostAdapters(delegate(ITestAdapter host)
			{
				host.StopTestRun();
			});
			Close("Stop");
		}

		public override void Cleanup()
		{
			Trace.TraceInformation("Pex: CleanUp");

			if (state != State.Initialized)
				return;
			if (hostAdapterManager != null)
				hostAdapterManager.CleanUpHostAdapters();
			Close("Cleanup");
		}

		public override void ReceiveMessage(object obj)
		{
			hostAdapterManager.ForAllHostAdapters(delegate(ITestAdapter host)
			{
				host.ReceiveMessage(obj);
			});
		}

		public override void PreTestRunFinished(IRunContext runContext)
		{
			hostAdapterManager.ForAllHostAdapters(delegate(ITestAdapter host)
			{
				host.PreTestRunFinished(runContext);
			});
		}
#if VS2010
#pragma warning restore 618
#endif
		#endregion

		#region IDisposable Members

		public override void Dispose()
		{
			base.Dispose();

			if (state != State.Initialized)
				return;

			Close("Dispose");
		}

		private void Close(string reason)
		{
			closeReason = reason;
			state = State.Closing;
			var had = hostAdapterManager;
			if (had != null)
				had.CloseHostAdapters();
			// a Run on another thread ends once its host is closed; the manager and the engine's log
			// that it uses are cleared after it
			lock (this.runnerLock)
			{
				hostAdapterManager = null;
				var eng = engine;
				if (eng != null)
				{
					engine = null;
					eng.Dispose();
				}
				var c = container;
				if (c != null)
				{
					container = null;
					c.Dispose();
				}
			}
			state = State.Closed;
		}
		#endregion
		private enum State
		{
			Uninitialized,
			Initializing,
			Initialized,
			Closing,
			Closed
		}
	}
}
