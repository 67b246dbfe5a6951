/*
 * Read-only wrapper over an IContextAccessor. The first read copies every entry into a private
 * Hashtable inside a _ProtectingThreadContext scope, later reads are served from that copy, and
 * every write or remove throws NotSupportedException.
 */
namespace MolesVS2012.Host.Host {
  using System;
  using Microsoft.VisualStudio.TestTools.Execution;
  using System.Collections;

  internal sealed class SafeContextAccessor : IContextAccessor {
    private readonly IContextAccessor contextAccessor;

    public SafeContextAccessor(IContextAccessor contextAccessor) {
      this.contextAccessor = contextAccessor;
    }

    private Hashtable _values;
    /// <summary>
    /// The copy is taken once, so later changes in the wrapped accessor are not seen. A duplicate
    /// key from its enumerator would make Hashtable.Add throw.
    /// </summary>
    private Hashtable Values {
      get {
        if (this._values == null) {
          Hashtable values = new Hashtable();
          using (Microsoft.ExtendedReflection.Monitoring._ProtectingThreadContext.Acquire()) {
            var enumerator = contextAccessor.GetEnumerator();
            while (enumerator.MoveNext()) {
              values.Add(enumerator.Key, enumerator.Value);
            }
          }
          this._values = values;
        }
        return this._values;
      }
    }

    public int Count {
      get { return Values.Count; }
    }

    public double GetDoubleValue(string key) {
      // A missing key yields null, so this unboxing throws NullReferenceException; a stored value
      // of another type throws InvalidCastException.
      return (double) Values[key];
    }

    public IDictionaryEnumerator GetEnumerator() {
      return Values.GetEnumerator();
    }

    public int GetIntValue(string key) {
      return (int)Values[key];
    }

    public object GetObject(string key) {
      return Values[key];
    }

    public string GetStringValue(string key) {
      // Unlike the numeric getters, a missing key here returns null.
      return (string)Values[key];
    }

    public void AddDoubleValue(string key, double value) {
      throw new NotSupportedException();
    }

    public void AddIntValue(string key, int value) {
      throw new NotSupportedException();
    }

    public void AddObject(string key, object obj) {
      throw new NotSupportedException();
    }

    public void AddStringValue(string key, string value) {
      throw new NotSupportedException();
    }

    public void RemoveValue(string key) {
      throw new NotSupportedException();
    }
  }
}
