namespace MolesVS2012.Host
{
  using System;
  using Microsoft.ExtendedReflection.ComponentModel;
  using Microsoft.ExtendedReflection.Logging;
  using Microsoft.ExtendedReflection.Utilities.Safe;
  using Microsoft.VisualStudio.TestTools.Common;

  /// <summary>
  /// The side of the remoting link that a component runs on.
  /// </summary>
  internal enum RemotingEntityKind
  {
    Agent,
    Host
  }

  /// <summary>
  /// Once requested, sends each error and warning of the engine's log to the result sink of the
  /// engine's adapter as a run text message; while the adapter has no run context, or the sink
  /// fails, the entry goes to the standard error instead.
  /// </summary>
  internal sealed class RunResultSyncLogger : ComponentBase
  {
    private readonly RemotingEntityKind kind;
    private IEventLog log;

    public RunResultSyncLogger(RemotingEntityKind kind)
    {
      this.kind = kind;
    }

    public override void Initialize()
    {
      base.Initialize();
      this.log = this.Log;
      this.log.EntryLogged += this.EntryLogged;
    }

    private void EntryLogged(LogLevel level, string category, string text)
    {
      if (level > LogLevel.Warning)
        return;
      string message = SafeString.Format("{0} {1} ({2}): {3}", this.kind, level, category, text);
      MolesAdapterBase adapter = this.GetService<MolesAdapterBase>();
      try
      {
        if (adapter != null && adapter.RunContext != null)
        {
          adapter.ResultSink.AddResult(new TestRunTextResultMessage(adapter.RunGuid, message));
          return;
        }
      }
      catch (Exception e)
      {
        message += Environment.NewLine + "(not sent to the result sink: " + e.Message + ")";
      }
      Console.Error.WriteLine(message);
    }

    public override void Dispose()
    {
      if (this.log != null)
        this.log.EntryLogged -= this.EntryLogged;
      base.Dispose();
    }
  }
}
