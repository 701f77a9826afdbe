// Stand-in for the IIS configuration API (Microsoft.Web.Administration), kept in stubs/ because the
// package registry does not serve it. It reads applicationHost.config as XML and writes it back on
// CommitChanges, with only the members that the Elrolix parts call. Runtime state that the file does
// not hold is kept plain: a pool is Started unless its autoStart is false, it lists no worker
// processes, and Recycle changes nothing.
using System.Collections;
using System.Globalization;
using System.Xml.Linq;

namespace Microsoft.Web.Administration;

public sealed class ServerManager : IDisposable
{
    private const string ApplicationPoolsSectionPath = "system.applicationHost/applicationPools";
    private const string SitesSectionPath = "system.applicationHost/sites";
    private readonly string applicationHostConfigurationPath;
    private Configuration configuration;

    /// <summary>
    /// The machine's applicationHost.config; off Windows the current folder stands for the system
    /// drive, so its Windows folder is Windows/ there.
    /// </summary>
    public ServerManager()
        : this(Path.Combine(
            OperatingSystem.IsWindows() ? Environment.GetFolderPath(Environment.SpecialFolder.Windows) : Path.GetFullPath("Windows"),
            "System32", "inetsrv", "config", "applicationHost.config"))
    {
    }

    /// <summary>
    /// The file is read at first use, not here, and written only by CommitChanges.
    /// </summary>
    public ServerManager(string applicationHostConfigurationPath)
    {
        this.applicationHostConfigurationPath = applicationHostConfigurationPath;
    }

    public IReadOnlyList<ApplicationPool> ApplicationPools
    {
        get
        {
            XElement section = GetApplicationHostConfiguration().Find(ApplicationPoolsSectionPath, create: false);
            XElement defaults = section?.Element("applicationPoolDefaults");
            return section?.Elements(ConfigurationElementCollection.ItemTagName)
                .Select(pool => new ApplicationPool(pool, defaults))
                .ToList() ?? [];
        }
    }

    public IReadOnlyList<Site> Sites
    {
        get
        {
            XElement section = GetApplicationHostConfiguration().Find(SitesSectionPath, create: false);
            return section?.Elements("site").Select(site => new Site(site, section)).ToList() ?? [];
        }
    }

    public Configuration GetApplicationHostConfiguration()
    {
        return configuration ??= new Configuration(XDocument.Load(applicationHostConfigurationPath));
    }

    public void CommitChanges()
    {
        GetApplicationHostConfiguration().Document.Save(applicationHostConfigurationPath);
    }

    /// <summary>
    /// Holds no handle: the file is closed once read, so there is nothing to release.
    /// </summary>
    public void Dispose()
    {
    }
}

public sealed class Configuration
{
    internal Configuration(XDocument document)
    {
        Document = document;
    }

    internal XDocument Document { get; }

    /// <summary>
    /// A section missing from the file is added, so that entries added to it are written by CommitChanges.
    /// </summary>
    public ConfigurationSection GetSection(string sectionPath)
    {
        return new ConfigurationSection(Find(sectionPath, create: true));
    }

    internal XElement Find(string sectionPath, bool create)
    {
        XElement current = Document.Root;
        foreach (string part in sectionPath.Split('/'))
        {
            XElement next = current.Element(part);
            if (next == null)
            {
                if (!create)
                {
                    return null;
                }
                current.Add(next = new XElement(part));
            }
            current = next;
        }
        return current;
    }
}

/// <summary>
/// One XML element of the file. Attribute values are read as the strings the file holds, or null when absent.
/// </summary>
public class ConfigurationElement
{
    internal ConfigurationElement(XElement element)
    {
        Element = element;
    }

    internal XElement Element { get; }

    public string ElementTagName => Element.Name.LocalName;

    public object GetAttributeValue(string attributeName)
    {
        return Element.Attribute(attributeName)?.Value;
    }

    /// <summary>
    /// Null removes the attribute.
    /// </summary>
    public void SetAttributeValue(string attributeName, object value)
    {
        Element.SetAttributeValue(attributeName, value?.ToString());
    }

    /// <summary>
    /// The entries held directly by this element, as a section holds its collection.
    /// </summary>
    public ConfigurationElementCollection GetCollection()
    {
        return new ConfigurationElementCollection(Element, null);
    }

    /// <summary>
    /// The entries of the named child element, which is added to the file when the first entry is added.
    /// </summary>
    public ConfigurationElementCollection GetCollection(string collectionName)
    {
        return new ConfigurationElementCollection(Element, collectionName);
    }
}

public sealed class ConfigurationSection : ConfigurationElement
{
    internal ConfigurationSection(XElement element)
        : base(element)
    {
    }
}

/// <summary>
/// The entries of a collection, which applicationHost.config writes as &lt;add&gt; elements; other
/// children, such as applicationPoolDefaults, are not entries.
/// </summary>
public sealed class ConfigurationElementCollection : IEnumerable<ConfigurationElement>
{
    internal const string ItemTagName = "add";
    private readonly XElement owner;
    private readonly string collectionName;

    internal ConfigurationElementCollection(XElement owner, string collectionName)
    {
        this.owner = owner;
        this.collectionName = collectionName;
    }

    public int Count => Items().Count;

    public ConfigurationElement this[int index] => new(Items()[index]);

    /// <summary>
    /// The new element belongs to no collection until Add or AddAt places it.
    /// </summary>
    public ConfigurationElement CreateElement(string elementTagName)
    {
        return new ConfigurationElement(new XElement(elementTagName));
    }

    public void Add(ConfigurationElement element)
    {
        AddAt(Count, element);
    }

