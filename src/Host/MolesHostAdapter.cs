/*
 * Runs tests on one worker thread that this class owns. Run posts a test element and context
 * through shared volatile fields, sets workReady, and then blocks on workDone until the worker has
 * finished that test. The worker finds the test's adapter by type name, creating and caching it on
 * first use, and runs it inside a Moles context with thread monitoring started. Initialize must
 * come first: it creates both events and releases WaitTillRunContextReady. Pre-finish, abort,
 * cleanup and stop first shut down the worker by posting a null element, and then forward the call
 * to each non-null cached adapter.
 */
namespace MolesVS2012.Host.Host {
  using System;
  using System.Linq;
  using Microsoft.ExtendedReflection.Logging;
  using System.Runtime.Serialization.Formatters;
  using System.Runtime.Remoting;
  using Microsoft.VisualStudio.TestTools.TestAdapter;
  using SecuringSystemEntities.Remote;
  using Microsoft.VisualStudio.TestTools.Execution;
  using Microsoft.ExtendedReflection.ComponentModel;
  using Microsoft.VisualStudio.TestTools.Common;
  using System.Collections.Concurrent;
  using System.Threading;
  using Microsoft.ExtendedReflection.Monitoring;
  using Microsoft.Moles.Framework;
  using Microsoft.Moles.Framework.Engine;
  using System.Runtime.Remoting.Lifetime;
  using Microsoft.ExtendedReflection.Inspection;
  using Microsoft.ExtendedReflection.Collections;

  [Serializable]
  internal sealed class MolesHostAdapter : MolesAdapterBase {
    /// <summary>
    /// The setting is in seconds and WaitOne takes milliseconds, so a value of 30 becomes 30000.
    /// </summary>
    private readonly int timeOut = MolesVsHostEnvironmentSettings.ConnectionTimeOut.Value * 1000;
    /// <summary>
    /// Starts unset and is only ever set, never reset, so once Initialize runs every later
    /// WaitTillRunContextReady returns true at once.
    /// </summary>
    private readonly ManualResetEvent runContextReady = new ManualResetEvent(false);
    /// <summary>
    /// The shared testElement and testContext fields hold only one pending test, so Run calls are
    /// serialized to keep a second caller from overwriting them mid hand-off.
    /// </summary>
    private readonly object runnerLock = new object();
    /// <summary>
    /// Keyed by adapter type name, ignoring case. A null value records a failed creation, so that
    /// name is not retried.
    /// </summary>
    private readonly SafeDictionary<string, ITestAdapter> adapters =
      new SafeDictionary<string, ITestAdapter>(StringComparer.InvariantCultureIgnoreCase);

    /// <summary>
    /// workReady wakes the worker for a posted test or a stop request. workDone tells the waiting
    /// caller that the worker is done with it. Both reset automatically after releasing one waiter.
    /// </summary>
    AutoResetEvent workReady, workDone;
    private Thread worker;
    /// <summary>
    /// Written by Run and SignalWorkerFinished on caller threads and read by the worker thread, so
    /// they are volatile.
    /// </summary>
    private volatile ITestElement testElement;
    private volatile ITestContext testContext;

    /// <summary>
    /// The adapters created so far; failed creations, cached as null, are left out.
    /// </summary>
    private ITestAdapter[] GetAdapters() {
      lock (adapters)
        return adapters.Values.Where(adapter => adapter != null).ToArray();
    }

    /// <summary>
    /// On the first request for a name, the type is loaded by name, which throws if the type is not
    /// found, then created through its parameterless constructor, cached, and initialized with the
    /// wrapped run context.
    /// </summary>
    private bool TryCreateAdapter(string adapterName, out ITestAdapter adapter) {
      lock (adapters) {
        if (!adapters.TryGetValue(adapterName, out adapter)) {
          try {
            adapter = (ITestAdapter)Activator.CreateInstance(Type.GetType(adapterName, true));
            // The adapter is cached before Initialize runs. If Initialize throws, the catch
            // overwrites the entry with null, so a half-initialized adapter is never handed out.
            this.adapters[adapterName] = adapter;
            adapter.Initialize(this.RunContext);
          } catch (Exception e) {
            Log.LogErrorFromException(e, "Missing Wiki Topic", "Host", "Failed to initialize test adapter '{0}'", adapterName);
            this.adapters[adapterName] = adapter = null;
          }
        }
      }
      return adapter != null;
    }

