/*
 * Holds the per-builder composition state and the phase machine behind every Ixvidor entry point.
 * Modules and application callbacks are accepted only in the Collecting and ConfiguringHost
 * phases. HostConstruction then moves the state through preloading, service configuration,
 * post-configuration and building. Failures take a single path that records the first exception,
 * clears queued modules and callbacks, runs cleanup once and rethrows that same exception to every
 * later caller, so a nested failure surfaces once with its original stack.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ExceptionServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Ixvidor.Core.Internal;

internal sealed class ModuleComposition
{
    /// <summary>
    /// Collecting is the zero value, so a new composition starts collecting.
    /// </summary>
    private enum BuildState
    {
        Collecting,
        ConfiguringHost,
        Preloading,
        ConfiguringServices,
        PostConfiguring,
        Building,
        Built,
        Failed
    }

    /// <summary>
    /// Types whose configuration has finished; adding one again is silently ignored.
    /// </summary>
    private readonly HashSet<Type> _declared = [];
    /// <summary>
    /// Modules whose ConfigureModule is still running, outermost first; used to detect cycles and
    /// to block building from inside a module.
    /// </summary>
    private readonly List<Type> _path = [];
    /// <summary>
    /// Accepted modules in completion order, which puts each dependency before the module that
    /// added it.
    /// </summary>
    private readonly List<(ModuleContext Context, IIxvidorModule Module)> _modules = [];
    private readonly List<Action<IHostApplicationBuilder>> _applicationServices = [];
    private readonly List<Action<IHostApplicationBuilder>> _applicationPostServices = [];
    private string? _applicationId;
    private string? _rootDirectory;
    private BuildState _state;
    private ExceptionDispatchInfo? _failure;
    /// <summary>
    /// Set by CoreModule; turns on ApplicationPaths creation in CompleteCollection.
    /// </summary>
    public bool UseApplicationPaths { get; set; }

    /// <summary>
    /// One instance per builder, kept in Properties under its own type so every extension method
    /// shares it.
    /// </summary>
    public static ModuleComposition GetOrCreate(IHostApplicationBuilder builder)
    {
        if (!builder.Properties.TryGetValue(typeof(ModuleComposition), out var value))
        {
            value = new ModuleComposition();
            builder.Properties.Add(typeof(ModuleComposition), value);
        }
        return (ModuleComposition)value;
    }

    public void Add<TModule>(IHostApplicationBuilder builder)
        where TModule : class, IIxvidorModule, new()
    {
        ThrowIfUnavailable();
        try
        {
            ThrowIfCollectionClosed();
            var moduleType = typeof(TModule);
            if (_declared.Contains(moduleType))
            {
                return;
            }
            // A type on the path but not yet declared is still configuring, so reaching it again
            // is a cycle. Example: if A adds B and B adds A, the path is [A, B] and the message
            // reads A -> B -> A.
            if (_path.Contains(moduleType))
            {
                throw new InvalidOperationException(
                    "A module dependency cycle was detected: " +
                    string.Join(" -> ", _path.Append(moduleType).Select(item => item.Name)));
            }

            _path.Add(moduleType);
            try
            {
                var module = Activator.CreateInstance<TModule>();
                // Each ThrowIfFailed rethrows a failure recorded by a nested call, even if the
                // module code caught the exception.
                ThrowIfFailed();

                var builderContext = new ModuleBuilder(builder);
                if (module is IGeneratedModule generatedModule)
                {
                    generatedModule.ConfigureGeneratedModule(builderContext);
                    ThrowIfFailed();
                }
                // Nested AddModule calls made from these callbacks recurse into this method.
                module.ConfigureModule(builderContext);
                ThrowIfFailed();
                // Recorded only after configuration returns, so dependencies added during it land
                // in _modules first.
                _declared.Add(moduleType);
                _modules.Add((new ModuleContext(builder, moduleType), module));
            }
            finally
            {
                // Runs on failure too, keeping the path matched to the call stack.
                _path.RemoveAt(_path.Count - 1);
            }
        }
        catch (Exception error)
        {
            // An inner failure reaches an outer Add here; Fail then rethrows the first failure
            // without cleaning up again.
            Fail(builder, error);
        }
    }

    public void AddApplicationServices(
        IHostApplicationBuilder builder,
        Action<IHostApplicationBuilder> configure,
        bool postConfigure = false)
    {
        ThrowIfUnavailable();
        try
        {
            ThrowIfCollectionClosed();
            ArgumentNullException.ThrowIfNull(configure);
            (postConfigure ? _applicationPostServices : _applicationServices).Add(configure);
        }
        catch (Exception error)
        {
            Fail(builder, error);
        }
    }
    public void ThrowIfUnavailable()
    {
        if (_state == BuildState.Failed)
        {
            throw new InvalidOperationException("The builder has failed and cannot be reused.", _failure?.SourceException);
        }
        if (_state == BuildState.Building)
        {
            throw new InvalidOperationException("The host is being built. Ixvidor entry points cannot be reentered.");
        }
        if (_state == BuildState.Built)
        {
            throw new InvalidOperationException("The host has already been built. The builder cannot be reused.");
        }
    }

    public void BeginBuild()
    {
        // A non-empty path means a module is still configuring; any state other than Collecting
        // means a build has already started.
        if (_state != BuildState.Collecting || _path.Count != 0)
        {
            throw new InvalidOperationException(
                "BuildIxvidorHostAsync cannot be called from a module or configuration callback, or during preloading.");
        }

        _state = BuildState.ConfiguringHost;
    }

    public void ThrowIfCollectionClosed()
    {
        // ConfiguringHost stays open so the build's configure callback can still declare modules
        // and settings.
        if (_state is not BuildState.Collecting and not BuildState.ConfiguringHost)
        {
            throw new InvalidOperationException("Module and settings declarations are closed before preloading and service configuration.");
        }
    }

    public void ConfigurePaths(string? applicationId, string? rootDirectory)
    {
        // Null keeps the earlier value. Example: ("App", null) followed by (null, "/srv/app")
        // gives ID App with root /srv/app.
        _applicationId = applicationId ?? _applicationId;
        _rootDirectory = rootDirectory ?? _rootDirectory;
    }

    public ApplicationPaths? CompleteCollection(IHostApplicationBuilder builder)
    {
        // Closes collection first, even when paths are not used.
        _state = BuildState.Preloading;
        if (!UseApplicationPaths)
        {
            return null;
        }
        // An ApplicationPaths registered manually before this point is rejected.
        if (FindPaths(builder.Services) is not null)
        {
            throw new InvalidOperationException("ApplicationPaths is created by Core. Use ConfigureApplicationPaths before preloading.");
        }
        // Falls back to the environment's application name; the constructor's ID and root checks
        // apply here.
        var paths = new ApplicationPaths(_applicationId ?? builder.Environment.ApplicationName, _rootDirectory);
        builder.Services.AddSingleton(paths);
        return paths;
    }

    public static void ValidatePaths(IServiceCollection services, ApplicationPaths? paths)
    {
        if (paths is null)
        {
            return;
        }
        var registrations = services.Where(item => !item.IsKeyedService && item.ServiceType == typeof(ApplicationPaths)).ToArray();
        // Exactly one non-keyed registration must remain, and it must be the same instance created
        // in CompleteCollection, compared by reference.
        if (registrations.Length != 1 || registrations[0].ImplementationInstance != paths)
        {
            throw new InvalidOperationException("ApplicationPaths cannot be replaced or registered more than once after configuration collection has ended.");
        }
    }
    private static ServiceDescriptor? FindPaths(IServiceCollection services)
    {
        return services.LastOrDefault(item => !item.IsKeyedService && item.ServiceType == typeof(ApplicationPaths));
    }

    public void ConfigureServices(IHostApplicationBuilder builder)
    {
        _state = BuildState.ConfiguringServices;
        // Modules run in dependency order, each one's generated services after its own
        // ConfigureServices; application callbacks follow in registration order.
        foreach (var (context, module) in _modules)
        {
            module.ConfigureServices(context);
            ThrowIfFailed();
            if (module is IGeneratedModule generatedModule)
            {
                generatedModule.ConfigureGeneratedServices(context);
                ThrowIfFailed();
            }
        }
        foreach (var configure in _applicationServices)
        {
            configure(builder);
            ThrowIfFailed();
        }
    }

    public void CompleteServices(IHostApplicationBuilder builder)
    {
        _state = BuildState.PostConfiguring;
        foreach (var (context, module) in _modules)
        {
            module.PostConfigureServices(context);
            ThrowIfFailed();
        }
        foreach (var configure in _applicationPostServices)
        {
            configure(builder);
            ThrowIfFailed();
        }

        // Unlike the path checks, this also counts keyed registrations.
        if (builder.Services.Any(service => service.ServiceType == typeof(ModuleCatalog)))
        {
            throw new InvalidOperationException("ModuleCatalog is registered by Core and cannot be registered manually.");
        }
        builder.Services.AddSingleton(new ModuleCatalog(_modules.Select(item => item.Context.ModuleType)));
    }

    public void BeginNativeBuild()
    {
        _state = BuildState.Building;
    }

    public void CompleteBuild()
    {
        _state = BuildState.Built;
        // Releases module instances and callbacks; _declared is kept.
        _modules.Clear();
        _applicationServices.Clear();
        _applicationPostServices.Clear();
    }

    public void ThrowIfFailed()
    {
        _failure?.Throw();
    }

    [DoesNotReturn]
    public void Fail(IHostApplicationBuilder builder, Exception error)
    {
        // Only the first failure runs cleanup.
        if (TryBeginFailure(error))
        {
            try
            {
                (builder.Configuration as IDisposable)?.Dispose();
            }
            catch (Exception cleanup)
            {
                RecordCleanupFailure(cleanup);
            }
        }

        // Rethrows the first failure, or its aggregate with a cleanup error, with the original
        // stack; this is not necessarily the error passed in.
        _failure!.Throw();
    }

    public async ValueTask FailAsync(Exception error, Func<ValueTask> cleanup)
    {
        if (TryBeginFailure(error))
        {
            try
            {
                // The caller's delegate replaces disposing the configuration.
                await cleanup();
            }
            catch (Exception cleanupError)
            {
                RecordCleanupFailure(cleanupError);
            }
        }

        _failure!.Throw();
    }

    private bool TryBeginFailure(Exception error)
    {
        if (_failure is not null)
        {
            return false;
        }

        _state = BuildState.Failed;
        _failure = ExceptionDispatchInfo.Capture(error);
        _modules.Clear();
        _applicationServices.Clear();
        _applicationPostServices.Clear();
        return true;
    }

    private void RecordCleanupFailure(Exception error)
    {
        // Wraps both the original error and the cleanup error so neither is lost.
        _failure = ExceptionDispatchInfo.Capture(
            new AggregateException("Host construction and cleanup both failed.", _failure!.SourceException, error));
    }
}
