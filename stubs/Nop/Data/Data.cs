// Stand-in for nopCommerce Nop.Data (IRepository<T>) and its async IQueryable extensions: in-memory tables with identity ids.
using System.Linq.Expressions;
using System.Reflection;
using Nop.Core;
using Nop.Core.Events;
using Nop.Core.Infrastructure;
using Nop.Services.Events;

namespace Nop.Data
{
    public interface IRepository<TEntity> where TEntity : BaseEntity
    {
        IQueryable<TEntity> Table { get; }
        Task<TEntity> GetByIdAsync(int? id, Func<object, object> getCacheKey = null, bool includeDeleted = true);
        Task<IList<TEntity>> GetByIdsAsync(IList<int> ids, Func<object, object> getCacheKey = null, bool includeDeleted = true);
        Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null, Func<object, object> getCacheKey = null, bool includeDeleted = true);
        Task InsertAsync(TEntity entity, bool publishEvent = true);
        Task InsertAsync(IList<TEntity> entities, bool publishEvent = true);
        Task UpdateAsync(TEntity entity, bool publishEvent = true);
        Task UpdateAsync(IList<TEntity> entities, bool publishEvent = true);
        Task DeleteAsync(TEntity entity, bool publishEvent = true);
        Task DeleteAsync(IList<TEntity> entities, bool publishEvent = true);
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

        private static Task PublishAsync<TEvent>(TEvent eventMessage)
        {
            IEventPublisher publisher = null;
            try
            {
                publisher = EngineContext.Current.Resolve<IEventPublisher>();
            }
            catch (InvalidOperationException)
            {
                // no engine yet, or no scope to build consumers in (start-up seeding): nothing to hand the event to
            }
            return publisher?.PublishAsync(eventMessage) ?? Task.CompletedTask;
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

        public async Task<IList<TEntity>> GetByIdsAsync(IList<int> ids, Func<object, object> getCacheKey = null, bool includeDeleted = true)
        {
            var result = new List<TEntity>();
            foreach (var id in ids ?? new List<int>())
                if (await GetByIdAsync(id, getCacheKey, includeDeleted) is { } entity)
                    result.Add(entity);
            return result;
        }

        public Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null, Func<object, object> getCacheKey = null, bool includeDeleted = true)
        {
            var query = Table;
            if (!includeDeleted)
                query = query.Where(e => !IsDeleted(e));
            if (func != null)
                query = func(query);
            return Task.FromResult<IList<TEntity>>(query.ToList());
        }

        public async Task InsertAsync(TEntity entity, bool publishEvent = true)
        {
            ArgumentNullException.ThrowIfNull(entity);
            lock (_sync)
            {
                entity.Id = ++_identity;
                _rows[entity.Id] = Copy(entity);
            }
            if (publishEvent)
                await PublishAsync(new EntityInsertedEvent<TEntity>(entity));
        }

        public async Task InsertAsync(IList<TEntity> entities, bool publishEvent = true)
        {
            foreach (var entity in entities)
                await InsertAsync(entity, publishEvent);
        }

        public async Task UpdateAsync(TEntity entity, bool publishEvent = true)
        {
            ArgumentNullException.ThrowIfNull(entity);
            lock (_sync)
            {
                if (!_rows.ContainsKey(entity.Id))
                    return;
                _rows[entity.Id] = Copy(entity);
            }
            if (publishEvent)
                await PublishAsync(new EntityUpdatedEvent<TEntity>(entity));
        }

        public async Task UpdateAsync(IList<TEntity> entities, bool publishEvent = true)
        {
            foreach (var entity in entities)
                await UpdateAsync(entity, publishEvent);
        }

        public async Task DeleteAsync(TEntity entity, bool publishEvent = true)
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
            if (publishEvent)
                await PublishAsync(new EntityDeletedEvent<TEntity>(entity));
        }

        public async Task DeleteAsync(IList<TEntity> entities, bool publishEvent = true)
        {
            foreach (var entity in entities)
                await DeleteAsync(entity, publishEvent);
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

namespace Nop.Core.Events
{
    public class EntityInsertedEvent<T> where T : BaseEntity
    {
        public EntityInsertedEvent(T entity) => Entity = entity;
        public T Entity { get; }
    }

    public class EntityUpdatedEvent<T> where T : BaseEntity
    {
        public EntityUpdatedEvent(T entity) => Entity = entity;
        public T Entity { get; }
    }

    public class EntityDeletedEvent<T> where T : BaseEntity
    {
        public EntityDeletedEvent(T entity) => Entity = entity;
        public T Entity { get; }
    }
}

namespace System.Linq
{
    public static class AsyncIQueryableExtensions
    {
        public static Task<List<TSource>> ToListAsync<TSource>(this IQueryable<TSource> source)
            => Task.FromResult(source.ToList());

        public static Task<TSource[]> ToArrayAsync<TSource>(this IQueryable<TSource> source)
            => Task.FromResult(source.ToArray());

        public static Task<TSource> FirstOrDefaultAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate = null)
            => Task.FromResult(predicate == null ? source.FirstOrDefault() : source.FirstOrDefault(predicate));

        public static Task<TSource> FirstAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate = null)
            => Task.FromResult(predicate == null ? source.First() : source.First(predicate));

        public static Task<TSource> SingleOrDefaultAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate = null)
            => Task.FromResult(predicate == null ? source.SingleOrDefault() : source.SingleOrDefault(predicate));

        public static Task<bool> AnyAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate = null)
            => Task.FromResult(predicate == null ? source.Any() : source.Any(predicate));

        public static Task<bool> AllAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate)
            => Task.FromResult(source.All(predicate));

        public static Task<int> CountAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate = null)
            => Task.FromResult(predicate == null ? source.Count() : source.Count(predicate));

        public static Task<decimal> SumAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, decimal>> selector)
            => Task.FromResult(source.Sum(selector));
    }
}