    public override void Initialize(IRunContext runContext) {
      using (_ProtectingThreadContext.Acquire()) {
        // We wrap the run context as _ProtectingThreadContext can not cross the remoting boundaries
        base.Initialize(SafeRunContext.CreateSafeRunContext(runContext));
        this.CheckAttachDebugger();
        this.workReady = new AutoResetEvent(false);
        // WaitWorkerReady resets both events before it starts a worker, so these initial states
        // are replaced before the first hand-off.
        this.workDone = new AutoResetEvent(true);

        // With no worker recorded, the next Run starts a fresh thread.
        this.worker = null;
        // Releases WaitTillRunContextReady, which the driver blocks on before serving tests, once
        // the work events exist.
        this.runContextReady.Set();
      }
    }

    private void CheckAttachDebugger() {
      if (!TestRunConfiguration.IsExecutedUnderDebugger)
        return;

      Log.LogVerbose("Host", "attaching debugger");
      ExecutionUtilities.DebugTarget(
        this.ResultSink,
        this.RunGuid,
        new DebugTargetInfo { ProcessId = System.Diagnostics.Process.GetCurrentProcess().Id },
        TimeSpan.FromSeconds(MolesVsHostEnvironmentSettings.DebuggerTimeOut.Value));
    }

    /// <summary>
    /// Returns false if Initialize has not run within the timeout; the driver then exits with
    /// RunContextTimeOut.
    /// </summary>
    public bool WaitTillRunContextReady() {
      using (_ProtectingThreadContext.Acquire())
        return this.runContextReady.WaitOne(this.timeOut, false);
    }

    public override void PreTestRunFinished(IRunContext runContext) {
      using (_ProtectingThreadContext.Acquire()) {
        Log.LogVerbose("Host", "pre test run finished");
        // Stopping the worker first means no test is still running while the adapters hear that
        // the run is finishing.
        this.SignalWorkerFinished();
        foreach (var adapter in GetAdapters())
          adapter.PreTestRunFinished(runContext);
      }
    }

    /// <summary>
    /// Resetting the events clears stale signals, such as workDone set by an earlier worker as it
    /// exited, which would otherwise release Run before the new worker has taken the test. The
    /// stack size setting is in megabytes: 16 gives 16 * 1024 * 1024 bytes.
    /// </summary>
    private bool WaitWorkerReady() {
      if (this.worker == null || !this.worker.IsAlive) {
        this.workReady.Reset();
        this.workDone.Reset();
        this.worker = new Thread(this.AsyncRunTests, MolesVsHostEnvironmentSettings.StackSize.Value * 1024 * 1024);
        this.worker.SetApartmentState(this.ApartmentState);
        // A background worker lets the host exit once its driver returns, even with the link lost.
        this.worker.IsBackground = true;
        this.worker.Start();
      }
      // False here means the new thread has already ended.
      return this.worker != null && this.worker.IsAlive;
    }

    /// <summary>
    /// A null element tells the worker to stop. This then waits at most 5 seconds for workDone and
    /// returns whether or not the worker finished.
    /// </summary>
    private void SignalWorkerFinished() {
      if (this.worker == null || !this.worker.IsAlive)
        // worker thread not running
        return;

      Log.LogVerbose("Host", "stopping worker thread");
      this.testElement = null;
      this.testContext = null;
      this.workReady.Set();
      this.workDone.WaitOne(5000);
    }

    private void AsyncRunTests() {
      Log.LogVerbose("Host", "worker thread started");
      // Waits with no timeout; the loop ends only through the break on a null element.
      while (this.workReady.WaitOne()) {
        try {
          ITestElement te = this.testElement;
          if (te == null) {
            Log.LogVerbose("Host", "worker thread finishing");
            break;
          }
          ITestContext tc = this.testContext;
          this.RunTestAdapter(te, tc);
        } catch (Exception e) {
          Log.LogErrorFromException(e, "Missing Wiki Topic", "Host", "unhandled exception while executing test");
        } finally {
          this.testContext = null;
          this.testElement = null;
          this.workDone.Set();
        }
      }
    }

    /// <summary>
    /// Returns only after the worker has finished this test; if no worker can be started, the
    /// failure is logged and the test does not run.
    /// </summary>
    public override void Run(ITestElement testElement, ITestContext testContext) {
      // we synchronize the entrance to the thread with this runnerLock
      lock (this.runnerLock) {
        if (!this.WaitWorkerReady()) {
          Log.LogError("Missing Wiki Topic", "Host", "failed to start worker thread");
        } else {
          try {
            this.testElement = testElement;
            this.testContext = testContext;
            // Both fields are assigned before the signal, so the worker sees the element and the
            // context together when it wakes.
            this.workReady.Set();
          } finally {
            this.workDone.WaitOne();
          }
        }
      }
    }

