namespace Ixvidor.Core;

/// <summary>
/// Registers the decorated implementation class as a scoped service.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
public sealed class ScopedAttribute : Attribute
{
    /// <summary>
    /// Specifies the module that publishes the service descriptor.
    /// </summary>
    public Type? Module { get; set; }
}

/// <summary>
/// Registers the decorated implementation class as a scoped service of the given service type.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
public sealed class ScopedAttribute<
    [System.Diagnostics.CodeAnalysis.DynamicallyAccessedMembers(System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicConstructors | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.NonPublicConstructors)] TService> : Attribute
    where TService : class
{
    /// <summary>
    /// Specifies the module that publishes the service descriptor.
    /// </summary>
    public Type? Module { get; set; }
}

/// <summary>
/// Registers the decorated implementation class as a singleton service.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
public sealed class SingletonAttribute : Attribute
{
    /// <summary>
    /// Specifies the module that publishes the service descriptor.
    /// </summary>
    public Type? Module { get; set; }
}

/// <summary>
/// Registers the decorated implementation class as a singleton service of the given service type.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
public sealed class SingletonAttribute<
    [System.Diagnostics.CodeAnalysis.DynamicallyAccessedMembers(System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicConstructors | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.NonPublicConstructors)] TService> : Attribute
    where TService : class
{
    /// <summary>
    /// Specifies the module that publishes the service descriptor.
    /// </summary>
    public Type? Module { get; set; }
}

/// <summary>
/// Registers the decorated implementation class as a transient service.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
public sealed class TransientAttribute : Attribute
{
    /// <summary>
    /// Specifies the module that publishes the service descriptor.
    /// </summary>
    public Type? Module { get; set; }
}

/// <summary>
/// Registers the decorated implementation class as a transient service of the given service type.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
public sealed class TransientAttribute<
    [System.Diagnostics.CodeAnalysis.DynamicallyAccessedMembers(System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicConstructors | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.NonPublicConstructors)] TService> : Attribute
    where TService : class
{
    /// <summary>
    /// Specifies the module that publishes the service descriptor.
    /// </summary>
    public Type? Module { get; set; }
}

/// <summary>
/// Specifies modules that must be added before the decorated module's declarations are collected.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
public sealed class DependsOnAttribute(params Type[] moduleTypes) : Attribute
{
    /// <summary>
    /// Gets the declared dependencies.
    /// </summary>
    public Type[] ModuleTypes { get; } = moduleTypes;
}
