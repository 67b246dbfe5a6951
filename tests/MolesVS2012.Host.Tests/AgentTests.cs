/*
 * Drives the agent adapter the way the test runner does and checks the host processes it starts.
 * The agent is created by type name and initialized with a RunContext whose Results collects every
 * message it reports. Run builds a TestElement for a sample test, using the sample assembly and
 * UnitTestAdapter unless a test passes others. Outcomes and Texts split those results into test
 * outcomes and text lines. Tests compare host process IDs against live processes to tell whether a
 * host was reused, replaced or ended.
 */
namespace MolesVS2012.Host.Tests
{
  using System;
  using System.Diagnostics;
  using System.IO;
  using System.Linq;
  using System.Text.RegularExpressions;
  using System.Threading;
  using Microsoft.VisualStudio.TestTools.Common;
  using Microsoft.VisualStudio.TestTools.TestAdapter;
  using MolesRun;
  using Xunit;

  /// <summary>
  /// Runs the agent adapter as the test runner does, with the example's run context and adapter.
  /// </summary>
  public class AgentTests
  {
    private const string Passes = "MolesRun.SampleTests.Passes";
    private const string Fails = "MolesRun.SampleTests.Fails";
    /// <summary>
    /// This assembly is also started as an executable in HostWhoseRunnerDiedExits, and its folder
    /// is where the host executable is looked up.
    /// </summary>
    private static readonly string Storage = typeof(SampleTests).Assembly.Location;
    private static readonly string Adapter = typeof(UnitTestAdapter).AssemblyQualifiedName;

    private readonly RunContext context = new RunContext();
    /// <summary>
    /// With throwOnError true, a wrong AgentAdapterType fails while the test class is being built,
    /// rather than handing back null.
    /// </summary>
    private readonly ITestAdapter agent = (ITestAdapter)Activator.CreateInstance(Type.GetType(Program.AgentAdapterType, true));

    public AgentTests()
    {
      // xUnit makes a new instance for each Fact, so every test gets a fresh agent and context,
      // initialized once.
      this.agent.Initialize(this.context);
    }

    private void Run(string name, string storage = null, string adapter = null)
    {
      // The test context is passed as null; a null storage or adapter falls back to the sample
      // assembly and UnitTestAdapter.
      this.agent.Run(new TestElement(name, adapter ?? Adapter, storage ?? Storage), null);
    }

    private UnitTestResultMessage[] Outcomes()
    {
      // Only result messages are kept, so text lines logged in between do not shift indexes such
      // as outcomes[1].
      return this.context.Results.OfType<UnitTestResultMessage>().ToArray();
    }

    private string[] Texts()
    {
      return this.context.Results.OfType<TestRunTextResultMessage>().Select(m => m.Text).ToArray();
    }

    /// <summary>A host that was just killed takes a moment to go, so this waits up to 5 s for it.</summary>
    private static bool IsRunning(int processId)
    {
      try
      {
        // WaitForExit(5000) is true once the process has ended, so a host still alive after 5 s
        // counts as running; GetProcessById throws ArgumentException when no process has that ID.
        return !Process.GetProcessById(processId).WaitForExit(5000);
      }
      catch (ArgumentException)
      {
        return false;
      }
    }

    /// <summary>A copy of the test assembly in a folder of its own.</summary>
    private static string CopyOfStorage()
    {
      // A GUID in "N" form gives a unique folder, so the copy keeps the file name but has a path
      // of its own, which makes the agent start a separate host for it.
      string directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(directory);
      string copy = Path.Combine(directory, Path.GetFileName(Storage));
      File.Copy(Storage, copy);
      return copy;
    }

    [Fact]
    public void RunsEachTestInOneHostProcessAndEndsItOnCleanup()
    {
      this.Run(Passes);
      this.Run(Fails);
      this.agent.PreTestRunFinished(this.context);
      this.agent.Cleanup();
      this.agent.Dispose();

      var outcomes = this.Outcomes();
      Assert.Equal(new[] { true, false }, outcomes.Select(o => o.Passed));
      Assert.Equal("this sample fails on purpose", outcomes[1].Error);
      int host = outcomes[0].ProcessId;
      // The host must be another process, shared by both tests, and gone after Cleanup and
      // Dispose.
      Assert.NotEqual(Process.GetCurrentProcess().Id, host);
      Assert.Equal(host, outcomes[1].ProcessId);
      Assert.False(IsRunning(host));
    }

    [Fact]
    public void AdapterThatCannotBeCreatedIsARunErrorAndTheRunGoesOn()
    {
      this.Run(Passes, adapter: "No.Such.Adapter, Nowhere");
      this.Run(Passes);
      this.agent.PreTestRunFinished(this.context);
      this.agent.Cleanup();

      // Exactly one line starting with "Host " or "Agent " is expected, and it must name the
      // adapter that could not be created.
      var logged = this.Texts().Where(t => t.StartsWith("Host ") || t.StartsWith("Agent "));
      Assert.Contains("No.Such.Adapter", Assert.Single(logged));
      Assert.True(this.Outcomes().Single().Passed);
    }

