namespace MolesVS2012.Host
{
  using System;
  using Microsoft.ExtendedReflection.Logging;

  /// <summary>
  /// Settings of the agent and the host, read from environment variables named MolesVsHost_{name};
  /// the agent hands its settings on to the host through the host's environment.
  /// </summary>
  internal static class MolesVsHostEnvironmentSettings
  {
    /// <summary>Seconds the host waits for its run context.</summary>
    public static readonly Setting<int> ConnectionTimeOut = new Setting<int>("ConnectionTimeOut", 30, int.Parse);
    /// <summary>Seconds the host waits for a debugger.</summary>
    public static readonly Setting<int> DebuggerTimeOut = new Setting<int>("DebuggerTimeOut", 30, int.Parse);
    /// <summary>Megabytes of stack for the host's worker thread.</summary>
    public static readonly Setting<int> StackSize = new Setting<int>("StackSize", 8, int.Parse);
    public static readonly Setting<bool> CreateWindow = new Setting<bool>("CreateWindow", false, IsOn);
    public static readonly Setting<bool> BreakOnAgentStart = new Setting<bool>("BreakOnAgentStart", false, IsOn);
    public static readonly Setting<bool> Diagnostic = new Setting<bool>("Diagnostic", false, IsOn);
    public static readonly Setting<LogLevel> Verbosity = new Setting<LogLevel>("Verbosity", LogLevel.Message,
      value => (LogLevel)Enum.Parse(typeof(LogLevel), value, true));
    public static readonly Setting<string> ServerChannel = new Setting<string>("ServerChannel", null, value => value);
    public static readonly Setting<string> ClientID = new Setting<string>("ClientID", null, value => value);
    public static readonly Setting<string> SilverlightVersion = new Setting<string>("SilverlightVersion", null, value => value);
    /// <summary>A program that starts the host, given the host executable as its first argument.</summary>
    public static readonly Setting<string> Driver = new Setting<string>("Driver", null, value => value);

    private static bool IsOn(string value)
    {
      return value == "1";
    }

    /// <summary>
    /// One setting; its value is read from the environment on each access, the default when unset.
    /// </summary>
    internal sealed class Setting<T>
    {
      private readonly T defaultValue;
      private readonly Func<string, T> parse;

      public Setting(string name, T defaultValue, Func<string, T> parse)
      {
        this.Name = "MolesVsHost_" + name;
        this.defaultValue = defaultValue;
        this.parse = parse;
      }

      public string Name { get; private set; }

      public T Value
      {
        get
        {
          string value = Environment.GetEnvironmentVariable(this.Name);
          return string.IsNullOrEmpty(value) ? this.defaultValue : this.parse(value);
        }
      }
    }
  }
}