    public void AddAt(int index, ConfigurationElement element)
    {
        List<XElement> items = Items();
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(index, items.Count);
        if (index < items.Count)
        {
            items[index].AddBeforeSelf(element.Element);
        }
        else if (items.Count > 0)
        {
            items[^1].AddAfterSelf(element.Element);
        }
        else
        {
            Container(create: true).Add(element.Element);
        }
    }

    public void Remove(ConfigurationElement element)
    {
        element.Element.Remove();
    }

    public void RemoveAt(int index)
    {
        Items()[index].Remove();
    }

    public IEnumerator<ConfigurationElement> GetEnumerator()
    {
        return Items().Select(item => new ConfigurationElement(item)).GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    private List<XElement> Items()
    {
        return Container(create: false)?.Elements(ItemTagName).ToList() ?? [];
    }

    private XElement Container(bool create)
    {
        if (collectionName == null)
        {
            return owner;
        }
        XElement container = owner.Element(collectionName);
        if (container == null && create)
        {
            owner.Add(container = new XElement(collectionName));
        }
        return container;
    }
}

/// <summary>
/// A pool's &lt;add&gt; entry. A value the entry does not set comes from applicationPoolDefaults,
/// else from IIS's documented default.
/// </summary>
public sealed class ApplicationPool
{
    private readonly XElement pool;
    private readonly XElement defaults;

    internal ApplicationPool(XElement pool, XElement defaults)
    {
        this.pool = pool;
        this.defaults = defaults;
        Failure = new ApplicationPoolFailure(this);
        ProcessModel = new ApplicationPoolProcessModel(this);
        Recycling = new ApplicationPoolRecycling(this);
    }

    public string Name => pool.Attribute("name")?.Value;

    public string ManagedRuntimeVersion => Read(null, "managedRuntimeVersion") ?? "v4.0";

    public bool Enable32BitAppOnWin64 => ReadBoolean(null, "enable32BitAppOnWin64", false);

    public StartMode StartMode => Enum.Parse<StartMode>(Read(null, "startMode") ?? nameof(StartMode.OnDemand), ignoreCase: true);

    /// <summary>
    /// The file holds no live state: a pool that starts with IIS (autoStart not false) counts as Started.
    /// </summary>
    public ObjectState State => ReadBoolean(null, "autoStart", true) ? ObjectState.Started : ObjectState.Stopped;

    public ApplicationPoolFailure Failure { get; }

    public ApplicationPoolProcessModel ProcessModel { get; }

    public ApplicationPoolRecycling Recycling { get; }

    /// <summary>
    /// The file lists no worker processes.
    /// </summary>
    public IReadOnlyList<WorkerProcess> WorkerProcesses => [];

    /// <summary>
    /// There is no worker process to restart, so the pool stays in the state the file gives it.
    /// </summary>
    public ObjectState Recycle()
    {
        return State;
    }

    internal string Read(string childName, string attributeName)
    {
        foreach (XElement source in new[] { pool, defaults })
        {
            XElement element = childName == null ? source : source?.Element(childName);
            string value = element?.Attribute(attributeName)?.Value;
            if (value != null)
            {
                return value;
            }
        }
        return null;
    }

    internal bool ReadBoolean(string childName, string attributeName, bool defaultValue)
    {
        string value = Read(childName, attributeName);
        return value == null ? defaultValue : bool.Parse(value);
    }
}

public sealed class ApplicationPoolFailure
{
    private readonly ApplicationPool pool;

    internal ApplicationPoolFailure(ApplicationPool pool)
    {
        this.pool = pool;
    }

    public bool RapidFailProtection => pool.ReadBoolean("failure", "rapidFailProtection", true);
}

public sealed class ApplicationPoolProcessModel
{
    private readonly ApplicationPool pool;

    internal ApplicationPoolProcessModel(ApplicationPool pool)
    {
        this.pool = pool;
    }

    public TimeSpan ShutdownTimeLimit => TimeSpan.Parse(pool.Read("processModel", "shutdownTimeLimit") ?? "00:01:30", CultureInfo.InvariantCulture);
}

public sealed class ApplicationPoolRecycling
{
    private readonly ApplicationPool pool;

    internal ApplicationPoolRecycling(ApplicationPool pool)
    {
        this.pool = pool;
    }

    public bool DisallowOverlappingRotation => pool.ReadBoolean("recycling", "disallowOverlappingRotation", false);
}

public sealed class WorkerProcess
{
    private WorkerProcess()
    {
    }

    public int ProcessId { get; }

    public WorkerProcessState State { get; }
}

/// <summary>
/// A &lt;site&gt; entry and its &lt;application&gt; children.
/// </summary>
public sealed class Site
{
    internal Site(XElement site, XElement sites)
    {
        // An application without its own pool takes the site's applicationDefaults, then the sites'.
        string defaultPool = site.Element("applicationDefaults")?.Attribute("applicationPool")?.Value
                             ?? sites.Element("applicationDefaults")?.Attribute("applicationPool")?.Value
                             ?? string.Empty;
        Applications = site.Elements("application")
            .Select(application => new Application(application.Attribute("applicationPool")?.Value ?? defaultPool))
            .ToList();
    }

    public IReadOnlyList<Application> Applications { get; }
}

public sealed class Application
{
    internal Application(string applicationPoolName)
    {
        ApplicationPoolName = applicationPoolName;
    }

    public string ApplicationPoolName { get; }
}

public enum ObjectState
{
    Starting,
    Started,
    Stopped,
    Unknown
}

public enum StartMode
{
    OnDemand,
    AlwaysRunning
}

public enum WorkerProcessState
{
    Starting,
    Running
}