    [Fact]
    public void CommandsReachEveryHostAndStopEndsThem()
    {
      this.Run(Passes);
      this.Run(Passes, CopyOfStorage());
      var hosts = this.Outcomes().Select(o => o.ProcessId).ToArray();
      Assert.Equal(2, hosts.Distinct().Count());

      this.agent.PauseTestRun();
      this.agent.ResumeTestRun();
      this.agent.ReceiveMessage("hello");
      this.agent.AbortTestRun();
      this.agent.StopTestRun();

      foreach (int host in hosts)
      {
        // Each host must report each command, as a line such as "PauseTestRun in host process
        // 1234".
        foreach (string command in new[] { "PauseTestRun", "ResumeTestRun", "ReceiveMessage hello", "AbortTestRun", "StopTestRun" })
          Assert.Contains(command + " in host process " + host, this.Texts());
        Assert.False(IsRunning(host));
      }
    }

    [Fact]
    public void HostKilledBetweenTestsIsReplaced()
    {
      this.Run(Passes);
      using (Process first = Process.GetProcessById(this.Outcomes()[0].ProcessId))
      {
        first.Kill();
        // The host must be fully gone before the next Run, so that the agent finds it dead and
        // starts another.
        first.WaitForExit();
      }
      this.Run(Passes);
      this.agent.Cleanup();

      var outcomes = this.Outcomes();
      Assert.True(outcomes[1].Passed);
      Assert.NotEqual(outcomes[0].ProcessId, outcomes[1].ProcessId);
    }

    [Fact]
    public void HostWhoseRunnerDiedExits()
    {
      // The sample assembly starts as the runner itself with "--pause"; the loop reads its output
      // up to the line starting "Passed", which holds the host's process ID.
      var start = new ProcessStartInfo(Storage, Passes + " --pause");
      start.UseShellExecute = false;
      start.RedirectStandardInput = start.RedirectStandardOutput = true;
      int host;
      using (Process runner = Process.Start(start))
      {
        string line;
        while (!(line = runner.StandardOutput.ReadLine()).StartsWith("Passed"))
        {
        }
        host = int.Parse(Regex.Match(line, @"host process (\d+)").Groups[1].Value);
        runner.Kill();
        runner.WaitForExit();
      }
      // Each check can wait up to 5 s plus a 100 ms sleep, so 100 rounds bound the wait at about
      // 510 s.
      for (int i = 0; i < 100 && IsRunning(host); i++)
        Thread.Sleep(100);
      Assert.False(IsRunning(host));
    }

    [Fact]
    public void TestAssemblyIsTakenFromTheDeploymentFolderAndAMissingOneStartsNoHost()
    {
      string deployed = CopyOfStorage();
      this.context.Configuration.IsDeploymentEnabled = true;
      this.context.Configuration.RunDeploymentOutDirectory = Path.GetDirectoryName(deployed);
      this.Run(Passes);
      // With deployment on, the agent looks for the file name in the deployment folder, so this
      // path turns into the deployed folder plus "Missing.dll".
      this.Run(Passes, "/no/such/folder/Missing.dll");
      this.agent.Cleanup();

      // Only the first Run gives an outcome, and its assembly is the deployed copy, not the
      // original.
      Assert.Equal(deployed, this.Outcomes().Single().Location);
      string missing = Path.Combine(Path.GetDirectoryName(deployed), "Missing.dll");
      Assert.Contains(this.Texts(), t => t.Contains("could not find " + missing));
      Assert.Contains(this.Texts(), t => t.Contains("failed to start Pex Host for " + Passes));
    }

    [Fact]
    public void HostIsStartedThroughTheDriverSettingAndAsksForTheDebugger()
    {
      string name = MolesVsHostEnvironmentSettings.Driver.Name;
      this.context.Configuration.IsExecutedUnderDebugger = true;
      try
      {
        // The second Run uses a copy of the assembly so that it needs a new host, started through
        // the driver that cannot be found.
        Environment.SetEnvironmentVariable(name, "mono");
        this.Run(Passes);
        Environment.SetEnvironmentVariable(name, "/no/such/driver");
        this.Run(Passes, CopyOfStorage());
      }
      finally
      {
        // Passing null removes the variable, so later tests are not started through either driver.
        Environment.SetEnvironmentVariable(name, null);
        this.agent.Cleanup();
      }

      var outcome = this.Outcomes().Single();
      Assert.True(outcome.Passed);
      // Under the debugger the agent asks for it through the result sink, which the stub records
      // as this line for the host's process ID.
      Assert.Contains(this.Texts(), t => t.StartsWith("debugger requested for process " + outcome.ProcessId));
      Assert.Contains(this.Texts(), t => t.Contains("failed to start Moles test host"));
    }

    [Fact]
    public void HostStartedWithoutTheAgentExitsWithNoConnection()
    {
      var start = new ProcessStartInfo(Path.Combine(Path.GetDirectoryName(Storage), "MolesVS2012.Host.exe"), "\"" + Storage + "\"");
      start.UseShellExecute = false;
      using (Process host = Process.Start(start))
      {
        host.WaitForExit();
        // On Unix only the low byte of an exit code reaches the parent process, so the constant is
        // masked with 0xFF before comparing.
        Assert.Equal(MolesVsHostExitCodes.NoConnection & 0xFF, host.ExitCode);
        Assert.Contains("NoConnection", MolesVsHostExitCodes.Describe(host.ExitCode));
      }
    }
  }
}
