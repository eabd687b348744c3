/*
 * Declares the contracts a module implements: a hidden one for generated setup and a public one
 * for module and service configuration.
 */
using System.ComponentModel;

namespace Ixvidor.Core;

/// <summary>
/// The attribute hides this from editor completion lists.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public interface IGeneratedModule
{
    void ConfigureGeneratedModule(ModuleBuilder builder);
    void ConfigureGeneratedServices(ModuleContext context);
}

/// <summary>
/// Application module that can contribute service registrations.
/// </summary>
public interface IIxvidorModule
{
    void ConfigureModule(ModuleBuilder builder);

    void ConfigureServices(ModuleContext context);

    /// <summary>
    /// Runs after every module has registered its services.
    /// </summary>
    void PostConfigureServices(ModuleContext context);
}
