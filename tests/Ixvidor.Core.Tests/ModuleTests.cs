/*
 * Covers module composition, application callbacks and the build's own guards on a real
 * HostApplicationBuilder. Modules write what they run into a list kept in the builder's
 * properties, so each test reads the order of its own build only.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Ixvidor.Core.Tests;

public sealed class ModuleTests
{
    /// <summary>
    /// Gets the run log kept on the builder.
    /// </summary>
    internal static List<string> Log(IHostApplicationBuilder builder)
    {
        // The list is keyed by the ModuleTests type in the builder's Properties. The first call on
        // a builder stores a new list and later calls return it, so every module of one build
        // appends to one log and a new builder starts empty.
        if (!builder.Properties.TryGetValue(typeof(ModuleTests), out var log))
        {
            builder.Properties[typeof(ModuleTests)] = log = new List<string>();
        }
        return (List<string>)log;
    }

    public abstract class LoggingModule : IxvidorModule
    {
        /// <summary>
        /// GetType().Name is the concrete subclass, so entries read like Leaf.Configure rather than
        /// LoggingModule.Configure.
        /// </summary>
        public override void ConfigureServices(ModuleContext context) => Log(context.HostBuilder).Add($"{GetType().Name}.Configure");

        public override void PostConfigureServices(ModuleContext context) => Log(context.HostBuilder).Add($"{GetType().Name}.Post");
    }

    public sealed class Leaf : LoggingModule;

    public sealed class Middle : LoggingModule
    {
        public override void ConfigureModule(ModuleBuilder builder) => builder.AddModule<Leaf>();
    }

    public sealed class Top : LoggingModule
    {
        /// <summary>
        /// Leaf arrives both directly and through Middle, and the test expects it to run only once.
        /// </summary>
        public override void ConfigureModule(ModuleBuilder builder) => builder.AddModule<Middle>().AddModule<Leaf>();
    }

    /// <summary>
    /// A and B add each other, forming a cycle.
    /// </summary>
    public sealed class A : IxvidorModule
    {
        public override void ConfigureModule(ModuleBuilder builder) => builder.AddModule<B>();
    }

    public sealed class B : IxvidorModule
    {
        public override void ConfigureModule(ModuleBuilder builder) => builder.AddModule<A>();
    }

    [Fact]
    public async Task Modules_run_once_each_in_dependency_order()
    {
        var builder = Host.CreateApplicationBuilder();
        // Leaf is added a third time at the top level. Tracing the calls, Top adds Middle, which
        // adds Leaf, so the expected order is Leaf, Middle, Top, with each repeat of Leaf dropped.
        builder.AddModule<Top>().AddModule<Leaf>();

        using var host = await builder.BuildIxvidorHostAsync();

        Assert.Equal([typeof(Leaf), typeof(Middle), typeof(Top)], host.Services.GetRequiredService<ModuleCatalog>().Modules);
        // Every ConfigureServices runs, in catalog order, before any PostConfigureServices.
        Assert.Equal(
            ["Leaf.Configure", "Middle.Configure", "Top.Configure", "Leaf.Post", "Middle.Post", "Top.Post"],
            Log(builder));
    }

    [Fact]
    public void A_dependency_cycle_fails_with_its_path()
    {
        var builder = Host.CreateApplicationBuilder();

        // The cycle is expected to throw from AddModule itself, before any build.
        var error = Assert.Throws<InvalidOperationException>(() => builder.AddModule<A>());

        Assert.EndsWith("A -> B -> A", error.Message);
    }

    [Fact]
    public async Task Application_callbacks_follow_the_modules_and_the_build_callback_may_add_a_module()
    {
        var builder = Host.CreateApplicationBuilder();
        builder.AddModule<Leaf>()
            .ConfigureApplicationServices(host => Log(host).Add("Application.Configure"))
            .PostConfigureApplicationServices(host => Log(host).Add("Application.Post"));

        // The build callback adds Middle after the builder's own modules, and its Leaf dependency
        // is already present, so the catalog gains only Middle.
        using var host = await builder.BuildIxvidorHostAsync(host => host.AddModule<Middle>());

        Assert.Equal([typeof(Leaf), typeof(Middle)], host.Services.GetRequiredService<ModuleCatalog>().Modules);
        // In each phase the application callback runs after all modules. It receives the host
        // builder, so Log(host) reads this same list.
        Assert.Equal(
            ["Leaf.Configure", "Middle.Configure", "Application.Configure", "Leaf.Post", "Middle.Post", "Application.Post"],
            Log(builder));
    }

    [Fact]
    public async Task A_hand_registered_catalog_fails_the_build_and_the_builder_refuses_reuse()
    {
        var builder = Host.CreateApplicationBuilder();
        // A hand-made ModuleCatalog registration is expected to fail the build with a message
        // naming the type.
        builder.Services.AddSingleton<ModuleCatalog>(_ => null!);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => builder.BuildIxvidorHostAsync());
        Assert.Contains("ModuleCatalog", error.Message);

        // After a failed build the builder refuses further calls and keeps the original error as
        // the inner exception.
        var reuse = Assert.Throws<InvalidOperationException>(() => builder.AddModule<Leaf>());
        Assert.Equal("The builder has failed and cannot be reused.", reuse.Message);
        Assert.Same(error, reuse.InnerException);
    }

    [Fact]
    public async Task A_built_builder_refuses_a_second_build()
    {
        var builder = Host.CreateApplicationBuilder();
        using var host = await builder.BuildIxvidorHostAsync();

        // The refusal is thrown by the call itself, not through the returned task.
        var error = Assert.Throws<InvalidOperationException>(() => { _ = builder.BuildIxvidorHostAsync(); });

        Assert.Contains("already been built", error.Message);
    }

    [Fact]
    public async Task A_cancelled_token_fails_the_build()
    {
        var builder = Host.CreateApplicationBuilder();

        // The token is cancelled before the build starts, and ThrowsAnyAsync also accepts derived
        // exceptions such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => builder.BuildIxvidorHostAsync(cancellationToken: new CancellationToken(canceled: true)));
    }
}
