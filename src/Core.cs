/*
 * Public entry points for composing modules onto an IHostApplicationBuilder. The extension methods
 * and ModuleBuilder all forward to one ModuleComposition stored on the builder. That composition
 * records each module type once and runs its ConfigureModule, so nested AddModule calls record
 * dependencies first, and it queues application callbacks. BuildIxvidorHostAsync then passes each
 * ModuleContext to ConfigureServices and later to PostConfigureServices in recorded order, and
 * publishes that order as ModuleCatalog. An error in any of these calls marks the builder failed,
 * after which it cannot be used again.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Ixvidor.Core;

/// <summary>
/// Adds the core application services, including application paths.
/// </summary>
public sealed class CoreModule : IxvidorModule
{
    /// <inheritdoc />
    public override void ConfigureModule(ModuleBuilder builder)
    {
        // Makes CompleteCollection create and register one ApplicationPaths; adding CoreModule a
        // second time is skipped because it is already declared.
        Internal.ModuleComposition.GetOrCreate(builder.HostBuilder).UseApplicationPaths = true;
    }
}

/// <summary>
/// Defines synchronous configuration while module declarations are collected.
/// </summary>
public sealed class ModuleBuilder
{
    internal ModuleBuilder(IHostApplicationBuilder hostBuilder)
    {
        HostBuilder = hostBuilder;
    }

    internal IHostApplicationBuilder HostBuilder { get; }

    /// <summary>
    /// Adds a declarative module and any modules it depends on.
    /// </summary>
    public ModuleBuilder AddModule<TModule>()
        where TModule : class, IIxvidorModule, new()
    {
        // Recurses into the composition while the calling module is still configuring, so the
        // dependency is recorded ahead of it, and a path leading back to the caller is reported as
        // a cycle.
        HostBuilder.AddModule<TModule>();
        return this;
    }

    /// <summary>
    /// Registers a settings context whose loaded properties populate the configuration manager before module services.
    /// </summary>
    public ModuleBuilder AddSettings(Confio.ISettingsContext context)
    {
        // Goes through the same checks as the host-level AddSettings, so a call after collection
        // has closed fails the whole builder.
        HostBuilder.AddSettings(context);
        return this;
    }
}

/// <summary>
/// Contains the unique modules accepted into a built host, sorted so that dependencies appear first.
/// </summary>
public sealed class ModuleCatalog
{
    internal ModuleCatalog(IEnumerable<Type> modules)
    {
        // ToArray copies eagerly, so the catalog keeps its modules after the composition clears
        // its own list once the build completes.
        Modules = Array.AsReadOnly(modules.ToArray());
    }

    /// <summary>
    /// Gets the ordered module types.
    /// </summary>
    public IReadOnlyList<Type> Modules { get; }
}

/// <summary>
/// Provides the builder, services, configuration, and environment while declarations are being collected and services are configured.
/// </summary>
public sealed class ModuleContext
{
    /// <summary>
    /// Created once for each accepted module and passed to both its ConfigureServices and its
    /// PostConfigureServices.
    /// </summary>
    internal ModuleContext(IHostApplicationBuilder hostBuilder, Type moduleType)
    {
        HostBuilder = hostBuilder;
        ModuleType = moduleType;
    }

    /// <summary>
    /// Gets the declared module type.
    /// </summary>
    public Type ModuleType { get; }
    /// <summary>
    /// Gets the host builder being composed.
    /// </summary>
    public IHostApplicationBuilder HostBuilder { get; }
    /// <summary>
    /// Gets the host service collection.
    /// </summary>
    public IServiceCollection Services => HostBuilder.Services;
    /// <summary>
    /// Gets the active application configuration collection.
    /// </summary>
    public Microsoft.Extensions.Configuration.IConfigurationManager Configuration => HostBuilder.Configuration;
    /// <summary>
    /// Gets the host environment.
    /// </summary>
    public IHostEnvironment Environment => HostBuilder.Environment;
    /// <summary>
    /// Gets the host logging builder.
    /// </summary>
    public ILoggingBuilder Logging => HostBuilder.Logging;
}

/// <summary>
/// Provides extension methods for composing modules on a host builder.
/// </summary>
public static class ModuleExtensions
{
    /// <summary>
    /// Adds a module and any modules named by its dependency declarations.
    /// </summary>
    /// <remarks>This method can be called during host-builder construction or from module declaration callbacks before host construction begins.</remarks>
    public static IHostApplicationBuilder AddModule<TModule>(this IHostApplicationBuilder builder)
        where TModule : class, IIxvidorModule, new()
    {
        ArgumentNullException.ThrowIfNull(builder);
        // Every entry point on one builder shares the composition kept in its Properties; an error
        // here marks the builder failed and is rethrown.
        Internal.ModuleComposition.GetOrCreate(builder).Add<TModule>(builder);
        return builder;
    }

    /// <summary>
    /// Adds a callback executed after every module's services have been configured.
    /// </summary>
    public static IHostApplicationBuilder ConfigureApplicationServices(
        this IHostApplicationBuilder builder,
        Action<IHostApplicationBuilder> configure)
    {
        ArgumentNullException.ThrowIfNull(builder);
        // Queued callbacks run in registration order after every module's ConfigureServices; they
        // can only be added before preloading starts.
        Internal.ModuleComposition.GetOrCreate(builder).AddApplicationServices(builder, configure);
        return builder;
    }

    /// <summary>
    /// Adds a callback executed once every module's declarations and post-configuration hook have completed.
    /// </summary>
    public static IHostApplicationBuilder PostConfigureApplicationServices(
        this IHostApplicationBuilder builder,
        Action<IHostApplicationBuilder> configure)
    {
        ArgumentNullException.ThrowIfNull(builder);
        // Runs after every module's PostConfigureServices and before ModuleCatalog is registered,
        // so a catalog registered here is rejected.
        Internal.ModuleComposition.GetOrCreate(builder).AddApplicationServices(builder, configure, postConfigure: true);
        return builder;
    }

    /// <summary>Runs declaration collection and asynchronous settings preloading before building the service provider.</summary>
    public static Task<IHost> BuildIxvidorHostAsync(
        this HostApplicationBuilder builder,
        Action<IHostApplicationBuilder>? configure = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(builder);
        // No cleanup delegate is passed, so a failed build disposes the builder's configuration;
        // reuse and reentry errors are thrown synchronously rather than through the returned task.
        return Internal.HostConstruction.BuildAsync(builder, configure, cancellationToken: cancellationToken);
    }
}

/// <summary>
/// Provides additive service declarations composed in dependency order.
/// </summary>
public abstract class IxvidorModule : IIxvidorModule
{
    /// <summary>
    /// Optional synchronous configuration performed before service collection.
    /// </summary>
    public virtual void ConfigureModule(ModuleBuilder builder)
    {
    }

    /// <summary>
    /// Optional service registration after all module declarations have been collected.
    /// </summary>
    public virtual void ConfigureServices(ModuleContext context)
    {
    }

    /// <summary>
    /// Optional registration that runs after all module services have been registered.
    /// </summary>
    public virtual void PostConfigureServices(ModuleContext context)
    {
    }
}
