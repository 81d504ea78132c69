// Stand-in for the library's missing bus runtime: an in-process bus for the dashboard, the example and the tests.
namespace Stubs.Bus;

using MassTransit;
using MassTransit.AzureServiceBusTransport;
using MassTransit.AzureServiceBusTransport.Configuration;
using MassTransit.DependencyInjection;
using MassTransit.Metadata;
using Microsoft.Extensions.DependencyInjection;


public static class StubBusServiceCollectionExtensions
{
    /// <summary>
    /// Adds the in-process bus, named "bus", with the receive endpoints the callback configures, the
    /// metadata explorer that the dashboard reads with the transport's explorer bound to the bus, and the
    /// scoped bus outbox.
    /// </summary>
    public static IServiceCollection AddStubBus(this IServiceCollection services, Action<StubBusConfigurator> configure)
    {
        var configurator = new StubBusConfigurator();
        configure(configurator);

        services.AddSingleton(configurator);
        services.AddSingleton<BusMetadataExplorer>();
        services.AddSingleton<IBusMetadataExplorer>(provider => provider.GetRequiredService<BusMetadataExplorer>());
        services.AddSingleton<StubBus>();
        services.AddSingleton<IBus>(provider => provider.GetRequiredService<StubBus>());
        services.AddHostedService<StubBusHostedService>();

        if (configurator.HostConfiguration is IServiceBusHostConfiguration)
        {
            services.AddSingleton(provider =>
                new Bind<IBus, ITransportMetadataExplorer>(new ServiceBusTransportMetadataExplorer(provider.GetRequiredService<StubBus>())));
        }

        services.AddScoped<StubBusOutbox>();
        services.AddScoped<IBusOutboxContext>(provider => provider.GetRequiredService<StubBusOutbox>());
        services.AddScoped<ITransactionalOutbox>(provider => provider.GetRequiredService<StubBusOutbox>());
        services.AddScoped<IPublishEndpoint>(provider => provider.GetRequiredService<StubBusOutbox>());
        services.AddScoped<IScopedClientFactory, StubScopedClientFactory>();

        return services;
    }
}
