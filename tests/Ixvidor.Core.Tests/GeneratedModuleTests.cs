/*
 * Covers what the source generator writes for the partial modules declared here: [DependsOn]
 * dependencies and the registrations made by the service attributes.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Ixvidor.Core.Tests;

public sealed partial class GeneratedModuleTests
{
    [DependsOn(typeof(ModuleTests.Leaf))]
    public sealed partial class DependentModule : IxvidorModule;

    public sealed partial class LifetimeModule : IxvidorModule;

    /// <summary>
    /// Module is named because two partial modules are declared here, and the generator reports
    /// IXV001 for a service attribute without Module unless exactly one partial module exists.
    /// </summary>
    [Singleton(Module = typeof(DependentModule))]
    public sealed class DependentService;

    public interface IGreeter;

    /// <summary>
    /// Both forms on one class give two AddSingleton lines in LifetimeModule's generated
    /// ConfigureGeneratedServices. The non-generic one registers Greeter as itself, and the generic
    /// one registers it as IGreeter. They are separate singletons, so the two need not be the same
    /// instance, and the test checks only the type.
    /// </summary>
    [Singleton(Module = typeof(LifetimeModule))]
    [Singleton<IGreeter>(Module = typeof(LifetimeModule))]
    public sealed class Greeter : IGreeter;

    [Scoped(Module = typeof(LifetimeModule))]
    public sealed class ScopedService;

    [Transient(Module = typeof(LifetimeModule))]
    public sealed class TransientService;

    [Fact]
    public async Task DependsOn_adds_the_dependency_first_and_the_services_resolve()
    {
        var builder = Host.CreateApplicationBuilder();
        builder.AddModule<DependentModule>();

        using var host = await builder.BuildIxvidorHostAsync();

        // DependentModule's generated ConfigureGeneratedModule calls AddModule<Leaf>, and the
        // expected catalog lists Leaf before the module that depends on it.
        Assert.Equal([typeof(ModuleTests.Leaf), typeof(DependentModule)], host.Services.GetRequiredService<ModuleCatalog>().Modules);
        Assert.NotNull(host.Services.GetService<DependentService>());
    }

    [Fact]
    public async Task Service_attributes_register_with_their_lifetimes_and_service_types()
    {
        var builder = Host.CreateApplicationBuilder();
        builder.AddModule<LifetimeModule>();

        using var host = await builder.BuildIxvidorHostAsync();

        using var first = host.Services.CreateScope();
        using var second = host.Services.CreateScope();
        // Resolving from two different scopes gives the same Greeter, as a singleton should.
        Assert.Same(first.ServiceProvider.GetRequiredService<Greeter>(), second.ServiceProvider.GetRequiredService<Greeter>());
        Assert.IsType<Greeter>(host.Services.GetRequiredService<IGreeter>());
        // A scoped service is one instance within a scope and a different one in another scope.
        Assert.Same(first.ServiceProvider.GetRequiredService<ScopedService>(), first.ServiceProvider.GetRequiredService<ScopedService>());
        Assert.NotSame(first.ServiceProvider.GetRequiredService<ScopedService>(), second.ServiceProvider.GetRequiredService<ScopedService>());
        // A transient is built anew on every resolution, even from the root provider.
        Assert.NotSame(host.Services.GetRequiredService<TransientService>(), host.Services.GetRequiredService<TransientService>());
    }
}
