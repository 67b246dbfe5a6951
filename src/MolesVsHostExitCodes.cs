namespace MolesVS2012.Host
{
  using Microsoft.ExtendedReflection.Utilities.Safe;

  /// <summary>
  /// The exit codes of the host process.
  /// </summary>
  internal static class MolesVsHostExitCodes
  {
    public const int UnexpectedError = -1001;
    public const int NoConnection = -1002;
    public const int RunContextTimeOut = -1004;
    public const int ConnectionLost = -1006;

    /// <summary>
    /// Describes an exit code; where a process status keeps only the low 8 bits (as on Linux), the
    /// codes are told apart by those.
    /// </summary>
    public static string Describe(int exitCode)
    {
      switch (exitCode & 0xFF)
      {
        case UnexpectedError & 0xFF:
          return SafeString.Format("{0} (UnexpectedError: an unexpected error stopped the host)", exitCode);
        case NoConnection & 0xFF:
          return SafeString.Format("{0} (NoConnection: the host could not connect to the agent)", exitCode);
        case RunContextTimeOut & 0xFF:
          return SafeString.Format("{0} (RunContextTimeOut: the run context did not reach the host in time)", exitCode);
        case ConnectionLost & 0xFF:
          return SafeString.Format("{0} (ConnectionLost: the host lost its connection to the agent)", exitCode);
        default:
          return SafeString.Format("{0}", exitCode);
      }
    }
  }
}
