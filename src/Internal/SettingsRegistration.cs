/*
 * Collects settings contexts, a file path and file options in the host builder's property bag,
 * then loads those contexts from one configuration file during startup. GetOrCreate keeps one
 * instance per builder under its own type key, and Configure may be called repeatedly to refine
 * the path and options. PreloadAsync takes the instance out of the bag before loading, so loading
 * runs at most once per builder and does nothing if no instance was stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Confio;
using Microsoft.Extensions.Hosting;

namespace Ixvidor.Core.Internal;

internal sealed class SettingsRegistration
{
    public List<ISettingsContext> Contexts { get; } = [];

    private string? _path;
    private ConfigurationFileOptions _options = new();

    public static async Task PreloadAsync(
        IHostApplicationBuilder builder,
        ApplicationPaths paths,
        CancellationToken cancellationToken)
    {
        // 移除 SettingsRegistration，这样 Ixvidor 自动接管的话，这个步骤就只执行一次。即使缺少了 SettingsRegistration 的配置，也会被忽略。
        if (!builder.Properties.Remove(typeof(SettingsRegistration), out var builderProperty))
        {
            return;
        }

        var registration = (SettingsRegistration)builderProperty;

        // If no contexts were added, the file is not read at all.
        if (registration.Contexts.Count > 0)
        {
            await registration.LoadAsync(builder, paths, cancellationToken);
        }
    }

    public static SettingsRegistration GetOrCreate(IHostApplicationBuilder builder)
    {
        if (!builder.Properties.TryGetValue(typeof(SettingsRegistration), out var builderProperty))
        {
            builderProperty = new SettingsRegistration();
            builder.Properties.Add(typeof(SettingsRegistration), builderProperty);
        }

        return (SettingsRegistration)builderProperty;
    }

    public void Configure(string? path, Action<ConfigurationFileOptions>? configure)
    {
        // A null path keeps whatever an earlier call set, so a call can change only the options.
        _path = path ?? _path;
        if (configure is null)
        {
            return;
        }

        configure(_options);
        ArgumentNullException.ThrowIfNull(_options.Encoding, nameof(_options.Encoding));
        // The stored options are rebuilt with a cloned encoding and a copied key array, so later
        // changes to the objects the caller passed in don't reach loading.
        _options = new ConfigurationFileOptions
        {
            Format = _options.Format,
            Encoding = (System.Text.Encoding)_options.Encoding.Clone(),
            Protection = _options.Protection,
            EncryptionKey = _options.EncryptionKey?.ToArray(),
            KeyFilePath = _options.KeyFilePath,
            ProtectPlaintextOnLoad = _options.ProtectPlaintextOnLoad,
            Protector = _options.Protector,
        };
    }

    private Task LoadAsync(
        IHostApplicationBuilder builder,
        ApplicationPaths paths,
        CancellationToken cancellationToken)
    {
        var hasExplicitKeyMaterial = _options.Protector is not null
            || _options.EncryptionKey is not null
            || _options.KeyFilePath is not null;
        var usesEncryption = _options.Protection is ConfigurationProtection.FileEncryptionOnly
            || (_options.Protection is ConfigurationProtection.PlatformAuto && !OperatingSystem.IsWindows());
        // For example, PlatformAuto on Linux with no protector, key or key file gets
        // DataDirectory/settings.key, while on Windows it gets none.
        if (!hasExplicitKeyMaterial && usesEncryption)
        {
            _options.KeyFilePath = System.IO.Path.Combine(paths.DataDirectory, "settings.key");
        }

        // A relative or missing path resolves under ConfigurationDirectory, so null becomes
        // ConfigurationDirectory/settings.json, and an absolute path is kept as it is.
        var resolvedPath = System.IO.Path.GetFullPath(_path ?? "settings.json", paths.ConfigurationDirectory);
        return builder.AddConfigurationFileAsync(Contexts, resolvedPath, _options, cancellationToken);
    }
}
