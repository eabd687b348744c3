/*
 * Computes per-user directory paths from an application ID and an optional absolute root, and lets
 * a host builder choose those values. ConfigureApplicationPaths records the ID and root on the
 * shared composition and adds CoreModule, which makes host construction create a single
 * ApplicationPaths from them. Only paths are computed; no directory is created here.
 */
using Microsoft.Extensions.Hosting;

namespace Ixvidor.Core;

/// <summary>
/// Describes the per-user directories used by the application.
/// </summary>
public sealed class ApplicationPaths
{
    /// <summary>
    /// Path separators and the characters Windows forbids in file names; an ID containing any of
    /// them is rejected.
    /// </summary>
    private static readonly char[] InvalidIdCharacters = ['/', '\\', ':', '*', '?', '"', '<', '>', '|'];

    /// <summary>
    /// Creates the paths for the given application ID, optionally rooted at an absolute directory.
    /// </summary>
    public ApplicationPaths(string applicationId, string? rootDirectory = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationId);
        // Trailing dots and spaces are refused because Windows drops them from names, and "." or
        // ".." would name the current or parent folder instead of a new one.
        if (applicationId is "." or ".."
            || applicationId.IndexOfAny(InvalidIdCharacters) >= 0
            || applicationId.Any(char.IsControl)
            || applicationId.EndsWith('.')
            || applicationId.EndsWith(' '))
        {
            throw new ArgumentException(
                "The application ID must be a single directory name that is valid on all supported desktop platforms.",
                nameof(applicationId));
        }
        ApplicationId = applicationId;

        // A relative root would depend on the working directory, so only fully qualified paths are
        // accepted.
        if (rootDirectory is not null && !Path.IsPathFullyQualified(rootDirectory))
        {
            throw new ArgumentException("The application root directory must be an absolute path.", nameof(rootDirectory));
        }

        // DoNotVerify returns the path without checking that it exists; an empty result only
        // matters when no root was given.
        var localData = Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.DoNotVerify);
        if (rootDirectory is null && string.IsNullOrWhiteSpace(localData))
        {
            throw new InvalidOperationException("The current user's local application data directory is unavailable.");
        }

        // A given root is used as is, without the ID appended. Otherwise the ID becomes a
        // subfolder: ID Notes with local data /home/u/.local/share gives root
        // /home/u/.local/share/Notes and configuration folder /home/u/.local/share/Notes/config.
        RootDirectory = Path.GetFullPath(rootDirectory ?? Path.Combine(localData, applicationId));
        ConfigurationDirectory = Path.Combine(RootDirectory, "config");
        DataDirectory = Path.Combine(RootDirectory, "data");
        LogDirectory = Path.Combine(RootDirectory, "logs");
    }

    /// <summary>
    /// Gets the application ID.
    /// </summary>
    public string ApplicationId { get; }
    /// <summary>
    /// Gets the application root directory.
    /// </summary>
    public string RootDirectory { get; }
    /// <summary>
    /// Gets the configuration directory.
    /// </summary>
    public string ConfigurationDirectory { get; }
    /// <summary>
    /// Gets the data directory.
    /// </summary>
    public string DataDirectory { get; }
    /// <summary>
    /// Gets the log directory.
    /// </summary>
    public string LogDirectory { get; }
}

/// <summary>
/// Configures the application paths created by <see cref="CoreModule"/>.
/// </summary>
public static class ApplicationPathsExtensions
{
    /// <summary>
    /// Adds the core module and sets the application ID and root directory used for the application paths.
    /// </summary>
    public static IHostApplicationBuilder ConfigureApplicationPaths(
        this IHostApplicationBuilder builder,
        string? applicationId = null,
        string? rootDirectory = null)
    {
        ArgumentNullException.ThrowIfNull(builder);
        var composition = Internal.ModuleComposition.GetOrCreate(builder);
        // Checked outside the try, so a reused or in-progress builder gets this error without its
        // failure handling running again.
        composition.ThrowIfUnavailable();
        try
        {
            // A call made after preloading has begun fails the whole builder.
            composition.ThrowIfCollectionClosed();
            builder.AddModule<CoreModule>();
            // The ID is not validated yet; an invalid one throws only when CompleteCollection
            // constructs ApplicationPaths. Null arguments keep values from earlier calls.
            composition.ConfigurePaths(applicationId, rootDirectory);
            return builder;
        }
        catch (Exception error)
        {
            composition.Fail(builder, error);
            throw;
        }
    }
}
