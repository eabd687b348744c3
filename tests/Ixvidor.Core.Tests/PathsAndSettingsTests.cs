/*
 * Covers ApplicationPaths creation and settings preloading on a real HostApplicationBuilder. Each
 * test roots the application in its own temporary folder and writes the settings file there.
 */
using Confio;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Ixvidor.Core.Tests;

public sealed class PathsAndSettingsTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder, and Dispose
    /// deletes it along with any settings and key file written there.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("ixvidor-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// The section and the configuration prefix come from Type.Name, which for this nested class is
    /// just GreetingSettings. Count defaults to 0, so reading 3 shows the file was bound.
    /// </summary>
    public sealed class GreetingSettings : ISettingsContext
    {
        public string Greeting { get; set; } = "Hi";

        public int Count { get; set; }
    }

    /// <summary>
    /// Logs the greeting its ConfigureServices reads from configuration.
    /// </summary>
    public sealed class ReadingModule : IxvidorModule
    {
        /// <summary>
        /// The value must already be in configuration when module services are configured, so the
        /// log records whether the settings were preloaded.
        /// </summary>
        public override void ConfigureServices(ModuleContext context) =>
            ModuleTests.Log(context.HostBuilder).Add(context.Configuration["GreetingSettings:Greeting"]!);
    }

    private string WriteSettings(string relativePath)
    {
        var path = Path.Combine(_root, "config", relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, """{ "GreetingSettings": { "Greeting": "Hello", "Count": 3 } }""");
        return path;
    }

    private async Task<(GreetingSettings Settings, List<string> Log)> BuildAsync(
        string? path = null,
        Action<ConfigurationFileOptions>? configure = null)
    {
        var builder = Host.CreateApplicationBuilder();
        var settings = new GreetingSettings();
        // A null path selects the default file, which the tests place at
        // ROOT/config/settings.json.
        builder.ConfigureApplicationPaths("App", _root).ConfigureSettings(path, configure).AddModule<ReadingModule>();
        // The test expects settings added after the module to still be loaded before its services
        // are configured.
        builder.AddSettings(settings);
        using var host = await builder.BuildIxvidorHostAsync();
        return (settings, ModuleTests.Log(builder));
    }

    [Fact]
    public async Task Paths_give_one_singleton_under_the_root()
    {
        var builder = Host.CreateApplicationBuilder();
        builder.ConfigureApplicationPaths("App", _root);

        using var host = await builder.BuildIxvidorHostAsync();

        var paths = host.Services.GetRequiredService<ApplicationPaths>();
        Assert.Same(paths, host.Services.GetRequiredService<ApplicationPaths>());
        Assert.Equal(("App", _root), (paths.ApplicationId, paths.RootDirectory));
        Assert.Equal(
            [Path.Combine(_root, "config"), Path.Combine(_root, "data"), Path.Combine(_root, "logs")],
            [paths.ConfigurationDirectory, paths.DataDirectory, paths.LogDirectory]);
    }

    [Fact]
    public async Task Invalid_paths_and_hand_registered_paths_fail_the_build()
    {
        // Each case is expected to fail at build time rather than at configuration. The first id
        // holds a slash and the second root is not absolute.
        foreach (var (id, root) in new[] { ("a/b", _root), ("App", "relative") })
        {
            var invalid = Host.CreateApplicationBuilder();
            invalid.ConfigureApplicationPaths(id, root);
            await Assert.ThrowsAsync<ArgumentException>(() => invalid.BuildIxvidorHostAsync());
        }

        var builder = Host.CreateApplicationBuilder();
        // A hand-registered ApplicationPaths alongside ConfigureApplicationPaths is expected to
        // fail the build with a message naming the type.
        builder.Services.AddSingleton(new ApplicationPaths("App", _root));
        builder.ConfigureApplicationPaths("App", _root);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => builder.BuildIxvidorHostAsync());
        Assert.Contains("ApplicationPaths", error.Message);
    }

    [Fact]
    public async Task Settings_load_from_the_configuration_folder_before_module_services()
    {
        WriteSettings("settings.json");

        var (settings, log) = await BuildAsync();

        Assert.Equal(("Hello", 3), (settings.Greeting, settings.Count));
        // The log holds Hello, not the default Hi, so ReadingModule saw the file's value.
        Assert.Equal(["Hello"], log);
    }

    [Fact]
    public async Task A_relative_settings_path_resolves_under_the_configuration_folder()
    {
        WriteSettings(Path.Combine("custom", "app.json"));

        // The relative path resolves to ROOT/config/custom/app.json.
        var (settings, _) = await BuildAsync(Path.Combine("custom", "app.json"));

        Assert.Equal("Hello", settings.Greeting);
    }

    [Fact]
    public async Task Protecting_on_load_rewrites_the_file_and_a_second_build_reads_it_back()
    {
        var path = WriteSettings("settings.json");

        // No key or protector is given here, yet the test expects the file to be protected anyway
        // and ROOT/data/settings.key to be created.
        await BuildAsync(configure: options => options.ProtectPlaintextOnLoad = true);

        // The rewritten file is base64 text, so the word Hello no longer appears in it.
        Assert.DoesNotContain("Hello", File.ReadAllText(path));
        Assert.True(File.Exists(Path.Combine(_root, "data", "settings.key")));
        // This second build leaves protection off. The content no longer starts with '{', so it is
        // decoded from base64 and decrypted with the stored key.
        var (settings, log) = await BuildAsync();
        Assert.Equal(("Hello", 3), (settings.Greeting, settings.Count));
        Assert.Equal(["Hello"], log);
    }

    [Fact]
    public void A_blank_settings_path_is_rejected()
    {
        // A whitespace-only path is rejected by ConfigureSettings itself, before any build.
        Assert.Throws<ArgumentException>(() => Host.CreateApplicationBuilder().ConfigureSettings(" "));
    }
}
