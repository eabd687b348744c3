/*
 * Runs the build phases of a composed host in a fixed order: the host callback, closing collection
 * and creating ApplicationPaths, settings preloading, module and application service
 * configuration, host lifetime decoration, validation, then the underlying Build.
 * HostLifetimeRegistration lets one stored decorator wrap the final IHostLifetime registration
 * once all services are in place. Every failure passes through ModuleComposition, which marks the
 * builder unusable and runs cleanup once.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Ixvidor.Core.Internal;

internal static class HostConstruction
{
    public static Task<IHost> BuildAsync(
        HostApplicationBuilder builder,
        Action<IHostApplicationBuilder>? configure = null,
        Action<IServiceCollection>? validate = null,
        Func<ValueTask>? cleanup = null,
        CancellationToken cancellationToken = default)
    {
        var composition = ModuleComposition.GetOrCreate(builder);
        // Reuse and reentry are rejected here without marking the builder failed; these errors and
        // a rejected BeginBuild surface synchronously rather than through the returned task.
        composition.ThrowIfUnavailable();

        try
        {
            composition.BeginBuild();
        }
        catch (Exception error)
        {
            composition.Fail(builder, error);
        }

        return ConstructAsync(builder, composition, configure, validate, cleanup, cancellationToken);
    }

    private static async Task<IHost> ConstructAsync(
        HostApplicationBuilder builder,
        ModuleComposition composition,
        Action<IHostApplicationBuilder>? configure,
        Action<IServiceCollection>? validate,
        Func<ValueTask>? cleanup,
        CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Runs while collection is still open, so this callback may still add modules and
            // settings.
            configure?.Invoke(builder);
            // Rethrows a failure the callback triggered but caught.
            composition.ThrowIfFailed();
            var paths = composition.CompleteCollection(builder);

            await SettingsRegistration.PreloadAsync(builder, paths, cancellationToken);
            composition.ThrowIfFailed();

            cancellationToken.ThrowIfCancellationRequested();
            composition.ConfigureServices(builder);
            composition.CompleteServices(builder);
            // Runs after every post-configuration hook, so the decorator wraps whichever
            // IHostLifetime was registered last.
            HostLifetimeRegistration.Complete(builder);
            validate?.Invoke(builder.Services);
            composition.ThrowIfFailed();
            ModuleComposition.ValidatePaths(builder.Services, paths);

            cancellationToken.ThrowIfCancellationRequested();
            composition.BeginNativeBuild();
            var host = builder.Build();
            composition.CompleteBuild();
            return host;
        }
        catch (Exception error)
        {
            // Without a cleanup delegate the builder's configuration is disposed; with one, only
            // that delegate runs. Either way the first recorded failure is rethrown, and
            // cancellation also leaves the builder unusable.
            if (cleanup is null)
            {
                composition.Fail(builder, error);
            }
            else
            {
                await composition.FailAsync(error, cleanup);
            }
            throw;
        }
    }
}

internal static class HostLifetimeRegistration
{
    public static void Decorate(
        IHostApplicationBuilder builder,
        Func<IServiceProvider, IHostLifetime, IHostLifetime> decorate)
    {
        // IDictionary.Add throws on an existing key, so a builder accepts only one decorator.
        builder.Properties.Add(typeof(HostLifetimeRegistration), decorate);
    }

    public static void Complete(IHostApplicationBuilder builder)
    {
        // Removing the entry makes a second Complete call do nothing.
        if (!builder.Properties.Remove(typeof(HostLifetimeRegistration), out var configured))
        {
            return;
        }

        var decorate = (Func<IServiceProvider, IHostLifetime, IHostLifetime>)configured;
        var services = builder.Services;
        // The last non-keyed registration is the one resolution uses; Last throws if there is
        // none.
        var registration = services.Last(item => !item.IsKeyedService && item.ServiceType == typeof(IHostLifetime));
        // A fresh key held by no other code, so only the decorator can resolve the inner lifetime.
        var key = new object();
        var inner = registration.ImplementationInstance is not null
            ? ServiceDescriptor.KeyedSingleton(typeof(IHostLifetime), key, registration.ImplementationInstance)
            : registration.ImplementationFactory is not null
                ? ServiceDescriptor.DescribeKeyed(
                    typeof(IHostLifetime),
                    key,
                    (provider, _) => registration.ImplementationFactory(provider),
                    registration.Lifetime)
                : ServiceDescriptor.DescribeKeyed(
                    typeof(IHostLifetime),
                    key,
                    registration.ImplementationType!,
                    registration.Lifetime);

        // Moves the original into a keyed slot in place, keeping its instance, factory or type and
        // its lifetime.
        services[services.IndexOf(registration)] = inner;
        // Added last, so IHostLifetime resolves to this decorated singleton whatever the inner
        // lifetime was.
        services.AddSingleton(provider => decorate(provider, provider.GetRequiredKeyedService<IHostLifetime>(key)));
    }
}
