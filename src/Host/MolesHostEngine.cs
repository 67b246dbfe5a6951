/*
 * Builds and runs the test host process. The engine starts with options read from the environment
 * and an event log; AddComponents registers the driver, adapter, remoting manager, result logger
 * and, if enabled, a console logger. Main adds one assembly search directory per argument and then
 * Execute runs the driver, whose return value or any exception becomes the process exit code.
 */
namespace MolesVS2012.Host.Host {
  using System;
  using Microsoft.ExtendedReflection.ComponentModel;
  using Microsoft.ExtendedReflection.Collections;
  using Microsoft.ExtendedReflection.Remote;
  using System.Net.Sockets;
  using Microsoft.ExtendedReflection.Logging;
  using Microsoft.ExtendedReflection.Monitoring;
  using Microsoft.Moles.Framework.Engine;
  using Microsoft.ExtendedReflection.Interpretation;
  using Microsoft.ExtendedReflection.Utilities;

  [Serializable]
  public sealed class MolesHostEngine : Engine {
    public MolesHostEngine() :
      this(new Microsoft.ExtendedReflection.ComponentModel.Container(new Microsoft.ExtendedReflection.Metadata.TypeEx[0])) {
    }

    public MolesHostEngine(IContainer container)
      : base(container, new IComponent[] {
        MolesVsHostOptions.FromEnvironment(),
        new EventLog(),
      }) {
    }

    /// <summary>
    /// Add additional assembly info
    /// </summary>
    /// <param name="resolver"></param>
    public void AddAssemblyResolver(AssemblyResolver resolver) {
      // The resolver is registered before the options are read. Directories from the options are
      // added after those already given by Main.
      this.AddComponent(null, resolver);
      var options = this.GetService<IEngineOptions>();
      resolver.AddSearchDirectoryRange(options.GetAssemblyResolutionDirectories());
    }

    /// <summary>
    /// Starts the host for the test assembly (args[0]); the driver's code is the exit code.
    /// </summary>
    public static int Main(string[] args) {
      using (var engine = new MolesHostEngine()) {
        var resolver = new AssemblyResolver();
        // Each argument contributes its own directory: a relative bin\Tests.dll adds the full path
        // of bin.
        foreach (var assembly in args)
          resolver.AddSearchDirectoryRange(new[] { System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(assembly)) });
        engine.AddAssemblyResolver(resolver);
        return engine.Execute();
      }
    }

    public int Execute() {
      try {
        // Any failure reaching the driver, or thrown on by it, is printed to the console and mapped
        // to -1001 (UnexpectedError).
        return this.GetService<MolesHostDriver>().Execute();
      }
      catch (Exception e) {
        // The full exception text, including the stack trace, goes to the console before the
        // generic code is returned.
        Console.WriteLine(e.ToString());
        return MolesVsHostExitCodes.UnexpectedError;
      }
    }

    protected override void AddComponents() {
      this.AddComponent(null, new MolesHostDriver());
      this.AddComponent(null, new MolesHostAdapter());
      this.AddComponent(null, new MolesHostRemotingManager());

      this.AddComponent(null, new RunResultSyncLogger(RemotingEntityKind.Host));

      // The console logger is added only when the CreateWindow setting is true.
      if (!MolesVsHostEnvironmentSettings.CreateWindow.Value) return;

      this.AddComponent(null,new MolesHostConsoleLogger());
    }
  }
}
