/*
 * A short program that composes two modules onto a host the way an application would. The host's
 * command line gives --root DIR (the application root; absent, the per-user default) and
 * --protect true (protect a plain settings file once it is loaded). GreetingModule is partial, so
 * the generator adds ClockModule from its [DependsOn] and registers Greeter, whose attribute names
 * no Module. The settings come from ROOT/config/settings.json before any module's services are
 * configured. An error from the library ends the program with its message.
 */
using Confio;
using Ixvidor.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

try
{
    // CreateApplicationBuilder already reads the command line into configuration, so --root and
    // --protect arrive as the keys "root" and "protect".
    var builder = Host.CreateApplicationBuilder(args);
    builder.ConfigureApplicationPaths("IxvidorExample", builder.Configuration["root"]);
    var protect = builder.Configuration.GetValue<bool>("protect");
    builder.ConfigureSettings(configure: options => options.ProtectPlaintextOnLoad = protect);
    builder.AddModule<GreetingModule>();
    builder.ConfigureApplicationServices(_ => Console.WriteLine("Application services configured."));
    builder.PostConfigureApplicationServices(_ => Console.WriteLine("Application services post-configured."));

    using var host = await builder.BuildIxvidorHostAsync();

    Console.WriteLine("Modules: " + string.Join(" -> ", host.Services.GetRequiredService<ModuleCatalog>().Modules.Select(module => module.Name)));
    var paths = host.Services.GetRequiredService<ApplicationPaths>();
    Console.WriteLine($"Root: {paths.RootDirectory}");
    Console.WriteLine($"Config: {paths.ConfigurationDirectory}");
    Console.WriteLine($"Data: {paths.DataDirectory}");
    Console.WriteLine($"Logs: {paths.LogDirectory}");
    Console.WriteLine(host.Services.GetRequiredService<IGreeter>().Greet());
    return 0;
}
catch (Exception error)
{
    Console.Error.WriteLine(error.Message);
    return 1;
}

/// <summary>
/// The settings loaded from the settings file's GreetingSettings section.
/// </summary>
public sealed class GreetingSettings : ISettingsContext
{
    /// <summary>
    /// Gets or sets the greeting word.
    /// </summary>
    public string Greeting { get; set; } = "Hello";

    /// <summary>
    /// Gets or sets the name that is greeted.
    /// </summary>
    public string Name { get; set; } = "World";
}

/// <summary>
/// Registers the clock the greeter reads; a plain module, so the generator leaves it alone.
/// </summary>
public sealed class ClockModule : IxvidorModule
{
    /// <inheritdoc />
    public override void ConfigureServices(ModuleContext context)
    {
        context.Services.AddSingleton(TimeProvider.System);
    }
}

/// <summary>
/// Adds the greeting settings and, through the generator, ClockModule and Greeter.
/// </summary>
[DependsOn(typeof(ClockModule))]
public sealed partial class GreetingModule : IxvidorModule
{
    /// <inheritdoc />
    public override void ConfigureModule(ModuleBuilder builder)
    {
        builder.AddSettings(new GreetingSettings());
    }

    /// <inheritdoc />
    public override void ConfigureServices(ModuleContext context)
    {
        // The settings were preloaded into configuration before any module's services.
        Console.WriteLine($"GreetingModule sees the greeting '{context.Configuration["GreetingSettings:Greeting"]}'.");
    }
}

/// <summary>
/// Greets someone.
/// </summary>
public interface IGreeter
{
    /// <summary>
    /// Returns the greeting.
    /// </summary>
    string Greet();
}

/// <summary>
/// Builds the greeting from the loaded settings and the time.
/// </summary>
[Singleton<IGreeter>]
public sealed class Greeter(IConfiguration configuration, TimeProvider clock) : IGreeter
{
    /// <inheritdoc />
    public string Greet() =>
        $"{configuration["GreetingSettings:Greeting"]}, {configuration["GreetingSettings:Name"]}! It is {clock.GetUtcNow():HH:mm} UTC.";
}
