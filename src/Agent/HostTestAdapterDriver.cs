namespace MolesVS2012.Host.Agent
{
  using System;
  using System.Collections;
  using System.Diagnostics;
  using System.IO;
  using System.Linq;
  using System.Runtime.Remoting;
  using System.Threading;
  using Microsoft.ExtendedReflection.ComponentModel;
  using Microsoft.ExtendedReflection.Instrumentation;
  using Microsoft.ExtendedReflection.Logging;
  using Microsoft.ExtendedReflection.Metadata;
  using Microsoft.ExtendedReflection.Metadata.Names;
  using Microsoft.ExtendedReflection.Monitoring;
  using Microsoft.ExtendedReflection.Remote;
  using Microsoft.ExtendedReflection.Utilities;
  using Microsoft.ExtendedReflection.Utilities.Safe;
  using Microsoft.Moles.Engine;
  using Microsoft.Moles.Framework;
  using Microsoft.Moles.Framework.Engine;
  using Microsoft.Moles.Framework.Moles;
  using Microsoft.VisualStudio.TestTools.Common;
  using Microsoft.VisualStudio.TestTools.Execution;
  using Microsoft.VisualStudio.TestTools.TestAdapter;
  using MolesHostAdapter = MolesVS2012.Host.Host.MolesHostAdapter;

  /// <summary>
  /// Adapter that configures, instruments, launches the test process, and delegates the
  /// execution to that process.
  /// </summary>
  [SerializableAttribute]
  internal sealed class HostTestAdapterDriver : ComponentElementBase, ITestAdapter
  {
    /// <summary>
    /// Full path to the test assembly.
    /// </summary>
    private readonly string assembly;

    /// <summary>
    /// Prevents concurrent operations on the host process.
    /// </summary>
    private readonly object syncLock = new object();

    /// <summary>
    /// Component adapter for the host.
    /// </summary>
    private MolesHostAdapter _hostAdapter;

    /// <summary>
    /// Remoting channel used with our host process if it has been started.
    /// </summary>
    private MolesAgentRemotingManager _remotingManager;

    /// <summary>
    /// True when diagnostics are requested for the host process.
    /// </summary>
    private bool _diagnostic;

    /// <summary>
    /// For Silverlight testing.
    /// </summary>
    private string _silverlightVersion;

    /// <summary>
    /// Result of reflecting the instrumentation settings of the test assembly.
    /// </summary>
    private InstrumentationReflectionResult instrumentationResult;

    /// <summary>
    /// Wether the test agent is waiting for an agent host.
    /// 0: no agent waiting
    /// 1: agent waiting
    /// </summary>
    private int waitingClient;

    /// <summary>
    /// Process start information prepared for the agent host.
    /// </summary>
    private ProcessStartInfo _processStartInfo = null;

    /// <summary>
    /// The connected agent host.
    /// </summary>
    private Process _process;

    /// <summary>
    /// The agent host process exit code.
    /// </summary>
    private int? _exitCode = null;

    /// <summary>
    /// The bitness of the agent.
    /// </summary>
    private Bitness _bitness = Bitness.DontCare;

    /// <summary>
    /// Cached copy of the <see cref="MolesAgentAdapter"/> service.
    /// </summary>
    private MolesAgentAdapter _agentAdapter;

    /// <summary>
    /// Creates a new instance of the HostTestAdapterDriver class.
    /// </summary>
    /// <param name="host">VSTT components host.</param>
    /// <param name="assembly">Full path to the test assembly.</param>
    public HostTestAdapterDriver(IComponent host, string assembly) : base(host)
    {
      this.assembly = assembly;
    }

    /// <summary>
    /// Gets a boolean value indicating:
    ///   - <c>True</c> if the test host is still alive,  otherwise
    ///   - <c>False</c> if the test host has been shut down.
    /// </summary>
    public bool IsAlive
    {
      get
      {
        MolesHostAdapter hostAdapter;
        return this.TryGetHostAdapter(out hostAdapter);
      }
    }

    /// <summary>
    /// Gets the remoting manager between the agent and the agent host.
    /// </summary>
    public MolesAgentRemotingManager RemotingManager
    {
      get
      {
        if (this._remotingManager == null)
        {
          this._remotingManager = new MolesAgentRemotingManager(this.Host);
        }
        return this._remotingManager;
      }
    }


    /// <summary>
    /// Gets the <see cref="MolesAgentAdapter"/> service.
    /// </summary>
    private MolesAgentAdapter AgentAdapter
    {
      get
      {
        if (this._agentAdapter == null)
        {
          this._agentAdapter = this.Host.GetService<MolesAgentAdapter>();
        }
        return this._agentAdapter;
      }
    }

    /// <summary>
    /// Returns the agent host adapter, trying to connect if the host process is still
    /// alive.
    /// </summary>
    /// <param name="hostAdapter">Agent host adapter, when <c>True</c>.</param>
    /// <returns>
    /// - <c>True</c> if the agent host adapter is available, otherwise
    /// - <c>False</c> if it's not.
    /// </returns>
    private bool TryGetHostAdapter(out MolesHostAdapter hostAdapter)
    {
      // Fields are read once into locals because KillProcess can null them on another thread; this
      // does not contact the host.
      Process process = this._process;
      hostAdapter = this._hostAdapter;

      return process != null && hostAdapter != null && !process.HasExited;
    }

    /// <summary>
    /// Returns the agent host adapter, starting the host process if the host process is
    /// not alive.
    /// </summary>
    /// <returns>Agent host adapter.</returns>
    private MolesHostAdapter EnsureHostAdapter()
    {
      MolesHostAdapter hostAdapter;
      if (!this.TryGetOrCreateHostAdapter(out hostAdapter))
      {
        throw new InvalidOperationException("Could not start Moles host. Please review the " +
          "Test Run Errors for more information.");
      }
      return hostAdapter;
    }

    /// <summary>
    /// Returns <c>True</c> if the host process is still alive and can be contacted,
    /// otherwise returns <c>False</c>.
    /// </summary>
    /// <returns></returns>
    private bool IsConnected()
    {
      try
      {
        Process process = this._process;
        if (process == null || process.HasExited)
        {
          return false;
        }
        MolesHostAdapter hostAdapter = this._hostAdapter;
        try
        {
          // A live process whose adapter is missing or does not answer a ping is killed, so the
          // caller launches a fresh one.
          if (hostAdapter == null || !hostAdapter.Ping())
          {
            this.KillProcess();
            return false;
          }
        }
        catch (RemotingException)
        {
          this.KillProcess();
          return false;
        }
        return true;
      }
      catch (InvalidOperationException) // Process has been aborted.
      {
        return false;
      }
    }

    /// <summary>
    /// Connects with the agent host, and returns the connected agent host adapter.
    /// </summary>
    /// <param name="hostAdapter">Agent host adapter, when <c>True</c>.</param>
    /// <returns><c>True</c> if the agent host adapter is available.</returns>
    private bool TryGetOrCreateHostAdapter(out MolesHostAdapter hostAdapter)
    {
      IEventLog log = this.Host.Log;

      // No bound on the loop itself: only a RemotingException on the first two tries (retry 0 and
      // 1) continues; every other path returns from inside the lock.
      for (int retry = 0; ; ++retry)
      {
        lock (this.syncLock)
        {
          // The check and the launch sit under one lock, so two callers never start two host
          // processes for the same driver.
          if (!this.IsConnected())
          {
            log.LogMessage("Agent", "launching host process for {0}", this.assembly);

            try
            {
              string clientID;
              if (!this.TryGetProcessStartInfo(out clientID))
              {
                log.LogError("Missing Wiki Topic", "Agent", "failed to setup the hosted process for {0}", this.assembly);
                hostAdapter = null;
                return false;
              }

              log.LogMessage("Agent", "{0}>{1} {2}",
                this._processStartInfo.WorkingDirectory,
                this._processStartInfo.FileName,
                this._processStartInfo.Arguments);

              if (log.Verbosity >= LogLevel.Dump)
              {
                using (var dumpWriter = log.CreateDumpWriter("Agent", "host environment variables"))
                {
                  foreach (DictionaryEntry pair in this._processStartInfo.EnvironmentVariables)
                  {
                    dumpWriter.WriteLine("{0}={1}", pair.Key, pair.Value);
                  }
                }
              }

              this._process = new Process();
              this._process.StartInfo = this._processStartInfo;
              this._process.EnableRaisingEvents = true;
              this._process.Exited += this.processExited;
              if (!this._process.Start())
              {
                log.LogError("Missing Wiki Topic", "Agent", "failed to launch host process ({0} {1})", this._processStartInfo.FileName, this._processStartInfo.Arguments);
                hostAdapter = null;
                this._process = null;
                return false;
              }

              //In some situations host process might crash before it is able to initialize public endpoints in remote registry
              //This can occure if assembly under test can not be loaded due to missing dependencies
              //Such situation causes RemoteServer.WaitTillClientReady to wait for completion event

              log.LogMessage("Agent", "waiting for host");
              // Marks that the agent is blocked waiting for the host; it is reset to 0 on both the
              // failure and the success path, so it never stays 1 after this block ends.
              Interlocked.Exchange(ref waitingClient, 1);

              // Gives a host that fails to load the test assembly time to exit, so the HasExited
              // check below catches it instead of waiting on a client that never registers its
              // endpoints.
              Thread.Sleep(1000);

              if (this._process.HasExited || !RemoteServer.WaitTillClientReady(clientID))
              {
                Interlocked.Exchange(ref waitingClient, 0);
                log.LogError("Missing Wiki Topic", "Agent", "wait for host {0} failed", this._process.Id);
                hostAdapter = null;
                return false;
              }

              Interlocked.Exchange(ref waitingClient, 0);

              // The process can still exit after WaitTillClientReady returns, so this is checked
              // again before the service lookup.
              if (_process.HasExited)
              {
                log.LogError("Missing Wiki Topic", "Agent", "host exited before connecting");
                hostAdapter = null;
                return false;
              }

              // The lookup can succeed yet return something that is not a MolesHostAdapter; both
              // cases count as failure and leave hostAdapter null.
              if (!this.RemotingManager.GetConnector().TryGetService(typeof(MolesHostAdapter), out IService service) ||
                  (hostAdapter = service as MolesHostAdapter) == null)
              {
                log.LogError("Missing Wiki Topic", "Agent", "failed to get service from host adapter");
                hostAdapter = null;
                return false;
              }
              log.LogMessage("Agent", "host process connected");
              this._hostAdapter = hostAdapter;
              // The adapter is cached before Initialize, so if Initialize throws, the catch blocks
              // kill the process and clear it again.
              this._hostAdapter.Initialize(this.AgentAdapter.RunContext);
            }
            catch (RemotingException)
            {
              // retry 0 and 1 retry, the third RemotingException gives up, so at most three launch
              // attempts are made.
              if (retry < 2)
              {
                log.LogMessage("Agent", "Remoting exception while connecting host, retrying");
                continue;
              }
              log.LogError("Missing Wiki Topic", "Agent", "failed to connect with the host process");
              this.KillProcess();
              this.Host.Log.Flush();
            }
            catch (Exception exception)
            {
              log.LogErrorFromException(exception, "Missing Wiki Topic", "Agent", "failed to start Moles test host");
              this.KillProcess();
              this.Host.Log.Flush();
            }
          }

          // Also runs after a caught exception; KillProcess has cleared the fields by then, so
          // this returns false.
          return TryGetHostAdapter(out hostAdapter);
        }
      }
    }

    /// <summary>
    /// Event handler invoked by the test agent host process when it exit.
    /// </summary>
    /// <param name="sender">Event sender.</param>
    /// <param name="e">Event data.</param>
    private void processExited(object sender, EventArgs e)
    {
      Process process = this._process;
      try
      {
        // Reads the field, not sender, so an event from a process that has since been replaced or
        // cleared is ignored.
        if (process == null || !process.HasExited)
        {
          return;
        }

        this._exitCode = process.ExitCode;

        // Exit code 0 is a normal exit and is not logged.
        if (this._exitCode == 0) {
          return;
        }

        this.Host.Log.LogError(
          "Missing Wiki Topic",
          "Agent",
          "host process exited with {0}. See {1} for more information.",
          MolesVsHostExitCodes.Describe(this._exitCode.Value),
          GetWebUrlWikiTopic(this._exitCode.Value));
      }
      catch (InvalidOperationException) { } // Process has been killed after the check.
    }

    /// <summary>
    /// Gets the web resource for an exit code.
    /// </summary>
    /// <param name="exitCode">Exit code.</param>
    /// <returns></returns>
    private static string GetWebUrlWikiTopic(int exitCode)
    {
      string name;
      if (ExitCodes.TryGetName(exitCode, out name, typeof(ExitCodes), typeof(MolesVsHostExitCodes)))
      {
        // Pluses in the exit code name become %20 so the name fits the URL.
        return "http://research.microsoft.com/en-us/um/redmond/projects/pex/wiki/Exit Code " + name.Replace("+", "%20") + ".html";
      }
      return "http://research.microsoft.com/en-us/um/redmond/projects/pex/wiki/Exit Codes";
    }

    /// <summary>
    /// Sets up the process information required by the agent to start and connect with
    /// the agent host.
    /// </summary>
    /// <param name="clientID">The remoting client identifier to be used for establishing
    /// connection.</param>
    /// <returns><c>True</c> if successful, otherwise returns <c>False</c>.</returns>
    private bool TryGetProcessStartInfo(out string clientID)
    {
      clientID = null;

      // Assembly directories to-be-reflected.
      string binariesDirectory = Path.GetDirectoryName(typeof(MolesAgentAdapter).Assembly.Location);
      string parentDirectory = Path.GetDirectoryName(binariesDirectory);
      string publicAssembliesDirectory = Path.Combine(parentDirectory, "PublicAssemblies");
      Microsoft.ExtendedReflection.Collections.SafeSet<string> sourceDirectories =
        new Microsoft.ExtendedReflection.Collections.SafeSet<string>(StringComparer.OrdinalIgnoreCase) {
        binariesDirectory,
        publicAssembliesDirectory,
        parentDirectory,
        MolesInstallHelper.GetBinariesDirectory(),
      };

      //Reset this. Only a successful configure call should actually set this.
      this._processStartInfo = null;
      ShortAssemblyName[] injectedAssemblies = new ShortAssemblyName[]
        {
          Metadata<Microsoft.Moles.Framework.Moles.MoleBase>.Assembly.SerializableName
        };

      // A profiler other than the Moles one in the agent's own environment would be inherited by
      // the host, so it is removed; the Moles profiler id is left in place.
      string existingProfileId = Environment.GetEnvironmentVariable("COR_PROFILER");
      if (!SafeString.IsNullOrEmpty(existingProfileId))
      {
        this.Host.Log.LogVerbose("Agent", "registered profiler {0}", existingProfileId);
        if (!string.Equals(existingProfileId, "{301EC75B-AD5A-459c-A4C4-911C878FA196}", StringComparison.OrdinalIgnoreCase))
        {
          this.Host.Log.LogMessage("Agent", "an unknown profiler {0} is already registered, overriding value.", existingProfileId);
          Environment.SetEnvironmentVariable("COR_PROFILER", null);
        }
      }

      InstrumentationSettingsName instrumentationNameOfSUT;
      this.instrumentationResult = InstrumentationReflectionEngine.TryReflectInstrumentation(
          this.assembly,
          injectedAssemblies,
          sourceDirectories.ToArray(),
          out instrumentationNameOfSUT);

      // Bitness is read before the result is validated, so the bitness checks there see this
      // assembly's own; a result that could not read the assembly has none.
      this._bitness = instrumentationNameOfSUT != null ? instrumentationNameOfSUT.Bitness : Bitness.DontCare;
      if (!this.TryValidateInstrumentationResult())
      {
        return false;
      }

      instrumentationNameOfSUT.Dump(this.Host.Log);

      this._diagnostic = instrumentationNameOfSUT.Diagnostic;

      if (!instrumentationNameOfSUT.TryGetSilverlightVersion(out this._silverlightVersion))
      {
        this._silverlightVersion = null;
      }

      string runner;
      if (!this.TryGetProcessFileName(out runner))
      {
        return false;
      }

      this._processStartInfo = ControllerSetUp.GetMonitorableProcessStartInfo(
        runner,
        new string[] { SafeString.Format("\"{0}\"", this.assembly) },
        instrumentationNameOfSUT,
        null,                                       // workingDirectory
        null,                                       // auxiliaryInstallDirectory
        null,                                       // targetModule
        false,                                      // applyExecutableConfigOnMainExecutable
        null,                                       // outputDirectory
        true,                                       // collectCoverage
        false,                                      // preserveProfilingData
        ProfilerInteraction.RemoteFpc2005,          // profilerInteraction
        MolesMetadata.InstrumentAssemblyName,
        null,
        null
      );

      ControllerSetUp.SetInstrumentationFlags(
          this._processStartInfo.EnvironmentVariables,
          MonitorInstrumentationFlags.EnsureMolesRuntime);

      var serviceManager = this.Host.GetService<MolesHostAdapterManager>();
      this._processStartInfo.EnvironmentVariables[MolesVsHostEnvironmentSettings.ServerChannel.Name] =
        serviceManager.ServerChannel;
      // Reading the property creates the remoting manager if KillProcess cleared it, so ClientID
      // belongs to a live manager.
      clientID = this.RemotingManager.ClientID;
      this._processStartInfo.EnvironmentVariables[MolesVsHostEnvironmentSettings.ClientID.Name] = clientID;

      if (this._diagnostic)
      {
        this._processStartInfo.EnvironmentVariables[MolesVsHostEnvironmentSettings.Diagnostic.Name] = "1";
        this.Host.Log.LogVerbose("Agent", "diagnostic on");
      }

      if (this._silverlightVersion != null)
      {
        this._processStartInfo.EnvironmentVariables[MolesVsHostEnvironmentSettings.SilverlightVersion.Name] = this._silverlightVersion;
        this.Host.Log.LogVerbose("Agent", "Silverlight version: {0}", this._silverlightVersion);
      }

      // Runs after the assembly's own diagnostic setting, so engine options can add diagnostics
      // and a window but never turn them off.
      this.InitializeHostData();

      this.Host.Log.LogVerbose("Agent", "vshost executable: {0}", this._processStartInfo.FileName);

      // With a driver configured, the host executable becomes the driver's first quoted argument,
      // ahead of the original arguments.
      if (MolesVsHostEnvironmentSettings.Driver.Value != null)
      {
        this._processStartInfo.Arguments =
          SafeString.Format("\"{0}\" {1}", this._processStartInfo.FileName, this._processStartInfo.Arguments);
        this._processStartInfo.FileName = MolesVsHostEnvironmentSettings.Driver.Value;
      }

      // The host runs from the test assembly's directory, so relative paths resolve as they would
      // next to the assembly.
      this._processStartInfo.WorkingDirectory = Path.GetDirectoryName(this.assembly);
      if (!MolesVsHostEnvironmentSettings.CreateWindow.Value)
      {
        this._processStartInfo.CreateNoWindow = true;
      }

      return true;
    }

    /// <summary>
    /// Sets up additional environment variables for the agent host such as
    /// diagnostics and verbosity.
    /// </summary>
    private void InitializeHostData()
    {
      IEngineOptions options = this.Host.Services.Options;
      if (options.Diagnostic)
      {
        this.Host.Log.LogVerbose("Agent", "enabling diagnostics");
        this._processStartInfo.EnvironmentVariables[MolesVsHostEnvironmentSettings.Diagnostic.Name] = "1";
        this._processStartInfo.EnvironmentVariables[MolesVsHostEnvironmentSettings.CreateWindow.Name] = "1";
      }
      this._processStartInfo.EnvironmentVariables[MolesVsHostEnvironmentSettings.Verbosity.Name] =
        EnumHelper.Format<LogLevel>((int)options.Verbosity);
    }

    /// <summary>
    /// Validates instrumentation and logs error message if required.
    /// </summary>
    /// <returns><c>True</c> if instrumentation is OK, otherwise returns
    /// <c>False</c>.</returns>
    private bool TryValidateInstrumentationResult()
    {
      IEventLog log = this.Host.Log;
      switch (this.instrumentationResult)
      {
        case InstrumentationReflectionResult.NotFound:
          log.LogError("Missing Wiki Topic", "Agent", "could not find assembly {0}", this.assembly);
          return false;
        case InstrumentationReflectionResult.FileLoad:
          log.LogError("Missing Wiki Topic", "Agent", "could not load assembly {0}", this.assembly);
          return false;
        case InstrumentationReflectionResult.BadImageFormat:
          log.LogError("Missing Wiki Topic", "Agent", "could not reflect over assembly {0}", this.assembly);
          return false;
        // An incompatible bitness fails unless the host is x86; an x86 profiler mismatch fails
        // only when the host is x86.
        case InstrumentationReflectionResult.IncompatibleBitness:
          if (this._bitness != Bitness.X86)
          {
            log.LogError("Missing Wiki Topic", "Agent", "must target x86");
            return false;
          }
          break;
        case InstrumentationReflectionResult.IncompatibleWithX86Profiler:
          if (this._bitness == Bitness.X86)
          {
            log.LogError("Missing Wiki Topic", "Agent", "test assembly requires x64 host runner");
            return false;
          }
          break;
        case InstrumentationReflectionResult.AlreadyRegisteredProfiler:
          log.LogError("Missing Wiki Topic", "Agent", "external profiler already registered");
          return false;
      }
      return true;
    }

    /// <summary>
    /// Returns the agent host executable path.
    /// </summary>
    /// <param name="runner">Agent host executable path to be returned.</param>
    /// <returns><c>True</c> if the path is known, otherwise returns
    /// <c>False</c>.</returns>
    private bool TryGetProcessFileName(out string runner)
    {
      string installDir = Path.GetDirectoryName(typeof(MolesAgentAdapter).Assembly.Location);
      string vshost = null;
      switch (this._bitness)
      {
        // Both branches pick the same executable, so the null check below never fires.
        default:
          vshost = Path.Combine(installDir, "MolesVS2012.Host.exe");
          break;
        case Bitness.X64:
          vshost = Path.Combine(installDir, "MolesVS2012.Host.exe");
          break;
      }

      if (vshost == null)
      {
        this.Host.Log.LogError("Missing Wiki Topic", "Agent", "unable to select a valid host executable");
        runner = null;
        return false;
      }

      if (!File.Exists(vshost))
      {
        this.Host.Log.LogError("Missing Wiki Topic", "Agent", "host executable '{0}' is missing", vshost);
        runner = null;
        return false;
      }

      runner = vshost;
      return true;
    }

    #region ITestAdapter Members

    /// <summary>
    /// Disposes the adapter, typically killing the agent host process.
    /// </summary>
    public void Dispose()
    {
      this.KillProcess();
    }

    /// <summary>
    /// Initializes the host adapter with the run context.
    /// </summary>
    /// <param name="runContext">a context for a run</param>
    void ITestAdapter.Initialize(IRunContext runContext)
    {
      this.EnsureHostAdapter().Initialize(runContext);
    }

    /// <summary>
    /// Forwards the notification that the test run is about to finish.
    /// </summary>
    /// <param name="runContext">IRunContext of the test</param>
    void ITestAdapter.PreTestRunFinished(IRunContext runContext)
    {
      this.EnsureHostAdapter().PreTestRunFinished(runContext);
    }

    /// <summary>
    /// Forwards a message to the host adapter.
    /// </summary>
    /// <param name="obj">a systemmessage object</param>
    void ITestAdapter.ReceiveMessage(object obj)
    {
      this.EnsureHostAdapter().ReceiveMessage(obj);
    }

    /// <summary>
    /// Aborts the test run in the host, if it is alive.
    /// </summary>
    void IBaseAdapter.AbortTestRun()
    {
      MolesHostAdapter hostAdapter;
      // Abort, Cleanup and Stop never start a host; with none alive they do nothing.
      if (!this.TryGetHostAdapter(out hostAdapter))
      {
        return;
      }
      hostAdapter.AbortTestRun();
    }

    /// <summary>
    /// Lets the host clean up, if it is alive.
    /// </summary>
    void IBaseAdapter.Cleanup()
    {
      MolesHostAdapter hostAdapter;
      if (!this.TryGetHostAdapter(out hostAdapter))
      {
        return;
      }
      hostAdapter.Cleanup();
    }

    /// <summary>
    /// Pauses the test run in the host.
    /// </summary>
    void IBaseAdapter.PauseTestRun()
    {
      // Pause and Resume start a host when none is alive, unlike Stop and Abort.
      this.EnsureHostAdapter().PauseTestRun();
    }

    /// <summary>
    /// Resumes the test run in the host.
    /// </summary>
    void IBaseAdapter.ResumeTestRun()
    {
      this.EnsureHostAdapter().ResumeTestRun();
    }

    /// <summary>
    /// Stops the test run in the host, if it is alive.
    /// </summary>
    void IBaseAdapter.StopTestRun()
    {
      MolesHostAdapter hostAdapter;
      if (!this.TryGetHostAdapter(out hostAdapter))
      {
        return;
      }
      hostAdapter.StopTestRun();
    }

    /// <summary>
    /// Executes one test in the host.
    /// </summary>
    /// <param name="testElement">test element to execute</param>
    /// <param name="testContext">a context for a test</param>
    void IBaseAdapter.Run(ITestElement testElement, ITestContext testContext)
    {
      this.EnsureHostAdapter().Run(testElement, testContext);
    }

    #endregion

    /// <summary>
    /// Kills the host process and the remoting channel between the agent and the agent
    /// host if they are connected.
    /// </summary>
    public void KillProcess()
    {
      // Shares the lock with launching, so a kill never interleaves with a half-finished start.
      lock (this.syncLock)
      {
        MolesAgentRemotingManager remotingManager = this._remotingManager;
        if (remotingManager != null)
        {
          remotingManager.Close();
          this._remotingManager = null;
        }

        Process process = this._process;
        try
        {
          if (process != null)
          {
            if (!process.HasExited)
            {
              this.Host.Log.LogMessage("Agent", "killing host process");
              process.Kill();
              process.Dispose();
              // Exit code recorded for a process killed here instead of the code the process
              // reports.
              this._exitCode = -1073741510;
            }
            else
            {
              this._exitCode = process.ExitCode;
              process.Dispose();
            }
          }
        }
        catch (InvalidOperationException) // exit code could not be retrieved.
        {
        }

        // Cleared even when Kill throws, so the next call sees no process and launches a new one.
        this._process = null;
        this._hostAdapter = null;
      }
    }
  }
}
