/*
 * Stand-in for the Confio settings library, which no registry serves here. Loads settings contexts
 * from one JSON file, plain or protected, and publishes their values to the host configuration as
 * TypeName:PropertyName. A protected file holds base64 of bytes made by the options' protector, or
 * else of an AES-CBC encryption (IV first) with the options' key or the key read from the key file.
 */
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace Confio;

/// <summary>
/// Adds settings files to a host builder.
/// </summary>
public static class ConfigurationFileExtensions
{
    private const int KeySize = 32;

    /// <summary>
    /// Loads the contexts from the file at <paramref name="path"/>, when it exists, and adds their
    /// values to the builder's configuration.
    /// </summary>
    public static async Task AddConfigurationFileAsync(
        this IHostApplicationBuilder builder,
        IEnumerable<ISettingsContext> contexts,
        string path,
        ConfigurationFileOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(builder);
        ArgumentNullException.ThrowIfNull(contexts);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(options);

        // A missing file loads nothing; the contexts keep their defaults.
        if (File.Exists(path))
        {
            var content = await File.ReadAllTextAsync(path, options.Encoding, cancellationToken);
            var plain = content.TrimStart().StartsWith('{');
            var json = plain
                ? content
                : Encoding.UTF8.GetString(Transform(Convert.FromBase64String(content.Trim()), options, protect: false));
            var hasKeyMaterial = options.Protector is not null || options.EncryptionKey is not null || options.KeyFilePath is not null;
            if (plain && options.ProtectPlaintextOnLoad && hasKeyMaterial)
            {
                var protectedContent = Convert.ToBase64String(Transform(Encoding.UTF8.GetBytes(json), options, protect: true));
                await File.WriteAllTextAsync(path, protectedContent, options.Encoding, cancellationToken);
            }

            var file = new ConfigurationBuilder()
                .AddJsonStream(new MemoryStream(Encoding.UTF8.GetBytes(json)))
                .Build();
            foreach (var context in contexts)
            {
                file.GetSection(context.GetType().Name).Bind(context);
            }
        }

        var values = new Dictionary<string, string?>();
        foreach (var context in contexts)
        {
            var type = context.GetType();
            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.CanRead && property.GetIndexParameters().Length == 0)
                {
                    values[$"{type.Name}:{property.Name}"] = Convert.ToString(property.GetValue(context), CultureInfo.InvariantCulture);
                }
            }
        }
        builder.Configuration.AddInMemoryCollection(values);
    }

    private static byte[] Transform(byte[] data, ConfigurationFileOptions options, bool protect)
    {
        // The protector comes first, then the key, then the key file.
        if (options.Protector is { } protector)
        {
            return protect ? protector.Protect(data) : protector.Unprotect(data);
        }

        using var aes = Aes.Create();
        aes.Key = options.EncryptionKey ?? ReadKey(options.KeyFilePath, create: protect);
        if (protect)
        {
            aes.GenerateIV();
            return [.. aes.IV, .. aes.EncryptCbc(data, aes.IV)];
        }
        var ivLength = aes.BlockSize / 8;
        return aes.DecryptCbc(data.AsSpan(ivLength), data.AsSpan(0, ivLength));
    }

    private static byte[] ReadKey(string? keyFilePath, bool create)
    {
        if (keyFilePath is null)
        {
            throw new InvalidOperationException(
                "The settings file is protected, but no protector, encryption key or key file was given.");
        }
        if (File.Exists(keyFilePath))
        {
            return File.ReadAllBytes(keyFilePath);
        }
        // A key file is made only when a file is about to be protected with it.
        if (!create)
        {
            throw new InvalidOperationException($"The settings key file '{keyFilePath}' does not exist.");
        }
        var key = RandomNumberGenerator.GetBytes(KeySize);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(keyFilePath))!);
        File.WriteAllBytes(keyFilePath, key);
        return key;
    }
}
