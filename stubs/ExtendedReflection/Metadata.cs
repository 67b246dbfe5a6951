// Stand-in for the metadata of Microsoft.ExtendedReflection.dll.
namespace Microsoft.ExtendedReflection.Metadata
{
  using System;
  using Microsoft.ExtendedReflection.Metadata.Names;

  public enum Bitness
  {
    DontCare,
    X86,
    X64
  }

  /// <summary>A type, as the engine describes it.</summary>
  public sealed class TypeEx
  {
    public TypeEx(Type type)
    {
      this.Type = type;
    }

    public Type Type { get; private set; }
  }

  public sealed class AssemblyEx
  {
    internal AssemblyEx(System.Reflection.Assembly assembly)
    {
      this.SerializableName = new ShortAssemblyName(assembly.GetName().Name);
    }

    public ShortAssemblyName SerializableName { get; private set; }
  }

  public static class Metadata<T>
  {
    public static readonly AssemblyEx Assembly = new AssemblyEx(typeof(T).Assembly);
  }
}

namespace Microsoft.ExtendedReflection.Metadata.Names
{
  using System;

  [Serializable]
  public sealed class ShortAssemblyName
  {
    public ShortAssemblyName(string name)
    {
      this.Name = name;
    }

    public string Name { get; private set; }

    public override string ToString()
    {
      return this.Name;
    }
  }
}
