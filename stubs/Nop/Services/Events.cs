// Stand-in for nopCommerce Nop.Services.Events, Nop.Services.ScheduleTasks and the root Nop.Services.Extensions:
// event publisher over every IConsumer<T> in the loaded assemblies, schedule tasks in memory, enum select lists.
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Localization;
using Nop.Services.Logging;

namespace Nop.Services.Events
{
    public interface IConsumer<T>
    {
        Task HandleEventAsync(T eventMessage);
    }

    public interface IEventPublisher
    {
        Task PublishAsync<TEvent>(TEvent @event);
    }

    /// Hands an event to every IConsumer<TEvent> class found in the loaded assemblies, each built through DI from the publisher's scope.
    public class EventPublisher : IEventPublisher
    {
        private static readonly ConcurrentDictionary<Type, Type[]> _consumerTypes = new();
        private readonly IServiceProvider _serviceProvider;
        private readonly ITypeFinder _typeFinder;

        public EventPublisher(IServiceProvider serviceProvider, ITypeFinder typeFinder)
        {
            _serviceProvider = serviceProvider;
            _typeFinder = typeFinder;
        }

        public async Task PublishAsync<TEvent>(TEvent @event)
        {
            var types = _consumerTypes.GetOrAdd(typeof(TEvent), _ => _typeFinder.FindClassesOfType<IConsumer<TEvent>>().ToArray());
            foreach (var type in types)
            {
                try
                {
                    // Building the consumer sits inside the try here, so a consumer whose
                    // dependencies cannot be built is logged and skipped while the rest still run.
                    // nopCommerce resolves all consumers from its container before the loop.
                    var consumer = (IConsumer<TEvent>)ActivatorUtilities.GetServiceOrCreateInstance(_serviceProvider, type);
                    await consumer.HandleEventAsync(@event);
                }
                catch (Exception exception)
                {
                    try
                    {
                        var logger = _serviceProvider.GetService<ILogger>();
                        // When no ILogger is registered, this stub goes on to the next consumer,
                        // while nopCommerce returns from PublishAsync at that point.
                        if (logger != null)
                            await logger.ErrorAsync(exception.Message, exception);
                    }
                    catch (Exception)
                    {
                        // nopCommerce ignores a failure to log the failure
                    }
                }
            }
        }
    }
}

namespace Nop.Services.ScheduleTasks
{
    public interface IScheduleTask
    {
        Task ExecuteAsync();
    }

