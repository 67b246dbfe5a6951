// Stand-in for the logging of Microsoft.ExtendedReflection.dll: an engine's event log that hands each
// entry to the loggers subscribed to it.
namespace Microsoft.ExtendedReflection.Logging
{
  using System;
  using System.IO;
  using Microsoft.ExtendedReflection.ComponentModel;
  using Microsoft.ExtendedReflection.Utilities.Safe;

  /// <summary>Levels from the least to the most verbose.</summary>
  public enum LogLevel
  {
    Error,
    Warning,
    Message,
    Verbose,
    Dump
  }

  /// <summary>Receives one log entry: its level, category and text.</summary>
  public delegate void LogEntryHandler(LogLevel level, string category, string text);

  public interface IEventLog
  {
    event LogEntryHandler EntryLogged;
    LogLevel Verbosity { get; }
    void LogMessage(string category, string format, params object[] args);
    void LogVerbose(string category, string format, params object[] args);
    void LogWarning(string wikiTopic, string category, string format, params object[] args);
    void LogError(string wikiTopic, string category, string format, params object[] args);
    void LogWarningFromException(Exception exception, string wikiTopic, string category, string format, params object[] args);
    void LogErrorFromException(Exception exception, string wikiTopic, string category, string format, params object[] args);
    TextWriter CreateDumpWriter(string category, string title);
    void Flush();
  }

  /// <summary>
  /// The engine's log; entries above the verbosity of the engine's options are dropped.
  /// </summary>
  public sealed class EventLog : ComponentBase, IEventLog
  {
    public event LogEntryHandler EntryLogged;

    public LogLevel Verbosity
    {
      get
      {
        IEngineOptions options = this.GetService<IEngineOptions>();
        return options == null ? LogLevel.Message : options.Verbosity;
      }
    }

    private void Write(LogLevel level, string category, Exception exception, string format, object[] args)
    {
      LogEntryHandler handler = this.EntryLogged;
      if (handler == null || level > this.Verbosity)
        return;
      string text = SafeString.Format(format, args);
      if (exception != null)
        text += Environment.NewLine + exception;
      handler(level, category, text);
    }

    public void LogMessage(string category, string format, params object[] args)
    {
      this.Write(LogLevel.Message, category, null, format, args);
    }

    public void LogVerbose(string category, string format, params object[] args)
    {
      this.Write(LogLevel.Verbose, category, null, format, args);
    }

    public void LogWarning(string wikiTopic, string category, string format, params object[] args)
    {
      this.Write(LogLevel.Warning, category, null, format, args);
    }

    public void LogError(string wikiTopic, string category, string format, params object[] args)
    {
      this.Write(LogLevel.Error, category, null, format, args);
    }

    public void LogWarningFromException(Exception exception, string wikiTopic, string category, string format, params object[] args)
    {
      this.Write(LogLevel.Warning, category, exception, format, args);
    }

    public void LogErrorFromException(Exception exception, string wikiTopic, string category, string format, params object[] args)
    {
      this.Write(LogLevel.Error, category, exception, format, args);
    }

    /// <summary>The text written to the dump writer is logged at Dump level when it is disposed.</summary>
    public TextWriter CreateDumpWriter(string category, string title)
    {
      return new DumpWriter(this, category, title);
    }

    /// <summary>Entries are handed on as they are logged; nothing is held back.</summary>
    public void Flush()
    {
    }

    private sealed class DumpWriter : StringWriter
    {
      private readonly EventLog log;
      private readonly string category;

      public DumpWriter(EventLog log, string category, string title)
      {
        this.log = log;
        this.category = category;
        this.WriteLine(title);
      }

      protected override void Dispose(bool disposing)
      {
        this.log.Write(LogLevel.Dump, this.category, null, "{0}", new object[] { this.ToString() });
        base.Dispose(disposing);
      }
    }
  }

  /// <summary>
  /// Writes every entry of the engine's log to a text writer, from its initialization on.
  /// </summary>
  public abstract class TextLoggerBase : ComponentBase
  {
    private readonly string name;
    private readonly TextWriter writer;
    private IEventLog log;

    protected TextLoggerBase(string name, TextWriter writer)
    {
      this.name = name;
      this.writer = writer;
    }

    public override void Initialize()
    {
      base.Initialize();
      this.log = this.Log;
      this.log.EntryLogged += this.Write;
    }

    private void Write(LogLevel level, string category, string text)
    {
      lock (this.writer)
      {
        this.writer.WriteLine("{0} {1} [{2}] {3}", this.name, level, category, text);
        this.writer.Flush();
      }
    }

    public override void Dispose()
    {
      if (this.log != null)
        this.log.EntryLogged -= this.Write;
      base.Dispose();
    }
  }
}
