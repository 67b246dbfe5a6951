// Stand-in for the utilities of Microsoft.ExtendedReflection.dll.
namespace Microsoft.ExtendedReflection.Utilities
{
  using System;
  using System.Reflection;

  public static class EnumHelper
  {
    public static string Format<T>(int value)
    {
      return Enum.GetName(typeof(T), value) ?? value.ToString();
    }
  }

  public static class ExitCodes
  {
    /// <summary>Finds the name of the constant int field, in the given types, whose value is the code.</summary>
    public static bool TryGetName(int exitCode, out string name, params Type[] types)
    {
      foreach (Type type in types)
        foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
          if (field.IsLiteral && field.FieldType == typeof(int) && (int)field.GetRawConstantValue() == exitCode)
          {
            name = field.Name;
            return true;
          }
      name = null;
      return false;
    }
  }
}

namespace Microsoft.ExtendedReflection.Utilities.Safe
{
  using System.Globalization;

  public static class SafeString
  {
    public static bool IsNullOrEmpty(string value)
    {
      return string.IsNullOrEmpty(value);
    }

    public static string Format(string format, params object[] args)
    {
      return args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);
    }
  }
}

namespace Microsoft.ExtendedReflection.Utilities.Safe.Diagnostics
{
  using System.Diagnostics;

  public static class SafeDebugger
  {
    /// <summary>Breaks into the attached debugger when the condition holds (Mono cannot launch one).</summary>
    public static void BreakIf(bool condition)
    {
      if (condition && Debugger.IsAttached)
        Debugger.Break();
    }
  }
}
