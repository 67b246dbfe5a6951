namespace MolesVS2012.Host.Host {
  using System;
  using Microsoft.ExtendedReflection.ComponentModel;
  using System.Runtime.Remoting;
  using Microsoft.ExtendedReflection.Logging;
  using Microsoft.ExtendedReflection.Collections;
  using Microsoft.ExtendedReflection.Monitoring;

  [Serializable]
  internal sealed class MolesHostDriver : ComponentBase, IService {
    /// <summary>
    /// Returns 0 on a normal finish; -1002 when no connection exists, -1004 when the run context is
    /// not ready in time, -1006 when the remoting link fails; any other error is thrown on to the
    /// engine, which prints it and returns -1001.
    /// </summary>
    public int Execute() {
      using(_ProtectingThreadContext.Acquire()) {
      try {
          // Requesting the services creates them so their logging is active before tests run;
          // the agent sends the first test as soon as the client is ready.
          this.GetService<RunResultSyncLogger>();
          MolesHostConsoleLogger logger;
          this.TryGetService<MolesHostConsoleLogger>(out logger);

          var serverManager = this.GetService<MolesHostRemotingManager>();
          if (!serverManager.TrySetClientReady()) return MolesVsHostExitCodes.NoConnection;

          if (!this.GetService<MolesHostAdapter>().WaitTillRunContextReady()) return MolesVsHostExitCodes.RunContextTimeOut;

          AppDomain.CurrentDomain.UnhandledException += UnhandledException;

          // Blocks until the runner reports it is finished; tests arrive through remoting calls
          // meanwhile.
          serverManager.WaitTillFinished();

          return 0;
        }
        catch (RemotingException) {
          return MolesVsHostExitCodes.ConnectionLost; // connection to the client lost
        }
        catch (Exception) {
          throw; // the engine prints it and returns -1001
        }
        finally {
        // The handler is removed on every exit path so it does not outlive this run.
        AppDomain.CurrentDomain.UnhandledException -= UnhandledException;
        }
      }
    }

    /// <summary>
    /// Any failure while logging is swallowed, since throwing from this handler cannot be handled.
    /// </summary>
    void UnhandledException(object sender, UnhandledExceptionEventArgs e) {
      using (_ProtectingThreadContext.Acquire()) {
        try {
          IEventLog log = this.Log;
          Exception ex = e.ExceptionObject as Exception;
          if (ex != null)
            log.LogErrorFromException(ex, "Missing Wiki Topic", "Host", "An unhandled exception {0} occured while executing the unit tests", ex.GetType());
          else
            log.LogError("Missing Wiki Topic", "Host", "An unhandled exception occured while executing the unit tests");
        } catch {
          // nothing we can do.
        }
      }
    }
  }
}
