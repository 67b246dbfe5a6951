namespace MolesVS2012.Host.Host {
  using System;
  using Microsoft.ExtendedReflection.ComponentModel;
  using Microsoft.ExtendedReflection.Logging;

  /// <summary>
  /// Implements a console logger for Moles Test host
  /// </summary>
  internal sealed class MolesHostConsoleLogger : TextLoggerBase, IService {
    /// <summary>
    /// Writes log lines under the name "Moles.VsHost" to standard output.
    /// </summary>
    public MolesHostConsoleLogger()
      : base("Moles.VsHost", Console.Out) { }
  }
}
