namespace MolesVS2012.Host
{
  using Microsoft.ExtendedReflection.ComponentModel;
  using Microsoft.ExtendedReflection.Logging;
  using Microsoft.Moles.Engine;

  /// <summary>
  /// The engine options of the agent and the host.
  /// </summary>
  internal sealed class MolesVsHostOptions : ComponentBase, IEngineOptions
  {
    public bool Diagnostic { get; private set; }

    public LogLevel Verbosity { get; private set; }

    /// <summary>
    /// Assemblies are also resolved from the Moles binaries directory.
    /// </summary>
    public string[] GetAssemblyResolutionDirectories()
    {
      return new string[] { MolesInstallHelper.GetBinariesDirectory() };
    }

    /// <summary>
    /// Reads the options from the environment settings.
    /// </summary>
    public static MolesVsHostOptions FromEnvironment()
    {
      MolesVsHostOptions options = new MolesVsHostOptions();
      options.Diagnostic = MolesVsHostEnvironmentSettings.Diagnostic.Value;
      options.Verbosity = MolesVsHostEnvironmentSettings.Verbosity.Value;
      return options;
    }
  }
}
