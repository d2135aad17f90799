// Stand-in for nopCommerce's Nop.Data.Migrations and Nop.Data.Extensions: plug-in schema migrations run with FluentMigrator on PostgreSQL.
using System.Globalization;
using System.Reflection;
using FluentMigrator;
using FluentMigrator.Builders.Create.Table;
using FluentMigrator.Runner;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Data.Mapping.Builders;
using Npgsql;

namespace Nop.Data.Migrations
{
    public enum MigrationProcessType
    {
        NoMatter,
        Installation,
        Update
    }

    public class NopMigrationAttribute : MigrationAttribute
    {
        /// <param name="dateTime">Version as "yyyy/MM/dd HH:mm:ss:fffffff".</param>
        public NopMigrationAttribute(string dateTime, string description, MigrationProcessType processType = MigrationProcessType.NoMatter)
            : base(DateTime.ParseExact(dateTime, "yyyy/MM/dd HH:mm:ss:fffffff", CultureInfo.InvariantCulture).Ticks, description)
        {
            ProcessType = processType;
        }

        /// <summary>
        /// This MigrationManager never reads ProcessType and runs every migration in the assembly.
        /// nopCommerce's manager uses the process type to choose which migrations run at
        /// installation and which run at update.
        /// </summary>
        public MigrationProcessType ProcessType { get; }
    }

    /// <summary>Runs the migrations of one assembly against the shop database (FluentMigrator keeps its versions table).</summary>
    public class MigrationManager(NopDataSettings dataSettings)
    {
        public void ApplyUpMigrations(Assembly assembly) => Run(assembly, runner => runner.MigrateUp());

        public void ApplyDownMigrations(Assembly assembly) => Run(assembly, runner => runner.MigrateDown(0));

        private void Run(Assembly assembly, Action<IMigrationRunner> action)
        {
            if (!assembly.GetTypes().Any(t => typeof(IMigration).IsAssignableFrom(t) && t.IsDefined(typeof(MigrationAttribute), true)))
                return;
            EnsureDatabase();
            using var services = new ServiceCollection().AddFluentMigratorCore()
                .ConfigureRunner(runner => runner.AddPostgres().WithGlobalConnectionString(dataSettings.ConnectionString).ScanIn(assembly).For.Migrations())
                .BuildServiceProvider(false);
            using var scope = services.CreateScope();
            action(scope.ServiceProvider.GetRequiredService<IMigrationRunner>());
        }

        /// <summary>Creates the database of the connection string when it does not exist yet.</summary>
        private void EnsureDatabase()
        {
            var builder = new NpgsqlConnectionStringBuilder(dataSettings.ConnectionString);
            var database = builder.Database;
            builder.Database = "postgres";
            using var connection = new NpgsqlConnection(builder.ConnectionString);
            connection.Open();
            using var exists = new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname = @name", connection);
            exists.Parameters.AddWithValue("name", database);
            if (exists.ExecuteScalar() != null)
                return;
            using var create = new NpgsqlCommand($"CREATE DATABASE \"{database.Replace("\"", "\"\"")}\"", connection);
            create.ExecuteNonQuery();
        }
    }
}

namespace Nop.Data.Extensions
{
    public static class FluentMigratorExtensions
    {
        /// <summary>
        /// Creates the entity's table when missing: an "Id" identity key, the columns the entity's NopEntityBuilder maps,
        /// then one column of the default type for each remaining mapped property.
        /// </summary>
        public static void CreateTableIfNotExists<TEntity>(this MigrationBase migration) where TEntity : BaseEntity
        {
            var type = typeof(TEntity);
            var tableName = NopMapping.GetTableName(type);
            if (migration.Schema.Table(tableName).Exists())
                return;

            var table = (CreateTableExpressionBuilder)migration.Create.Table(tableName);
            table.WithColumn(nameof(BaseEntity.Id)).AsInt32().PrimaryKey().Identity();

            var builderType = type.Assembly.GetTypes().FirstOrDefault(t => !t.IsAbstract && typeof(NopEntityBuilder<TEntity>).IsAssignableFrom(t));
            if (builderType != null)
                ((NopEntityBuilder<TEntity>)Activator.CreateInstance(builderType)).MapEntity(table);

            foreach (var property in NopMapping.GetColumnProperties(type))
            {
                var name = NopMapping.GetColumnName(type, property.Name);
                if (table.Expression.Columns.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
                    continue;

                var column = table.WithColumn(name);
                var nullable = Nullable.GetUnderlyingType(property.PropertyType);
                var propertyType = nullable ?? property.PropertyType;
                var typed = propertyType == typeof(int) ? column.AsInt32()
                    : propertyType == typeof(long) ? column.AsInt64()
                    : propertyType == typeof(short) ? column.AsInt16()
                    : propertyType == typeof(byte) ? column.AsByte()
                    : propertyType == typeof(bool) ? column.AsBoolean()
                    : propertyType == typeof(decimal) ? column.AsDecimal(18, 4)
                    : propertyType == typeof(double) ? column.AsDouble()
                    : propertyType == typeof(float) ? column.AsFloat()
                    : propertyType == typeof(DateTime) ? column.AsDateTime2()
                    : propertyType == typeof(Guid) ? column.AsGuid()
                    : column.AsString();

                if (nullable != null || propertyType == typeof(string))
                    typed.Nullable();
                else
                    typed.NotNullable();
            }
        }
    }
}
