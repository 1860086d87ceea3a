// Stand-in for nopCommerce Nop.Data.Migrations / Nop.Data.Extensions / Nop.Data.Mapping.Builders: the migration attribute,
// the entity builder base type and Create.TableFor<T>(), which applies an entity's builder and maps the columns it left
// undefined from the entity's properties as nopCommerce does (the in-memory host needs no migration run).
using System.Globalization;
using System.Reflection;
using FluentMigrator;
using FluentMigrator.Builders.Create;
using FluentMigrator.Builders.Create.Table;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Data.Mapping.Builders;

namespace Nop.Data.Migrations
{
    public partial class NopMigrationAttribute : MigrationAttribute
    {
        private static readonly string[] _dateFormats = { "yyyy-MM-dd HH:mm:ss", "yyyy.MM.dd HH:mm:ss", "yyyy/MM/dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss:fffffff", "yyyy.MM.dd HH:mm:ss:fffffff", "yyyy/MM/dd HH:mm:ss:fffffff" };

        public NopMigrationAttribute(string dateTime, string description)
            : base(DateTime.ParseExact(dateTime, _dateFormats, CultureInfo.InvariantCulture).Ticks, description)
        {
        }
    }
}

namespace Nop.Data.Mapping.Builders
{
    public abstract partial class NopEntityBuilder<TEntity> where TEntity : BaseEntity
    {
        public abstract void MapEntity(CreateTableExpressionBuilder table);
    }
}

namespace Nop.Data.Extensions
{
    public static class FluentMigratorExtensions
    {
        private static readonly HashSet<Type> _columnTypes = new()
        {
            typeof(string), typeof(int), typeof(long), typeof(short), typeof(byte), typeof(bool), typeof(decimal), typeof(double),
            typeof(float), typeof(DateTime), typeof(DateTimeOffset), typeof(Guid), typeof(byte[])
        };

        public static ICreateTableColumnOptionOrWithColumnSyntax TableFor<TEntity>(this ICreateExpressionRoot expressionRoot) where TEntity : BaseEntity
        {
            // The table is named after the entity type itself; nopCommerce takes the name from
            // NameCompatibilityManager, which can map an entity to another table name.
            var table = (CreateTableExpressionBuilder)expressionRoot.Table(typeof(TEntity).Name);
            table.WithColumn(nameof(BaseEntity.Id)).AsInt32().PrimaryKey().Identity();
            if (new AppDomainTypeFinder().FindClassesOfType<NopEntityBuilder<TEntity>>().FirstOrDefault() is { } entityBuilder)
                ((NopEntityBuilder<TEntity>)Activator.CreateInstance(entityBuilder)!).MapEntity(table);
            foreach (var property in typeof(TEntity).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                         .Where(p => p.CanRead && p.CanWrite && !table.Expression.Columns.Any(c => c.Name == p.Name)))
            {
                var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                var nullable = Nullable.GetUnderlyingType(property.PropertyType) != null || !type.IsValueType;
                if (type.IsEnum)
                    type = Enum.GetUnderlyingType(type);
                if (!_columnTypes.Contains(type))
                    continue;
                ICreateTableColumnOptionOrWithColumnSyntax column;
                var columnBuilder = table.WithColumn(property.Name);
                if (type == typeof(string)) column = columnBuilder.AsString(int.MaxValue);
                else if (type == typeof(int)) column = columnBuilder.AsInt32();
                else if (type == typeof(long)) column = columnBuilder.AsInt64();
                else if (type == typeof(short)) column = columnBuilder.AsInt16();
                else if (type == typeof(byte)) column = columnBuilder.AsByte();
                else if (type == typeof(bool)) column = columnBuilder.AsBoolean();
                else if (type == typeof(decimal)) column = columnBuilder.AsDecimal(18, 4);
                else if (type == typeof(double)) column = columnBuilder.AsDouble();
                else if (type == typeof(float)) column = columnBuilder.AsFloat();
                else if (type == typeof(DateTime)) column = columnBuilder.AsDateTime2();
                else if (type == typeof(DateTimeOffset)) column = columnBuilder.AsDateTimeOffset();
                else if (type == typeof(Guid)) column = columnBuilder.AsGuid();
                else column = columnBuilder.AsBinary(int.MaxValue);
                _ = nullable ? column.Nullable() : column.NotNullable();
            }
            return table;
        }
    }
}
