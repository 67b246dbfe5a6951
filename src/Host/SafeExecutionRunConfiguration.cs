namespace MolesVS2012.Host.Host {
  using Microsoft.VisualStudio.TestTools.Execution;
  using Microsoft.VisualStudio.TestTools.Common;

  /// <summary>
  /// This is a wrapper around <see cref="IExecutionRunConfiguration"/>
  /// that makes sure that the context is correctly activated when accessing
  /// properties for the run configuration.
  /// </summary>
  internal sealed class SafeExecutionRunConfiguration : IExecutionRunConfiguration {
    private readonly IExecutionRunConfiguration executionRunConfiguration;
    private ITestElement[] _testElements;
    private TestRun _testRun;

    public SafeExecutionRunConfiguration(IExecutionRunConfiguration executionRunConfiguration) {
      this.executionRunConfiguration = executionRunConfiguration;
    }

    public ITestElement[] TestElements {
      get {
        // A null result is not cached, so the wrapped configuration is asked again on the next
        // read.
        if (this._testElements == null) {
          using (Microsoft.ExtendedReflection.Monitoring._ProtectingThreadContext.Acquire())
            this._testElements = executionRunConfiguration.TestElements;
        }
        return this._testElements;
      }
    }

    public TestRun TestRun {
      get {
        // Compared as object so any overloaded equality on TestRun is bypassed.
        if ((object)this._testRun == null) {
          using (Microsoft.ExtendedReflection.Monitoring._ProtectingThreadContext.Acquire())
            this._testRun = executionRunConfiguration.TestRun;
        }
        return this._testRun;
      }
    }
  }
}
