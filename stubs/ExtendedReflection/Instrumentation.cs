// Stand-in for the instrumentation set-up of Microsoft.ExtendedReflection.dll. There is no profiler
// here: it reads what the test assembly's file says of itself and prepares a plain process start.
namespace Microsoft.ExtendedReflection.Instrumentation
{
  using System;
  using System.Collections.Specialized;
  using System.Diagnostics;
  using System.IO;
  using System.Reflection;
  using Microsoft.ExtendedReflection.Logging;
  using Microsoft.ExtendedReflection.Metadata;
  using Microsoft.ExtendedReflection.Metadata.Names;
  using Microsoft.ExtendedReflection.Monitoring;

  public enum InstrumentationReflectionResult
  {
    Success,
    NotFound,
    FileLoad,
    BadImageFormat,
    IncompatibleBitness,
    IncompatibleWithX86Profiler,
    AlreadyRegisteredProfiler
  }

  public enum ProfilerInteraction
  {
    None,
    RemoteFpc2005
  }

  /// <summary>What the instrumentation of a test assembly asks for.</summary>
  public sealed class InstrumentationSettingsName
  {
    private readonly AssemblyName assemblyName;
    private readonly ShortAssemblyName[] injectedAssemblies;

    internal InstrumentationSettingsName(AssemblyName assemblyName, ShortAssemblyName[] injectedAssemblies)
    {
      this.assemblyName = assemblyName;
      this.injectedAssemblies = injectedAssemblies;
      switch (assemblyName.ProcessorArchitecture)
      {
        case ProcessorArchitecture.X86:
          this.Bitness = Bitness.X86;
          break;
        case ProcessorArchitecture.Amd64:
          this.Bitness = Bitness.X64;
          break;
      }
    }

    public Bitness Bitness { get; private set; }

    public bool Diagnostic { get { return false; } }

    public bool TryGetSilverlightVersion(out string version)
    {
      version = null;
      return false;
    }

    public void Dump(IEventLog log)
    {
      log.LogVerbose("Instrumentation", "{0}: bitness {1}, injected {2}", this.assemblyName.FullName, this.Bitness,
        string.Join(", ", Array.ConvertAll(this.injectedAssemblies, name => name.ToString())));
    }
  }

  public static class InstrumentationReflectionEngine
  {
    public static InstrumentationReflectionResult TryReflectInstrumentation(string assemblyFile, ShortAssemblyName[] injectedAssemblies,
      string[] sourceDirectories, out InstrumentationSettingsName settings)
    {
      settings = null;
      try
      {
        settings = new InstrumentationSettingsName(AssemblyName.GetAssemblyName(assemblyFile), injectedAssemblies);
        return InstrumentationReflectionResult.Success;
      }
      catch (FileNotFoundException)
      {
        return InstrumentationReflectionResult.NotFound;
      }
      catch (BadImageFormatException)
      {
        return InstrumentationReflectionResult.BadImageFormat;
      }
      catch (FileLoadException)
      {
        return InstrumentationReflectionResult.FileLoad;
      }
    }
  }

  public static class ControllerSetUp
  {
    /// <summary>Name of the environment variable that carries the instrumentation flags.</summary>
    private const string InstrumentationFlagsName = "ER_INSTRUMENTATION_FLAGS";

    public static ProcessStartInfo GetMonitorableProcessStartInfo(string fileName, string[] arguments,
      InstrumentationSettingsName settings, string workingDirectory, string auxiliaryInstallDirectory,
      string targetModule, bool applyExecutableConfigOnMainExecutable, string outputDirectory, bool collectCoverage,
      bool preserveProfilingData, ProfilerInteraction profilerInteraction, string instrumentAssemblyName,
      string[] extraAssemblies, string[] extraEnvironment)
    {
      // Only the file name, the arguments (joined by spaces) and the working directory reach the
      // start info, and every other argument is ignored, so the process starts plainly, unlike the
      // library, which prepares the start for its profiler.
      ProcessStartInfo info = new ProcessStartInfo(fileName, string.Join(" ", arguments));
      info.UseShellExecute = false;
      if (workingDirectory != null)
        info.WorkingDirectory = workingDirectory;
      return info;
    }

    public static void SetInstrumentationFlags(StringDictionary environment, MonitorInstrumentationFlags flags)
    {
      environment[InstrumentationFlagsName] = flags.ToString();
    }
  }
}
