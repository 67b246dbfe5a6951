// Stand-in for the thread monitoring of Microsoft.ExtendedReflection.dll. There is no profiler here:
// these only keep, per thread, the protecting depth and the monitor a thread is attached to.
namespace Microsoft.ExtendedReflection.Inspection
{
  /// <summary>Monitors the execution of the threads it creates.</summary>
  public interface IExecutionMonitor
  {
    int CreateThread();
  }
}

namespace Microsoft.ExtendedReflection.Monitoring
{
  using System;
  using Microsoft.ExtendedReflection.Inspection;

  [Flags]
  public enum MonitorInstrumentationFlags
  {
    None = 0,
    EnsureMolesRuntime = 1
  }

  /// <summary>
  /// Marks the current thread as running the engine's own code while the returned scope lives.
  /// </summary>
  public static class _ProtectingThreadContext
  {
    [ThreadStatic]
    private static int depth;

    public static IDisposable Acquire()
    {
      depth++;
      return new Scope();
    }

    private sealed class Scope : IDisposable
    {
      private bool disposed;

      public void Dispose()
      {
        if (!this.disposed)
        {
          this.disposed = true;
          depth--;
        }
      }
    }
  }

  /// <summary>Attaches the current thread to an execution monitor, or detaches it.</summary>
  public static class _ThreadContext
  {
    [ThreadStatic]
    private static IExecutionMonitor monitor;
    [ThreadStatic]
    private static int threadId;

    public static void Start(IExecutionMonitor executionMonitor, int id)
    {
      monitor = executionMonitor;
      threadId = id;
    }

    public static void Stop(bool detach)
    {
      if (detach)
      {
        monitor = null;
        threadId = 0;
      }
    }
  }
}
