namespace SecuringSystemEntities.Remote {
  using Microsoft.ExtendedReflection.Monitoring;
  using Microsoft.VisualStudio.TestTools.Execution;
  using MolesVS2012.Host.Host;

  /// <summary>
  /// The run context seen through wrappers that enter a protecting context before each call into
  /// the runner's objects.
  /// </summary>
  internal sealed class SafeRunContext : IRunContext {
    private SafeRunContext(IRunContext runContext) {
      using (_ProtectingThreadContext.Acquire()) {
        this.RunConfig = new SafeExecutionRunConfiguration(runContext.RunConfig);
        this.ResultSink = new SafeResultSink(runContext.ResultSink);
        this.RunContextVariables = new SafeContextAccessor(runContext.RunContextVariables);
      }
    }

    public static IRunContext CreateSafeRunContext(IRunContext runContext) {
      return new SafeRunContext(runContext);
    }

    public IExecutionRunConfiguration RunConfig { get; private set; }

    public IResultSink ResultSink { get; private set; }

    public IContextAccessor RunContextVariables { get; private set; }
  }
}
