// Stand-in for the assembly resolver of Microsoft.ExtendedReflection.dll.
namespace Microsoft.ExtendedReflection.Interpretation
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Reflection;
  using Microsoft.ExtendedReflection.ComponentModel;

  /// <summary>
  /// Resolves name.dll or name.exe from its search directories, for as long as it lives.
  /// </summary>
  public sealed class AssemblyResolver : ComponentBase
  {
    private readonly List<string> directories = new List<string>();

    public AssemblyResolver()
    {
      AppDomain.CurrentDomain.AssemblyResolve += this.Resolve;
    }

    public void AddSearchDirectoryRange(IEnumerable<string> searchDirectories)
    {
      lock (this.directories)
        this.directories.AddRange(searchDirectories);
    }

    private Assembly Resolve(object sender, ResolveEventArgs args)
    {
      string name = new AssemblyName(args.Name).Name;
      lock (this.directories)
        foreach (string directory in this.directories)
          foreach (string extension in new[] { ".dll", ".exe" })
          {
            string path = Path.Combine(directory, name + extension);
            if (File.Exists(path))
              return Assembly.LoadFrom(path);
          }
      return null;
    }

    public override void Dispose()
    {
      AppDomain.CurrentDomain.AssemblyResolve -= this.Resolve;
      base.Dispose();
    }
  }
}
