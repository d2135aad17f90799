// Stand-in for nopCommerce's Nop.Data: the repository of plug-in entities on PostgreSQL (linq2db + Npgsql) and its name mapping.
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;
using FluentMigrator.Builders.Create.Table;
using LinqToDB;
using LinqToDB.Async;
using LinqToDB.Data;
using LinqToDB.Mapping;
using Nop.Core;
using Nop.Data.Mapping;

namespace Nop.Data
{
    /// <summary>Connection string of the shop database.</summary>
    public class NopDataSettings
    {
        public NopDataSettings(string connectionString)
        {
            // DateTime values of any kind are written to "timestamp" columns, as the shop's entities use UTC DateTime.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            ConnectionString = connectionString;
        }

        public string ConnectionString { get; }
    }

    public interface IRepository<TEntity> where TEntity : BaseEntity
    {
        IQueryable<TEntity> Table { get; }
        Task InsertAsync(TEntity entity, bool publishEvent = true);
        Task UpdateAsync(TEntity entity, bool publishEvent = true);
        Task UpdateAsync(IList<TEntity> entities, bool publishEvent = true);
    }

    public class EntityRepository<TEntity>(NopDataSettings dataSettings) : IRepository<TEntity>, IDisposable where TEntity : BaseEntity
    {
        private static readonly MappingSchema Schema = NopMapping.CreateSchema(typeof(TEntity));
        private DataConnection _connection;

        private DataConnection Connection => _connection ??=
            new DataConnection(new DataOptions().UsePostgreSQL(dataSettings.ConnectionString).UseMappingSchema(Schema));

        public IQueryable<TEntity> Table => Connection.GetTable<TEntity>();

        /// <summary>
        /// The publishEvent argument is ignored in this stub, so no inserted or updated events are
        /// raised. nopCommerce's repository publishes entity events when publishEvent is true.
        /// </summary>
        public async Task InsertAsync(TEntity entity, bool publishEvent = true) =>
            entity.Id = await Connection.InsertWithInt32IdentityAsync(entity);

        public async Task UpdateAsync(TEntity entity, bool publishEvent = true) => await Connection.UpdateAsync(entity);

        public async Task UpdateAsync(IList<TEntity> entities, bool publishEvent = true)
        {
            foreach (var entity in entities)
                await Connection.UpdateAsync(entity);
        }

        public void Dispose() => _connection?.Dispose();
    }

    public static class AsyncIQueryableExtensions
    {
        public static Task<T> FirstOrDefaultAsync<T>(this IQueryable<T> source, Expression<Func<T, bool>> predicate = null) =>
            predicate == null ? AsyncExtensions.FirstOrDefaultAsync(source) : AsyncExtensions.FirstOrDefaultAsync(source, predicate);

        public static Task<List<T>> ToListAsync<T>(this IQueryable<T> source) => AsyncExtensions.ToListAsync(source);
    }

    /// <summary>Which entity properties are table columns, and their table and column names.</summary>
    public static class NopMapping
    {
        /// <summary>
        /// Name compatibilities are looked up only in the entity's own assembly here. nopCommerce
        /// gathers INameCompatibility classes from all the assemblies its type finder scans.
        /// </summary>
        private static readonly ConcurrentDictionary<Assembly, INameCompatibility[]> Compatibilities = new();

        private static INameCompatibility[] NameCompatibilities(Type entityType) =>
            Compatibilities.GetOrAdd(entityType.Assembly, assembly => assembly.GetTypes()
                .Where(t => typeof(INameCompatibility).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract)
                .Select(t => (INameCompatibility)Activator.CreateInstance(t)).ToArray());

        public static string GetTableName(Type entityType) =>
            NameCompatibilities(entityType).Select(c => c.TableNames.GetValueOrDefault(entityType)).FirstOrDefault(n => n != null) ?? entityType.Name;

        public static string GetColumnName(Type entityType, string propertyName) =>
            NameCompatibilities(entityType).Select(c => c.ColumnName.GetValueOrDefault((entityType, propertyName))).FirstOrDefault(n => n != null) ?? propertyName;

        /// <summary>Public read/write properties of primitive, string, decimal, DateTime, Guid types and their nullables.</summary>
        public static IEnumerable<PropertyInfo> GetColumnProperties(Type entityType) =>
            entityType.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite && IsColumnType(p.PropertyType));

        private static bool IsColumnType(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return !type.IsEnum && (type.IsPrimitive || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(Guid));
        }

        internal static MappingSchema CreateSchema(Type entityType)
        {
            var schema = new MappingSchema();
            var builder = new FluentMappingBuilder(schema);
            builder.HasAttribute(entityType, new TableAttribute(GetTableName(entityType)) { IsColumnAttributeRequired = true });
            foreach (var property in GetColumnProperties(entityType))
            {
                builder.HasAttribute(property, new ColumnAttribute(GetColumnName(entityType, property.Name)));
                if (property.Name == nameof(BaseEntity.Id))
                {
                    builder.HasAttribute(property, new PrimaryKeyAttribute());
                    builder.HasAttribute(property, new IdentityAttribute());
                }
            }
            builder.Build();
            return schema;
        }
    }
}

namespace Nop.Data.Mapping
{
    public interface INameCompatibility
    {
        Dictionary<Type, string> TableNames { get; }
        Dictionary<(Type, string), string> ColumnName { get; }
    }
}

namespace Nop.Data.Mapping.Builders
{
    public abstract class NopEntityBuilder<TEntity> where TEntity : BaseEntity
    {
        public abstract void MapEntity(CreateTableExpressionBuilder table);
    }
}
