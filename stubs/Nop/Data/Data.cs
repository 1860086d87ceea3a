// Stand-in for nopCommerce Nop.Data (IRepository<T>) and its async IQueryable extensions: in-memory tables with identity ids.
using System.Linq.Expressions;
using System.Reflection;
using Nop.Core;

namespace Nop.Data
{
    public interface IRepository<TEntity> where TEntity : BaseEntity
    {
        IQueryable<TEntity> Table { get; }
        Task<TEntity> GetByIdAsync(int? id, Func<object, object> getCacheKey = null, bool includeDeleted = true);
        Task InsertAsync(TEntity entity, bool publishEvent = true);
        Task UpdateAsync(TEntity entity, bool publishEvent = true);
        Task DeleteAsync(TEntity entity, bool publishEvent = true);
        Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate);
    }

    /// In-memory table (one per entity type and service provider: registered as a singleton); rows are stored and handed out as copies,
    /// so a change reaches the table only through UpdateAsync, as with a database.
    public class EntityRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
    {
        private readonly object _sync = new();
        private readonly SortedDictionary<int, TEntity> _rows = new();
        private int _identity;
        private static readonly Func<object, object> _clone = (Func<object, object>)typeof(object)
            .GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)
            .CreateDelegate(typeof(Func<object, object>));

        private static TEntity Copy(TEntity entity) => (TEntity)_clone(entity);

        private static bool IsDeleted(TEntity entity)
            => entity.GetType().GetProperty("Deleted")?.GetValue(entity) is true;

        private List<TEntity> Snapshot()
        {
            lock (_sync)
                return _rows.Values.Select(Copy).ToList();
        }

        public IQueryable<TEntity> Table => Snapshot().AsQueryable();

        public Task<TEntity> GetByIdAsync(int? id, Func<object, object> getCacheKey = null, bool includeDeleted = true)
        {
            if (!id.HasValue || id.Value == 0)
                return Task.FromResult<TEntity>(null);
            lock (_sync)
            {
                if (!_rows.TryGetValue(id.Value, out var row) || (!includeDeleted && IsDeleted(row)))
                    return Task.FromResult<TEntity>(null);
                return Task.FromResult(Copy(row));
            }
        }

        /// <summary>
        /// publishEvent is ignored here and in UpdateAsync and DeleteAsync; nopCommerce publishes
        /// an entity event when it is true.
        /// </summary>
        public Task InsertAsync(TEntity entity, bool publishEvent = true)
        {
            ArgumentNullException.ThrowIfNull(entity);
            lock (_sync)
            {
                entity.Id = ++_identity;
                _rows[entity.Id] = Copy(entity);
            }
            return Task.CompletedTask;
        }

        public Task UpdateAsync(TEntity entity, bool publishEvent = true)
        {
            ArgumentNullException.ThrowIfNull(entity);
            lock (_sync)
            {
                if (_rows.ContainsKey(entity.Id))
                    _rows[entity.Id] = Copy(entity);
            }
            return Task.CompletedTask;
        }

        public Task DeleteAsync(TEntity entity, bool publishEvent = true)
        {
            ArgumentNullException.ThrowIfNull(entity);
            var deletedProperty = entity.GetType().GetProperty("Deleted");
            lock (_sync)
            {
                if (deletedProperty?.PropertyType == typeof(bool) && deletedProperty.CanWrite)
                {
                    deletedProperty.SetValue(entity, true);
                    if (_rows.ContainsKey(entity.Id))
                        _rows[entity.Id] = Copy(entity);
                }
                else
                    _rows.Remove(entity.Id);
            }
            return Task.CompletedTask;
        }

        public Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate)
        {
            var match = predicate.Compile();
            lock (_sync)
            {
                var ids = _rows.Where(pair => match(pair.Value)).Select(pair => pair.Key).ToList();
                foreach (var id in ids)
                    _rows.Remove(id);
                return Task.FromResult(ids.Count);
            }
        }
    }
}

namespace System.Linq
{
    /// <summary>
    /// These run the query synchronously and wrap the result in a finished task; nopCommerce's
    /// versions run it asynchronously through its data provider.
    /// </summary>
    public static class AsyncIQueryableExtensions
    {
        public static Task<List<TSource>> ToListAsync<TSource>(this IQueryable<TSource> source)
            => Task.FromResult(source.ToList());

        public static Task<TSource> FirstOrDefaultAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate = null)
            => Task.FromResult(predicate == null ? source.FirstOrDefault() : source.FirstOrDefault(predicate));

        public static Task<bool> AnyAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate = null)
            => Task.FromResult(predicate == null ? source.Any() : source.Any(predicate));
    }
}
