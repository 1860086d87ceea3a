// Stand-in for nopCommerce Nop.Core.Infrastructure (EngineContext, IEngine, INopStartup, type finder).
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Core.Infrastructure
{
    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
        void Configure(IApplicationBuilder application);
        int Order { get; }
    }

    public interface IEngine
    {
        T Resolve<T>(IServiceScope scope = null) where T : class;
        IServiceScope CreateScope();
    }

    public class NopEngine : IEngine
    {
        public NopEngine(IServiceProvider serviceProvider) => ServiceProvider = serviceProvider;

        public IServiceProvider ServiceProvider { get; }

        private static readonly AsyncLocal<IServiceScope> _ambientScope = new();

        /// Opens a DI scope that Resolve uses (outside a request: plug-in install, scheduled tasks) until it is disposed.
        public IServiceScope CreateScope() => new EngineScope(ServiceProvider.CreateScope());

        private sealed class EngineScope : IServiceScope
        {
            private readonly IServiceScope _inner;
            private readonly IServiceScope _previous;

            public EngineScope(IServiceScope inner)
            {
                _inner = inner;
                _previous = _ambientScope.Value;
                _ambientScope.Value = this;
            }

            public IServiceProvider ServiceProvider => _inner.ServiceProvider;

            public void Dispose()
            {
                _ambientScope.Value = _previous;
                _inner.Dispose();
            }
        }

        protected IServiceProvider GetServiceProvider(IServiceScope scope = null)
        {
            if (scope != null)
                return scope.ServiceProvider;
            if (_ambientScope.Value != null)
                return _ambientScope.Value.ServiceProvider;
            var accessor = ServiceProvider.GetService<IHttpContextAccessor>();
            return accessor?.HttpContext?.RequestServices ?? ServiceProvider;
        }

        public T Resolve<T>(IServiceScope scope = null) where T : class => (T)Resolve(typeof(T), scope);

        public object Resolve(Type type, IServiceScope scope = null) => GetServiceProvider(scope).GetService(type);
    }

    public static class EngineContext
    {
        private static IEngine _current;

        public static IEngine Current
        {
            // Throws when no engine has been set, unlike nopCommerce, whose getter creates the
            // engine on first use.
            get => _current ?? throw new InvalidOperationException("The engine is not started: call ConfigureRequestPipeline first.");
            set => _current = value;
        }

        public static IEngine Create(IServiceProvider serviceProvider) => _current = new NopEngine(serviceProvider);
    }

    public interface ITypeFinder
    {
        IEnumerable<Type> FindClassesOfType<T>(bool onlyConcreteClasses = true);
        IList<Assembly> GetAssemblies();
    }

    public class AppDomainTypeFinder : ITypeFinder
    {
        private static bool IsHostOrPlugin(Assembly assembly)
        {
            if (assembly.IsDynamic)
                return false;
            var name = assembly.GetName().Name ?? string.Empty;
            return !(name.StartsWith("System", StringComparison.Ordinal) || name.StartsWith("Microsoft", StringComparison.Ordinal)
                || name.StartsWith("netstandard", StringComparison.Ordinal) || name.StartsWith("Newtonsoft", StringComparison.Ordinal)
                || name.StartsWith("xunit", StringComparison.Ordinal) || name == "mscorlib");
        }

        public IList<Assembly> GetAssemblies()
        {
            var entry = Assembly.GetEntryAssembly();
            if (entry != null)
                foreach (var reference in entry.GetReferencedAssemblies())
                    if (!AppDomain.CurrentDomain.GetAssemblies().Any(a => a.FullName == reference.FullName))
                        try { Assembly.Load(reference); } catch (Exception) { }
            return AppDomain.CurrentDomain.GetAssemblies().Where(IsHostOrPlugin).ToList();
        }

        public IEnumerable<Type> FindClassesOfType<T>(bool onlyConcreteClasses = true) => FindClassesOfType(typeof(T), onlyConcreteClasses);

        public IEnumerable<Type> FindClassesOfType(Type assignTypeFrom, bool onlyConcreteClasses = true)
        {
            foreach (var assembly in GetAssemblies())
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var type in types)
                {
                    if (type.IsInterface || (onlyConcreteClasses && (type.IsAbstract || !type.IsClass)))
                        continue;
                    if (assignTypeFrom.IsAssignableFrom(type)
                        || (assignTypeFrom.IsGenericTypeDefinition && DoesTypeImplementOpenGeneric(type, assignTypeFrom)))
                        yield return type;
                }
            }
        }

        private static bool DoesTypeImplementOpenGeneric(Type type, Type openGeneric)
        {
            for (var t = type; t != null; t = t.BaseType)
                if (t.IsGenericType && t.GetGenericTypeDefinition() == openGeneric)
                    return true;
            return type.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == openGeneric);
        }
    }
}