    /// <summary>
    /// Runs on the worker thread. A failure to create the adapter only logs a message, and the test
    /// produces no run.
    /// </summary>
    private void RunTestAdapter(ITestElement testElement, ITestContext testContext) {
      ITestAdapter adapter;
      IExecutionMonitor monitor;
      int threadId;
      using (_ProtectingThreadContext.Acquire()) {
        Log.LogVerbose("Host", "running {0}", testElement.Name);
        if (!this.TryCreateAdapter(testElement.Adapter, out adapter)) {
          Log.LogMessage("Host", "failed to create adapter for {0}", testElement.Name);
          return;
        }
        monitor = new MolesExecutionMonitor();
        // The thread id made by this monitor is the one _ThreadContext.Start is given below.
        threadId = monitor.CreateThread();
      }
      try {
        IDisposable context = null;
        using (_ProtectingThreadContext.Acquire()) {
          context = MolesContext.Create();
          _ThreadContext.Start(monitor, threadId);
        }
        try {
          adapter.Run(testElement, testContext);
        } finally {
          using (_ProtectingThreadContext.Acquire()) {
            // Sits in a finally block so monitoring stops and the Moles context is disposed even
            // when the adapter throws.
            _ThreadContext.Stop(true);
            if (context != null)
              context.Dispose();
          }
        }
      } catch (Exception e) {
        using (_ProtectingThreadContext.Acquire()) {
          Log.LogErrorFromException(e, "Missing Wiki Topic", "Host", "unexpected adapter exception");
        }
      }
    }

    public override void AbortTestRun() {
      using (_ProtectingThreadContext.Acquire()) {
        Log.LogVerbose("Host", "abort test run");
        this.SignalWorkerFinished();
        // Each adapter's failure is caught and logged as a warning, so one failing adapter does
        // not keep the others from being told.
        foreach (var adapter in GetAdapters()) {
          try {
            adapter.AbortTestRun();
          }
          catch(Exception e) {
              Log.LogWarningFromException(e, "Missing Wiki Topic", "Host", "adapter {0} failed AbortTestRun", adapter.GetType());
          }
        }
      }
    }

    public override void Cleanup() {
      using (_ProtectingThreadContext.Acquire()) {
        Log.LogVerbose("Host", "cleanup");
        this.SignalWorkerFinished();
        foreach (var adapter in GetAdapters()) {
          try {
            adapter.Cleanup();
          } catch (Exception e) {
            Log.LogWarningFromException(e, "Missing Wiki Topic", "Host", "adapter {0} failed Cleanup", adapter.GetType());
          }
        }
      }
    }

    public override void PauseTestRun() {
      using (_ProtectingThreadContext.Acquire()) {
        Log.LogVerbose("Host", "pause test run");
        // Unlike abort, cleanup and stop, this leaves the worker running and does not catch
        // per-adapter exceptions.
        foreach (var adapter in GetAdapters())
          adapter.PauseTestRun();
      }
    }

    public override void ResumeTestRun() {
      using (_ProtectingThreadContext.Acquire()) {
        Log.LogVerbose("Host", "resume test run");
        foreach (var adapter in GetAdapters())
          adapter.ResumeTestRun();
      }
    }

    public override void ReceiveMessage(object obj) {
      using (_ProtectingThreadContext.Acquire()) {
        Log.LogVerbose("Host", "ReceiveMessage");
        // The same message object goes to every cached adapter, in the dictionary's order.
        foreach (var adapter in GetAdapters())
          adapter.ReceiveMessage(obj);
      }
    }

    public override void StopTestRun() {
      using (_ProtectingThreadContext.Acquire()) {
        Log.LogVerbose("Host", "stop test run");
        this.SignalWorkerFinished();
        foreach (var adapter in GetAdapters()) {
          try {
            adapter.StopTestRun();
          }
          catch(Exception e) {
            Log.LogWarningFromException(e, "Missing Wiki Topic", "Host", "adapter {0} failed StopTestRun", adapter.GetType());
          }
        }
      }
    }

    /// <summary>
    /// Pings the adapter
    /// </summary>
    /// <returns>Always true</returns>
    public bool Ping() {
      using (_ProtectingThreadContext.Acquire())
        return true;
    }
  }
}