    public interface IScheduleTaskService
    {
        Task<ScheduleTask> GetTaskByIdAsync(int taskId);
        Task<ScheduleTask> GetTaskByTypeAsync(string type);
        Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false);
        Task InsertTaskAsync(ScheduleTask task);
        Task UpdateTaskAsync(ScheduleTask task);
        Task DeleteTaskAsync(ScheduleTask task);
    }

    public class ScheduleTaskService : IScheduleTaskService
    {
        private readonly IRepository<ScheduleTask> _taskRepository;

        public ScheduleTaskService(IRepository<ScheduleTask> taskRepository) => _taskRepository = taskRepository;

        public Task<ScheduleTask> GetTaskByIdAsync(int taskId) => _taskRepository.GetByIdAsync(taskId);

        public Task<ScheduleTask> GetTaskByTypeAsync(string type)
            => Task.FromResult(string.IsNullOrWhiteSpace(type) ? null
                : _taskRepository.Table.Where(t => t.Type == type).OrderByDescending(t => t.Id).FirstOrDefault());

        public Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false)
            => Task.FromResult<IList<ScheduleTask>>(_taskRepository.Table.Where(t => showHidden || t.Enabled)
                .OrderByDescending(t => t.Seconds).ToList());

        public Task InsertTaskAsync(ScheduleTask task)
        {
            ArgumentNullException.ThrowIfNull(task);
            return _taskRepository.InsertAsync(task);
        }

        public Task UpdateTaskAsync(ScheduleTask task) => _taskRepository.UpdateAsync(task);

        public Task DeleteTaskAsync(ScheduleTask task) => _taskRepository.DeleteAsync(task);
    }

    public interface IScheduleTaskRunner
    {
        Task ExecuteAsync(ScheduleTask scheduleTask, bool forceRun = false, bool throwException = false, bool ensureRunOnOneWebFarmInstance = true);
    }

    /// Runs a task as nopCommerce's ScheduleTaskRunner: the type is found by its name (assembly-qualified or searched in the
    /// loaded assemblies), built through DI, run under a lock named after the task, and its run times are recorded.
    public class ScheduleTaskRunner : IScheduleTaskRunner
    {
        private readonly IScheduleTaskService _scheduleTaskService;
        private readonly ILocker _locker;
        private readonly ILogger _logger;
        private readonly IServiceProvider _serviceProvider;
        private readonly ITypeFinder _typeFinder;

        public ScheduleTaskRunner(IScheduleTaskService scheduleTaskService, ILocker locker, ILogger logger,
            IServiceProvider serviceProvider, ITypeFinder typeFinder)
        {
            _scheduleTaskService = scheduleTaskService;
            _locker = locker;
            _logger = logger;
            _serviceProvider = serviceProvider;
            _typeFinder = typeFinder;
        }

        private Type FindType(string typeName)
            => Type.GetType(typeName)
               ?? _typeFinder.GetAssemblies().Select(a => a.GetType(typeName)).FirstOrDefault(t => t != null);

        private async Task ExecuteTaskAsync(ScheduleTask scheduleTask)
        {
            var type = FindType(scheduleTask.Type)
                ?? throw new NopException($"Schedule task ({scheduleTask.Type}) cannot by instantiated");
            var task = (IScheduleTask)ActivatorUtilities.GetServiceOrCreateInstance(_serviceProvider, type);
            scheduleTask.LastStartUtc = DateTime.UtcNow;
            await _scheduleTaskService.UpdateTaskAsync(scheduleTask);
            await task.ExecuteAsync();
            scheduleTask.LastEndUtc = scheduleTask.LastSuccessUtc = DateTime.UtcNow;
            await _scheduleTaskService.UpdateTaskAsync(scheduleTask);
        }

        public async Task ExecuteAsync(ScheduleTask scheduleTask, bool forceRun = false, bool throwException = false, bool ensureRunOnOneWebFarmInstance = true)
        {
            ArgumentNullException.ThrowIfNull(scheduleTask);
            if (!scheduleTask.Enabled && !forceRun)
                return;
            try
            {
                // Math.Max keeps the lock expiry at one second or more. A task with Seconds 3600
                // gets 299 s and one with Seconds 1 gets 1 s, where nopCommerce's Min(Seconds,
                // 300) - 1 alone would give 0.
                var expiration = TimeSpan.FromSeconds(Math.Max(Math.Min(scheduleTask.Seconds, 300) - 1, 1));
                if (ensureRunOnOneWebFarmInstance)
                    await _locker.PerformActionWithLockAsync(scheduleTask.Type, expiration, () => ExecuteTaskAsync(scheduleTask));
                else
                    await ExecuteTaskAsync(scheduleTask);
            }
            catch (Exception exception)
            {
                scheduleTask.Enabled = !scheduleTask.StopOnError;
                scheduleTask.LastEndUtc = DateTime.UtcNow;
                await _scheduleTaskService.UpdateTaskAsync(scheduleTask);
                // The message is fixed English text in this stub, while nopCommerce builds it from
                // a localized resource string.
                await _logger.ErrorAsync($"Error while running the '{scheduleTask.Name}' schedule task. {exception.Message}", exception);
                if (throwException)
                    throw;
            }
        }
    }
}

namespace Nop.Services
{
    public static class Extensions
    {
        /// An enum's values as a select list, names localised as ILocalizationService.GetLocalizedEnumAsync does.
        public static async Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true,
            int[] valuesToExclude = null, bool useLocalization = true) where TEnum : struct
        {
            if (!typeof(TEnum).IsEnum)
                throw new ArgumentException("An Enumeration type is required.", nameof(enumObj));
            var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
            var values = new List<SelectListItem>();
            foreach (var enumValue in Enum.GetValues(typeof(TEnum)).Cast<TEnum>())
            {
                var id = Convert.ToInt32(enumValue);
                if (valuesToExclude != null && valuesToExclude.Contains(id))
                    continue;
                values.Add(new SelectListItem
                {
                    Value = id.ToString(),
                    Text = useLocalization ? await localizationService.GetLocalizedEnumAsync(enumValue) : LocalizationService.ConvertEnum(enumValue.ToString())
                });
            }
            object selectedValue = null;
            if (markCurrentAsSelected)
                selectedValue = Convert.ToInt32(enumObj);
            return new SelectList(values, "Value", "Text", selectedValue?.ToString());
        }
    }
}
