/*
 * Forwards each test result to the wrapped sink, making the call inside a _ProtectingThreadContext
 * scope.
 */
namespace MolesVS2012.Host.Host {
  using Microsoft.VisualStudio.TestTools.Execution;
  using Microsoft.VisualStudio.TestTools.Common;

  internal sealed class SafeResultSink : IResultSink {
    private readonly IResultSink sink;

    public SafeResultSink(IResultSink sink) {
      this.sink = sink;
    }

    public void AddResult(TestMessage testMessage) {
      using(Microsoft.ExtendedReflection.Monitoring._ProtectingThreadContext.Acquire())
        sink.AddResult(testMessage);
    }
  }
}
