// Stand-in for the collections of Microsoft.ExtendedReflection.dll.
namespace Microsoft.ExtendedReflection.Collections
{
  using System.Collections.Generic;

  public class SafeDictionary<TKey, TValue> : Dictionary<TKey, TValue>
  {
    public SafeDictionary(IEqualityComparer<TKey> comparer)
      : base(comparer)
    {
    }

    /// <summary>A copy of the values, so that it can be turned into an array without System.Linq.</summary>
    public new List<TValue> Values { get { return new List<TValue>(base.Values); } }
  }

  public class SafeSet<T> : HashSet<T>
  {
    public SafeSet(IEqualityComparer<T> comparer)
      : base(comparer)
    {
    }
  }
}
