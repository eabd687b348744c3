/*
 * Queues settings contexts and settings file options on the builder for the preloading step during
 * host construction. Both methods check for reuse first; any later error marks the builder failed
 * and is rethrown.
 */
using Microsoft.Extensions.Hosting;

namespace Ixvidor.Core;

/// <summary>
/// Registers settings contexts and settings file options on a host builder.
/// </summary>
public static class SettingsExtensions
{
    /// <summary>
    /// Adds the core module and registers a settings context to be preloaded before module services.
    /// </summary>
    public static IHostApplicationBuilder AddSettings(this IHostApplicationBuilder builder, Confio.ISettingsContext context)
    {
        ArgumentNullException.ThrowIfNull(builder);
        var composition = Internal.ModuleComposition.GetOrCreate(builder);
        composition.ThrowIfUnavailable();
        try
        {
            composition.ThrowIfCollectionClosed();
            // Checked inside the try, so a null context fails the builder rather than only this
            // call.
            ArgumentNullException.ThrowIfNull(context);
            // Settings imply CoreModule, so an ApplicationPaths instance exists and is handed to
            // preloading.
            builder.AddModule<CoreModule>();
            Internal.SettingsRegistration.GetOrCreate(builder).Contexts.Add(context);
            return builder;
        }
        catch (Exception error)
        {
            composition.Fail(builder, error);
            throw;
        }
    }

    /// <summary>
    /// Sets the settings file path and file options used when settings are preloaded.
    /// </summary>
    public static IHostApplicationBuilder ConfigureSettings(
        this IHostApplicationBuilder builder,
        string? path = null,
        Action<Confio.ConfigurationFileOptions>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(builder);
        var composition = Internal.ModuleComposition.GetOrCreate(builder);
        composition.ThrowIfUnavailable();
        try
        {
            composition.ThrowIfCollectionClosed();
            if (path is not null)
            {
                // Null means no path is given, while an empty or blank path is rejected.
                ArgumentException.ThrowIfNullOrWhiteSpace(path);
            }
            Internal.SettingsRegistration.GetOrCreate(builder).Configure(path, configure);
            return builder;
        }
        catch (Exception error)
        {
            composition.Fail(builder, error);
            throw;
        }
    }
}
