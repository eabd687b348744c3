/*
 * Stand-in for the Confio settings library, which no registry serves here. A settings context is a
 * plain class whose public settable properties are its settings.
 */
namespace Confio;

/// <summary>
/// Marks a class whose public settable properties are loaded from a configuration file.
/// </summary>
public interface ISettingsContext;
