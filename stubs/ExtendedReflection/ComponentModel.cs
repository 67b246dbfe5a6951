// Stand-in for the component model of Microsoft.ExtendedReflection.dll: a container of components,
// each found by type and initialized once, on the first request for it.
namespace Microsoft.ExtendedReflection.ComponentModel
{
  using System;
  using System.Collections.Generic;
  using Microsoft.ExtendedReflection.Logging;
  using Microsoft.ExtendedReflection.Metadata;

  /// <summary>Marks a component that may be served to another process.</summary>
  public interface IService
  {
  }

  public interface IComponent : IDisposable
  {
    ISite Site { get; set; }
    IEventLog Log { get; }
    ComponentServices Services { get; }
    T GetService<T>();
    void Initialize();
  }

  public interface ISite : IServiceProvider
  {
  }

  public interface IContainer : IDisposable
  {
    void Add(string name, IComponent component);
  }

  public interface IEngineOptions
  {
    bool Diagnostic { get; }
    LogLevel Verbosity { get; }
    string[] GetAssemblyResolutionDirectories();
  }

  /// <summary>
  /// Holds components and serves them by type; the container is the site of each of them.
  /// </summary>
  public sealed class Container : IContainer, ISite
  {
    private readonly List<IComponent> components = new List<IComponent>();
    private readonly HashSet<IComponent> initialized = new HashSet<IComponent>();

    public Container(params TypeEx[] componentTypes)
    {
    }

    public void Add(string name, IComponent component)
    {
      lock (this.components)
        this.components.Add(component);
      component.Site = this;
    }

    /// <summary>
    /// Returns the first component assignable to the type, initializing it on the first request.
    /// </summary>
    public object GetService(Type serviceType)
    {
      IComponent found = null;
      lock (this.components)
      {
        found = this.components.Find(serviceType.IsInstanceOfType);
        if (found == null || !this.initialized.Add(found))
          return found;
      }
      found.Initialize();
      return found;
    }

    public void Dispose()
    {
      IComponent[] all;
      lock (this.components)
      {
        all = this.components.ToArray();
        this.components.Clear();
      }
      for (int i = all.Length - 1; i >= 0; i--)
        all[i].Dispose();
    }
  }

  public sealed class ComponentServices
  {
    private readonly IComponent component;

    internal ComponentServices(IComponent component)
    {
      this.component = component;
    }

    public IEngineOptions Options { get { return this.component.GetService<IEngineOptions>(); } }
  }

  /// <summary>
  /// A component; marshalled by reference, with a lease that never expires.
  /// </summary>
  public abstract class ComponentBase : MarshalByRefObject, IComponent
  {
    private ISite site;

    public ISite Site { get { return this.site; } set { this.site = value; } }

    public IEventLog Log { get { return this.GetService<IEventLog>(); } }

    public ComponentServices Services { get { return new ComponentServices(this); } }

    public T GetService<T>()
    {
      ISite s = this.site;
      return s == null ? default(T) : (T)s.GetService(typeof(T));
    }

    public bool TryGetService<T>(out T service)
    {
      service = this.GetService<T>();
      return service != null;
    }

    public virtual void Initialize()
    {
    }

    public virtual void Dispose()
    {
    }

    public override object InitializeLifetimeService()
    {
      return null;
    }
  }

  /// <summary>
  /// A part of a component that works through its host's services.
  /// </summary>
  public abstract class ComponentElementBase
  {
    private readonly IComponent host;

    protected ComponentElementBase(IComponent host)
    {
      this.host = host;
    }

    public IComponent Host { get { return this.host; } }
  }

  /// <summary>
  /// Fills a container with the given components and those of AddComponents; disposing it
  /// disposes the container and so every component.
  /// </summary>
  public abstract class Engine : ComponentBase
  {
    private readonly IContainer container;

    protected Engine(IContainer container, params IComponent[] components)
    {
      this.container = container;
      container.Add(null, this);
      foreach (IComponent component in components)
        container.Add(null, component);
      this.AddComponents();
    }

    protected abstract void AddComponents();

    public void AddComponent(string name, IComponent component)
    {
      this.container.Add(name, component);
    }

    public override void Dispose()
    {
      base.Dispose();
      this.container.Dispose();
    }
  }
}
