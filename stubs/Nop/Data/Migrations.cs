// Stand-in for nopCommerce Nop.Data.Migrations / Nop.Data.Extensions: the migration attribute and Create.TableFor<T>(),
// which builds a table from an entity's properties as nopCommerce does (the in-memory host needs no migration run).
using System.Globalization;
using System.Reflection;
using FluentMigrator;
using FluentMigrator.Builders.Create;
using FluentMigrator.Builders.Create.Table;
using Nop.Core;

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
            var builder = expressionRoot.Table(typeof(TEntity).Name).WithColumn(nameof(BaseEntity.Id)).AsInt32().PrimaryKey().Identity();
            foreach (var property in typeof(TEntity).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                         .Where(p => p.CanRead && p.CanWrite && p.Name != nameof(BaseEntity.Id)))
            {
                var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                var nullable = Nullable.GetUnderlyingType(property.PropertyType) != null || !type.IsValueType;
                if (type.IsEnum)
                    type = Enum.GetUnderlyingType(type);
                if (!_columnTypes.Contains(type))
                    continue;
                ICreateTableColumnOptionOrWithColumnSyntax column;
                var columnBuilder = builder.WithColumn(property.Name);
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
                builder = nullable ? column.Nullable() : column.NotNullable();
            }
            return builder;
        }
    }
}
