namespace MolesVS2012.Host
{
  using System;
  using System.Diagnostics;
  using Microsoft.ExtendedReflection.ComponentModel;
  using Microsoft.ExtendedReflection.Monitoring;
  using Microsoft.VisualStudio.TestTools.Common;
  using Microsoft.VisualStudio.TestTools.Execution;
  using Microsoft.VisualStudio.TestTools.TestAdapter;

  /// <summary>
  /// Base VSTT adapter that implements the VSTT adapter interface.
  /// </summary>
  [Serializable]
  internal abstract class MolesAdapterBase : ComponentBase, ITestAdapter, IRunContextManager, IService
  {
    private IRunContext runContext;

    /// <summary>
    /// Gets the strongly typed run context, if available.
    /// </summary>
    public IRunContext RunContext
    {
      get
      {
        return this.runContext;
      }
    }

    /// <summary>
    /// Gets the strongly typed path run context.
    /// </summary>
    public IExecutionRunConfiguration ExecutionRunConfiguration
    {
      get
      {
        // Each value is fetched once under the protecting thread context and cached; later reads
        // do not reacquire it.
        if (this._executionRunConfiguration == null)
        {
          using (_ProtectingThreadContext.Acquire())
          {
            // runContext is null until Initialize runs, so reading these properties earlier throws
            // NullReferenceException.
            this._executionRunConfiguration = this.runContext.RunConfig;
          }
        }
        return this._executionRunConfiguration;
      }
    }

    /// <summary>
    /// Gets the strongly typed Test Run.
    /// </summary>
    public TestRun TestRun
    {
      get
      {
        if (this._testRun == null)
        {
          using (_ProtectingThreadContext.Acquire())
          {
            this._testRun = this.ExecutionRunConfiguration.TestRun;
          }
        }
        return this._testRun;
      }
    }

    /// <summary>
    /// Gets the strongly typed Test Run configuration.
    /// </summary>
    public TestRunConfiguration TestRunConfiguration
    {
      get
      {
        if (this._testRunConfiguration == null)
        {
          using (_ProtectingThreadContext.Acquire())
          {
            this._testRunConfiguration = this.TestRun.RunConfiguration;
          }
        }
        return this._testRunConfiguration;
      }
    }

    private IExecutionRunConfiguration _executionRunConfiguration;
    private TestRun _testRun;
    private TestRunConfiguration _testRunConfiguration;

    /// <summary>
    /// Gets the Apartment State configured for the Test Run
    /// </summary>
    public System.Threading.ApartmentState ApartmentState
    {
      get
      {
        // Null marks a value not yet read, which lets every apartment state, including the
        // substituted default, be cached.
        if (!this._apartmentState.HasValue)
        {
          using (_ProtectingThreadContext.Acquire())
          {
            this._apartmentState = this.TestRunConfiguration.ApartmentState;
            if (this._apartmentState == System.Threading.ApartmentState.Unknown)
            {
              // An Unknown apartment state in the run configuration is treated as STA.
              this._apartmentState = System.Threading.ApartmentState.STA;
            }
          }
        }
        return this._apartmentState.Value;
      }
    }

    /// <summary>
    /// Guid for the run (used as tag for rContext)
    /// </summary>
    public Guid RunGuid
    {
      get
      {
        // Guid.Empty marks the id as not yet read; a run whose id is Guid.Empty is fetched again
        // on every access.
        if (this._runGuid == Guid.Empty)
        {
          using (_ProtectingThreadContext.Acquire())
          {
            this._runGuid = this.TestRun.Id;
          }
        }
        return this._runGuid;
      }
    }

    private Guid _runGuid;

    /// <summary>
    /// Result sink for the runcontext
    /// </summary>
    public IResultSink ResultSink
    {
      get
      {
        if (this._resultSink == null)
        {
          using (_ProtectingThreadContext.Acquire())
          {
            this._resultSink = this.runContext.ResultSink;
          }
        }
        return this._resultSink;
      }
    }

    private IResultSink _resultSink;
    private System.Threading.ApartmentState? _apartmentState;

    /// <summary>
    /// Initialize the adapter.
    /// </summary>
    /// <param name="runContext">a context for a run</param>
    public virtual void Initialize(IRunContext runContext)
    {
      Trace.TraceInformation("Pex: Initialize");
      // Replacing the context does not reset the cached values above, which keep those read from
      // the earlier context.
      this.runContext = runContext;
    }

    /// <summary>
    /// Executes one test with the given context.
    /// </summary>
    /// <param name="testElement">test element to execute</param>
    /// <param name="testContext">a context for a test</param>
    public abstract void Run(ITestElement testElement, ITestContext testContext);

    /// <summary>
    /// Aborts the current test run.
    /// </summary>
    public abstract void AbortTestRun();

    /// <summary>
    /// Allow the adapter to pause, typically sleep, in the apartment in which
    /// it's running.
    /// </summary>
    public abstract void PauseTestRun();

    /// <summary>
    /// Resumes the paused test run, typically waking up in the apartment in
    /// which it once was.
    /// </summary>
    public abstract void ResumeTestRun();

    /// <summary>
    /// Ends the current test run asynchronously and marks the state as Stopped.
    /// Shuts down the adapter.
    /// </summary>
    public abstract void StopTestRun();

    /// <summary>
    /// Allows adapter to cleanup.
    /// </summary>
    public abstract void Cleanup();

    /// <summary>
    /// Allow the adapter to receive Messages.
    /// </summary>
    /// <param name="obj">a systemmessage object</param>
    public abstract void ReceiveMessage(object obj);

    /// <summary>
    /// The session notification that a test run has finished, which is 
    /// sent just before the test run is torn down and RunFinished is sent.
    /// </summary>
    /// <param name="runContext">IRunContext of the test</param>
    public abstract void PreTestRunFinished(IRunContext runContext);
  }
}
