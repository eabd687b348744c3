/*
 * Writes the IGeneratedModule half of each partial module in the project being compiled. A module
 * is a class declared partial that implements Ixvidor.Core.IIxvidorModule. Its [DependsOn]
 * attributes become AddModule calls in ConfigureGeneratedModule, and every [Singleton], [Scoped]
 * or [Transient] attribute whose Module names it becomes one registration in
 * ConfigureGeneratedServices. A service attribute without Module belongs to the project's only
 * partial module; with none or several, the class is reported as an error.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace Ixvidor.Core.Generators;

/// <summary>
/// Generates the dependency and service registrations declared by attributes on Ixvidor modules.
/// </summary>
[Generator(LanguageNames.CSharp)]
public sealed class ModuleGenerator : IIncrementalGenerator
{
    private static readonly DiagnosticDescriptor NoSingleModule = new(
        "IXV001",
        "Service attribute has no module",
        "The service class '{0}' names no Module, and the project declares {1} partial modules; set Module on its service attributes",
        "Ixvidor",
        DiagnosticSeverity.Error,
        isEnabledByDefault: true);

    /// <summary>
    /// The service attributes by metadata name; the generic forms end in `1.
    /// </summary>
    private static readonly string[] ServiceAttributes = ["Singleton", "Scoped", "Transient"];

    /// <inheritdoc />
    public void Initialize(IncrementalGeneratorInitializationContext context)
    {
        // Only classes that carry attributes or implement something can be modules or services.
        var classes = context.SyntaxProvider.CreateSyntaxProvider(
                static (node, _) => node is ClassDeclarationSyntax { AttributeLists.Count: > 0 } or ClassDeclarationSyntax { BaseList: not null },
                static (syntax, cancellationToken) => (
                    Symbol: syntax.SemanticModel.GetDeclaredSymbol((ClassDeclarationSyntax)syntax.Node, cancellationToken),
                    IsPartial: ((ClassDeclarationSyntax)syntax.Node).Modifiers.Any(SyntaxKind.PartialKeyword)))
            .Where(static item => item.Symbol is not null)
            .Collect();
        context.RegisterSourceOutput(classes.Combine(context.CompilationProvider), static (output, input) => Generate(output, input.Left, input.Right));
    }

    private static void Generate(
        SourceProductionContext output,
        ImmutableArray<(INamedTypeSymbol? Symbol, bool IsPartial)> classes,
        Compilation compilation)
    {
        var moduleInterface = compilation.GetTypeByMetadataName("Ixvidor.Core.IIxvidorModule");
        var dependsOn = compilation.GetTypeByMetadataName("Ixvidor.Core.DependsOnAttribute");
        if (moduleInterface is null)
        {
            return;
        }
        var lifetimes = new Dictionary<INamedTypeSymbol, string>(SymbolEqualityComparer.Default);
        foreach (var name in ServiceAttributes)
        {
            foreach (var metadataName in new[] { $"Ixvidor.Core.{name}Attribute", $"Ixvidor.Core.{name}Attribute`1" })
            {
                if (compilation.GetTypeByMetadataName(metadataName) is { } attribute)
                {
                    lifetimes[attribute] = name;
                }
            }
        }

        // A partial class with several declarations is seen once for each of them.
        var types = classes.Select(item => item.Symbol!).Distinct<INamedTypeSymbol>(SymbolEqualityComparer.Default).ToArray();
        var partialTypes = new HashSet<INamedTypeSymbol>(classes.Where(item => item.IsPartial).Select(item => item.Symbol!), SymbolEqualityComparer.Default);
        var modules = types
            .Where(type => partialTypes.Contains(type) && type.AllInterfaces.Contains(moduleInterface, SymbolEqualityComparer.Default))
            .ToArray();
        var registrations = modules.ToDictionary(module => module, _ => new List<string>(), SymbolEqualityComparer.Default);

        foreach (var type in types)
        {
            var implementation = type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
            foreach (var attribute in type.GetAttributes())
            {
                if (attribute.AttributeClass is not { } attributeClass
                    || !lifetimes.TryGetValue(attributeClass.OriginalDefinition, out var lifetime))
                {
                    continue;
                }
                var module = attribute.NamedArguments.FirstOrDefault(argument => argument.Key == "Module").Value.Value as INamedTypeSymbol;
                if (module is null)
                {
                    if (modules.Length != 1)
                    {
                        output.ReportDiagnostic(Diagnostic.Create(NoSingleModule, type.Locations.FirstOrDefault(), type.ToDisplayString(), modules.Length));
                        continue;
                    }
                    module = modules[0];
                }
                // The non-generic forms register the class as itself.
                var service = attributeClass.IsGenericType
                    ? attributeClass.TypeArguments[0].ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat)
                    : implementation;
                if (registrations.TryGetValue(module, out var list))
                {
                    list.Add($"global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.Add{lifetime}<{service}, {implementation}>(context.Services);");
                }
            }
        }

        foreach (var module in modules)
        {
            var dependencies = module.GetAttributes()
                .Where(attribute => SymbolEqualityComparer.Default.Equals(attribute.AttributeClass, dependsOn))
                .SelectMany(attribute => attribute.ConstructorArguments.SelectMany(argument => argument.Kind == TypedConstantKind.Array ? argument.Values : [argument]))
                .Select(argument => argument.Value)
                .OfType<ITypeSymbol>()
                .Select(dependency => $"builder.AddModule<{dependency.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat)}>();")
                .ToArray();
            var services = registrations[module];
            if (dependencies.Length == 0 && services.Count == 0)
            {
                continue;
            }
            output.AddSource($"{module.ToDisplayString().Replace('<', '{').Replace('>', '}')}.Ixvidor.g.cs", Write(module, dependencies, services));
        }
    }

    private static string Write(INamedTypeSymbol module, IEnumerable<string> dependencies, IEnumerable<string> services)
    {
        var source = new StringBuilder("// <auto-generated/>\n");
        if (!module.ContainingNamespace.IsGlobalNamespace)
        {
            source.Append($"namespace {module.ContainingNamespace.ToDisplayString()};\n");
        }
        // A nested module is written inside partial declarations of the classes that contain it.
        var containers = new List<INamedTypeSymbol>();
        for (var container = module.ContainingType; container is not null; container = container.ContainingType)
        {
            containers.Insert(0, container);
        }
        foreach (var container in containers)
        {
            source.Append($"\npartial class {container.Name}\n{{");
        }
        source.Append($"\npartial class {module.Name} : global::Ixvidor.Core.IGeneratedModule\n{{\n");
        source.Append("    void global::Ixvidor.Core.IGeneratedModule.ConfigureGeneratedModule(global::Ixvidor.Core.ModuleBuilder builder)\n    {\n");
        foreach (var line in dependencies)
        {
            source.Append($"        {line}\n");
        }
        source.Append("    }\n\n");
        source.Append("    void global::Ixvidor.Core.IGeneratedModule.ConfigureGeneratedServices(global::Ixvidor.Core.ModuleContext context)\n    {\n");
        foreach (var line in services)
        {
            source.Append($"        {line}\n");
        }
        source.Append("    }\n}\n").Append('}', containers.Count).Append('\n');
        return source.ToString();
    }
}
