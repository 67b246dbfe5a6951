// Stand-in for Microsoft.Moles.Framework.dll. There are no detours here: the profiler that makes
// them is not on this machine, so a context is a plain scope and the monitor only numbers threads.
namespace Microsoft.Moles.Framework
{
  using System;

  /// <summary>A scope in which moles may be attached; disposing it ends the scope.</summary>
  public sealed class MolesContext : IDisposable
  {
    [ThreadStatic]
    private static int depth;
    private bool disposed;

    private MolesContext()
    {
      depth++;
    }

    public static IDisposable Create()
    {
      return new MolesContext();
    }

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

namespace Microsoft.Moles.Framework.Moles
{
  /// <summary>Base of the mole types.</summary>
  public abstract class MoleBase
  {
  }
}

namespace Microsoft.Moles.Framework.Engine
{
  using System.Threading;
  using Microsoft.ExtendedReflection.Inspection;

  public sealed class MolesExecutionMonitor : IExecutionMonitor
  {
    private static int lastThread;

    public int CreateThread()
    {
      return Interlocked.Increment(ref lastThread);
    }
  }
}

namespace Microsoft.Moles.Engine
{
  using System.IO;

  public static class MolesInstallHelper
  {
    public static string GetBinariesDirectory()
    {
      return Path.GetDirectoryName(typeof(MolesInstallHelper).Assembly.Location);
    }
  }

  public static class MolesMetadata
  {
    public const string InstrumentAssemblyName = "Microsoft.Moles.Framework";
  }
}
