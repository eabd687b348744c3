/*
 * Stand-in for the Confio settings library, which no registry serves here. Holds the options that
 * tell AddConfigurationFileAsync how a settings file is read and protected.
 */
using System.Text;

namespace Confio;

/// <summary>
/// The formats a settings file can be written in.
/// </summary>
public enum ConfigurationFormat
{
    Json,
}

/// <summary>
/// Chooses how a protected settings file is protected.
/// </summary>
public enum ConfigurationProtection
{
    /// <summary>
    /// Lets the platform decide; the caller supplies key material where the file is encrypted.
    /// </summary>
    PlatformAuto,
    /// <summary>
    /// Always encrypts the file with a key.
    /// </summary>
    FileEncryptionOnly,
}

/// <summary>
/// Protects and unprotects the bytes of a settings file.
/// </summary>
public interface IConfigurationProtector
{
    byte[] Protect(byte[] data);

    byte[] Unprotect(byte[] data);
}

/// <summary>
/// Describes how a settings file is read, decrypted and protected.
/// </summary>
public sealed class ConfigurationFileOptions
{
    /// <summary>
    /// Gets or sets the file format.
    /// </summary>
    public ConfigurationFormat Format { get; set; }
    /// <summary>
    /// Gets or sets the text encoding of the file.
    /// </summary>
    public Encoding Encoding { get; set; } = Encoding.UTF8;
    /// <summary>
    /// Gets or sets how the file is protected.
    /// </summary>
    public ConfigurationProtection Protection { get; set; }
    /// <summary>
    /// Gets or sets the AES key used when no protector is given.
    /// </summary>
    public byte[]? EncryptionKey { get; set; }
    /// <summary>
    /// Gets or sets the file holding the AES key used when neither a protector nor a key is given.
    /// </summary>
    public string? KeyFilePath { get; set; }
    /// <summary>
    /// Gets or sets whether a plain file is rewritten protected once it has been read.
    /// </summary>
    public bool ProtectPlaintextOnLoad { get; set; }
    /// <summary>
    /// Gets or sets the protector that takes precedence over any key.
    /// </summary>
    public IConfigurationProtector? Protector { get; set; }
}
