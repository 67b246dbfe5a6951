// Stand-in for Microsoft.VisualStudio.QualityTools.Common.dll (VS 2012): the test run's types that
// the test runner hands to its adapters.
namespace Microsoft.VisualStudio.TestTools.Common
{
  using System;
  using System.Threading;

  [Serializable]
  public class TestRunConfiguration
  {
    public ApartmentState ApartmentState { get; set; }
    public bool IsExecutedUnderDebugger { get; set; }
    public bool IsDeploymentEnabled { get; set; }
    public string RunDeploymentOutDirectory { get; set; }
  }

  [Serializable]
  public class TestRun
  {
    public TestRun(Guid id, TestRunConfiguration runConfiguration)
    {
      this.Id = id;
      this.RunConfiguration = runConfiguration;
    }

    public Guid Id { get; private set; }
    public TestRunConfiguration RunConfiguration { get; private set; }
  }

  public interface ITestElement
  {
    string Name { get; }
    /// <summary>Type name of the adapter that runs the test.</summary>
    string Adapter { get; }
    /// <summary>Path of the test assembly.</summary>
    string Storage { get; }
  }

  /// <summary>A message of a test run to the runner.</summary>
  [Serializable]
  public class TestMessage
  {
    public TestMessage(Guid runId)
    {
      this.RunId = runId;
    }

    public Guid RunId { get; private set; }
  }

  /// <summary>A line of text about the test run, such as an error of the run.</summary>
  [Serializable]
  public class TestRunTextResultMessage : TestMessage
  {
    public TestRunTextResultMessage(Guid runId, string text)
      : base(runId)
    {
      this.Text = text;
    }

    public string Text { get; private set; }

    public override string ToString()
    {
      return this.Text;
    }
  }
}

namespace Microsoft.VisualStudio.TestTools.Execution
{
  using System;
  using System.Collections;
  using Microsoft.VisualStudio.TestTools.Common;

  public interface IRunContext
  {
    IExecutionRunConfiguration RunConfig { get; }
    IResultSink ResultSink { get; }
    IContextAccessor RunContextVariables { get; }
  }

  public interface IExecutionRunConfiguration
  {
    ITestElement[] TestElements { get; }
    TestRun TestRun { get; }
  }

  public interface IResultSink
  {
    void AddResult(TestMessage testMessage);
  }

  public interface IContextAccessor
  {
    int Count { get; }
    double GetDoubleValue(string key);
    IDictionaryEnumerator GetEnumerator();
    int GetIntValue(string key);
    object GetObject(string key);
    string GetStringValue(string key);
    void AddDoubleValue(string key, double value);
    void AddIntValue(string key, int value);
    void AddObject(string key, object obj);
    void AddStringValue(string key, string value);
    void RemoveValue(string key);
  }

  /// <summary>The context of one test, as the runner hands it to the adapter.</summary>
  public interface ITestContext
  {
  }

  [Serializable]
  public class DebugTargetInfo
  {
    public int ProcessId { get; set; }
  }

  public static class ExecutionUtilities
  {
    /// <summary>Asks the runner to attach its debugger to the process, through the result sink.</summary>
    public static void DebugTarget(IResultSink sink, Guid runId, DebugTargetInfo target, TimeSpan timeOut)
    {
      sink.AddResult(new TestRunTextResultMessage(runId,
        string.Format("debugger requested for process {0} (waits {1})", target.ProcessId, timeOut)));
    }
  }
}

namespace Microsoft.VisualStudio.TestTools.TestAdapter
{
  using System;
  using Microsoft.VisualStudio.TestTools.Common;
  using Microsoft.VisualStudio.TestTools.Execution;

  public interface IBaseAdapter
  {
    void Run(ITestElement testElement, ITestContext testContext);
    void AbortTestRun();
    void PauseTestRun();
    void ResumeTestRun();
    void StopTestRun();
    void Cleanup();
  }

  public interface ITestAdapter : IBaseAdapter, IDisposable
  {
    void Initialize(IRunContext runContext);
    void ReceiveMessage(object obj);
    void PreTestRunFinished(IRunContext runContext);
  }

  public interface IRunContextManager
  {
    IRunContext RunContext { get; }
  }
}
