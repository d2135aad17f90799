// Stand-in for nopCommerce's database of shop data: everything the shop keeps, held in memory for one run.
using System.Collections.Concurrent;
using Nop.Services.Messages;
using Nop.Services.Plugins;

namespace Nop.Core.Domain;

/// <summary>
/// The shop's data in memory (one instance per shop program, registered as a singleton). Entity tables are reached
/// through All/GetById/Insert/Update/Delete (thread-safe); the keyed stores are concurrent dictionaries.
/// </summary>
public class ShopData
{
    private readonly Dictionary<Type, object> _tables = new();

    /// <summary>Setting values: key "settingsclass.property" (lower case), store id (0 = all stores).</summary>
    public ConcurrentDictionary<(string Key, int StoreId), object> Settings { get; } = new();

    /// <summary>Generic attributes as JSON: entity type name, entity id, key, store id.</summary>
    public ConcurrentDictionary<(string KeyGroup, int EntityId, string Key, int StoreId), string> GenericAttributes { get; } = new();

    /// <summary>Locale resources: language id (0 = any language), resource name (lower case).</summary>
    public ConcurrentDictionary<(int LanguageId, string Name), string> LocaleResources { get; } = new();

    /// <summary>Localized values: entity or settings type name, entity id (store id for settings), property name, language id.</summary>
    public ConcurrentDictionary<(string KeyGroup, int EntityId, string Key, int LanguageId), string> LocalizedProperties { get; } = new();

    /// <summary>Messages for the admin page, queued by INotificationService.</summary>
    public ConcurrentQueue<NotifyData> Notifications { get; } = new();

    /// <summary>Plug-ins found at start (plugin.json) with their installed state.</summary>
    public List<PluginDescriptor> Plugins { get; } = new();

    /// <summary>Flat tax rate in percent applied to all products (0 = no tax).</summary>
    public decimal TaxRate { get; set; }

    /// <summary>Store scope the admin configures when there are several stores (0 = all stores).</summary>
    public int ActiveStoreScopeConfiguration { get; set; }

    private List<T> Table<T>() where T : BaseEntity
    {
        if (!_tables.TryGetValue(typeof(T), out var table))
            _tables[typeof(T)] = table = new List<T>();
        return (List<T>)table;
    }

    public IList<T> All<T>() where T : BaseEntity
    {
        lock (_tables)
            return Table<T>().ToList();
    }

    public T GetById<T>(int? id) where T : BaseEntity
    {
        lock (_tables)
            return Table<T>().FirstOrDefault(e => e.Id == id);
    }

    public T Insert<T>(T entity) where T : BaseEntity
    {
        lock (_tables)
        {
            var table = Table<T>();
            entity.Id = table.Count == 0 ? 1 : table.Max(e => e.Id) + 1;
            table.Add(entity);
        }
        return entity;
    }

    public void Update<T>(T entity) where T : BaseEntity
    {
        lock (_tables)
        {
            var table = Table<T>();
            var index = table.FindIndex(e => e.Id == entity.Id);
            if (index >= 0)
                table[index] = entity;
        }
    }

    public void Delete<T>(T entity) where T : BaseEntity
    {
        lock (_tables)
            Table<T>().RemoveAll(e => e.Id == entity.Id);
    }
}
