namespace MolesRun
{
  using System;
  using System.Diagnostics;
  using System.IO;
  using System.Reflection;
  using Microsoft.VisualStudio.TestTools.Common;
  using Microsoft.VisualStudio.TestTools.Execution;
  using Microsoft.VisualStudio.TestTools.TestAdapter;

  /// <summary>
  /// The small unit-test adapter that the host creates by its type name: it runs a test method of the
  /// test assembly (from the host's working directory, which is the assembly's folder) and reports
  /// the outcome; each run-level command it receives is reported too.
  /// </summary>
  public sealed class UnitTestAdapter : ITestAdapter
  {
    private IRunContext runContext;

    public void Initialize(IRunContext runContext)
    {
      this.runContext = runContext;
    }

    public void Run(ITestElement testElement, ITestContext testContext)
    {
      string location = Path.GetFullPath(Path.GetFileName(testElement.Storage));
      Assembly assembly = Assembly.LoadFrom(location);
      int dot = testElement.Name.LastIndexOf('.');
      string error = null;
      try
      {
        Type type = assembly.GetType(testElement.Name.Substring(0, dot), true);
        MethodInfo method = type.GetMethod(testElement.Name.Substring(dot + 1));
        method.Invoke(method.IsStatic ? null : Activator.CreateInstance(type), null);
      }
      catch (Exception e)
      {
        error = (e.InnerException ?? e).Message;
      }
      this.runContext.ResultSink.AddResult(new UnitTestResultMessage(this.runContext.RunConfig.TestRun.Id,
        testElement.Name, error, location));
    }

    private void Report(string command)
    {
      this.runContext.ResultSink.AddResult(new TestRunTextResultMessage(this.runContext.RunConfig.TestRun.Id,
        string.Format("{0} in host process {1}", command, Process.GetCurrentProcess().Id)));
    }

    public void AbortTestRun() { this.Report("AbortTestRun"); }
    public void PauseTestRun() { this.Report("PauseTestRun"); }
    public void ResumeTestRun() { this.Report("ResumeTestRun"); }
    public void StopTestRun() { this.Report("StopTestRun"); }
    public void Cleanup() { this.Report("Cleanup"); }
    public void ReceiveMessage(object obj) { this.Report("ReceiveMessage " + obj); }
    public void PreTestRunFinished(IRunContext runContext) { this.Report("PreTestRunFinished"); }
    public void Dispose() { }
  }

  /// <summary>The outcome of one test, computed in the host process that it names.</summary>
  [Serializable]
  public sealed class UnitTestResultMessage : TestMessage
  {
    public UnitTestResultMessage(Guid runId, string name, string error, string location)
      : base(runId)
    {
      this.Name = name;
      this.Error = error;
      this.Location = location;
      this.ProcessId = Process.GetCurrentProcess().Id;
    }

    public string Name { get; private set; }
    public string Error { get; private set; }
    public string Location { get; private set; }
    public int ProcessId { get; private set; }
    public bool Passed { get { return this.Error == null; } }

    public override string ToString()
    {
      return string.Format("{0} {1} (host process {2}, {3}){4}", this.Passed ? "Passed" : "Failed", this.Name,
        this.ProcessId, this.Location, this.Passed ? "" : ": " + this.Error);
    }
  }

  /// <summary>The sample tests that the runner runs when it is given no test names.</summary>
  public class SampleTests
  {
    public static readonly string[] Names = { "MolesRun.SampleTests.Passes", "MolesRun.SampleTests.Fails" };

    public void Passes()
    {
      if (string.Concat("Mo", "les") != "Moles")
        throw new InvalidOperationException("strings do not concatenate");
    }

    public void Fails()
    {
      throw new InvalidOperationException("this sample fails on purpose");
    }
  }
}
