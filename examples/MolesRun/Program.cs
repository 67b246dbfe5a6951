namespace MolesRun
{
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using Microsoft.VisualStudio.TestTools.Common;
  using Microsoft.VisualStudio.TestTools.Execution;
  using Microsoft.VisualStudio.TestTools.TestAdapter;

  /// <summary>
  /// Does the test runner's part: builds a run context, creates the agent adapter from its type name
  /// and hands it each test, then finishes and cleans up the run. The arguments are read in order:
  ///   --deploy DIR       deployment on, to DIR
  ///   --storage PATH     the test assembly of the tests that follow (default: this program)
  ///   --adapter TYPE     the adapter of the tests that follow (default: UnitTestAdapter)
  ///   --send COMMAND     Abort, Pause, Resume or Stop (which ends the run) to the agent; any other
  ///                      word, as a message
  ///   --pause            waits for Enter
  ///   NAME               runs the test Namespace.Type.Method
  /// With no arguments it runs the sample tests.
  /// </summary>
  public static class Program
  {
    public const string AgentAdapterType = "MolesVS2012.Host.Agent.MolesAgentAdapter, MolesVS2012.Host";

    public static int Main(string[] args)
    {
      Console.WriteLine("runner process {0}", System.Diagnostics.Process.GetCurrentProcess().Id);
      RunContext context = new RunContext();
      ITestAdapter agent = (ITestAdapter)Activator.CreateInstance(Type.GetType(AgentAdapterType, true));
      agent.Initialize(context);
      string storage = typeof(Program).Assembly.Location;
      string adapter = typeof(UnitTestAdapter).AssemblyQualifiedName;
      string[] words = args.Length == 0 ? SampleTests.Names : args;
      bool running = true;
      for (int i = 0; running && i < words.Length; i++)
      {
        switch (words[i])
        {
          case "--deploy":
            context.Configuration.IsDeploymentEnabled = true;
            context.Configuration.RunDeploymentOutDirectory = words[++i];
            break;
          case "--storage":
            storage = words[++i];
            break;
          case "--adapter":
            adapter = words[++i];
            break;
          case "--send":
            running = Send(agent, words[++i]);
            break;
          case "--pause":
            Console.WriteLine("press Enter to go on");
            Console.ReadLine();
            break;
          default:
            agent.Run(new TestElement(words[i], adapter, storage), null);
            break;
        }
      }
      if (running)
      {
        agent.PreTestRunFinished(context);
        agent.Cleanup();
      }
      agent.Dispose();
      return 0;
    }

    /// <summary>Sends a command; after Stop the run is over.</summary>
    private static bool Send(ITestAdapter agent, string command)
    {
      switch (command)
      {
        case "Abort":
          agent.AbortTestRun();
          break;
        case "Pause":
          agent.PauseTestRun();
          break;
        case "Resume":
          agent.ResumeTestRun();
          break;
        case "Stop":
          agent.StopTestRun();
          return false;
        default:
          agent.ReceiveMessage(command);
          break;
      }
      return true;
    }
  }

  [Serializable]
  public sealed class TestElement : ITestElement
  {
    public TestElement(string name, string adapter, string storage)
    {
      this.Name = name;
      this.Adapter = adapter;
      this.Storage = storage;
    }

    public string Name { get; private set; }
    public string Adapter { get; private set; }
    public string Storage { get; private set; }
  }

  /// <summary>
  /// The run context, its run configuration, its result sink (which prints each message and keeps
  /// it) and its variables, in the runner's process; the hosts call back into it.
  /// </summary>
  public sealed class RunContext : MarshalByRefObject, IRunContext, IExecutionRunConfiguration, IResultSink, IContextAccessor
  {
    private readonly Hashtable variables = new Hashtable();
    public readonly List<TestMessage> Results = new List<TestMessage>();

    public RunContext()
    {
      this.Configuration = new TestRunConfiguration();
      this.TestRun = new TestRun(Guid.NewGuid(), this.Configuration);
    }

    public TestRunConfiguration Configuration { get; private set; }
    public TestRun TestRun { get; private set; }
    public ITestElement[] TestElements { get { return new ITestElement[0]; } }
    public IExecutionRunConfiguration RunConfig { get { return this; } }
    public IResultSink ResultSink { get { return this; } }
    public IContextAccessor RunContextVariables { get { return this; } }

    public void AddResult(TestMessage testMessage)
    {
      lock (this.Results)
        this.Results.Add(testMessage);
      Console.WriteLine(testMessage);
    }

    public override object InitializeLifetimeService()
    {
      return null;
    }

    public int Count { get { return this.variables.Count; } }
    public IDictionaryEnumerator GetEnumerator() { return this.variables.GetEnumerator(); }
    public object GetObject(string key) { return this.variables[key]; }
    public double GetDoubleValue(string key) { return (double)this.variables[key]; }
    public int GetIntValue(string key) { return (int)this.variables[key]; }
    public string GetStringValue(string key) { return (string)this.variables[key]; }
    public void AddObject(string key, object obj) { this.variables[key] = obj; }
    public void AddDoubleValue(string key, double value) { this.variables[key] = value; }
    public void AddIntValue(string key, int value) { this.variables[key] = value; }
    public void AddStringValue(string key, string value) { this.variables[key] = value; }
    public void RemoveValue(string key) { this.variables.Remove(key); }
  }
}
