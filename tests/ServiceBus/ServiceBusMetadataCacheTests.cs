/*
 * Runs the Service Bus queue and subscription metadata caches over an in-memory namespace seeded
 * by the example. Each test reads through a cache, changes the namespace, and backdates the
 * cache's last refresh by reflection. It then reads again and expects the change to show. One test
 * uses a DispatchProxy host that blocks the first subscription listing. This shows that a second
 * caller arriving meanwhile receives the same result as the first.
 */
namespace MassTransit.Tests.ServiceBus;

using System.Reflection;
using Azure.Messaging.ServiceBus;
using Azure.Messaging.ServiceBus.Administration;
using Example;
using MassTransit.AzureServiceBusTransport.Configuration;
using MassTransit.AzureServiceBusTransport.Metadata;
using Stubs.ServiceBus;


/// <summary>
/// The queue and subscription caches over the namespace the example seeds.
/// </summary>
public class ServiceBusMetadataCacheTests
{
    [Fact]
    public async Task Queues_are_read_again_once_the_age_limit_has_passed()
    {
        var (serviceBus, host) = Namespace();
        var cache = new ServiceBusQueueMetadataCache(host);
        // The seed holds 3 queues. Adding "returns" and aging the cache raises the count to 4.
        Assert.Equal(3, await cache.GetQueueCount(default));

        serviceBus.AddQueue(new CreateQueueOptions("returns"));
        Age(cache);

        Assert.Equal(4, await cache.GetQueueCount(default));
    }

    [Fact]
    public async Task Subscriptions_are_read_again_once_the_age_limit_has_passed()
    {
        var (serviceBus, host) = Namespace();
        var cache = new ServiceBusSubscriptionMetadataCache(host, new ServiceBusTopicMetadataCache(host));
        // The seeded audit subscription holds 2 active messages. The namespace changes below raise
        // that to 3 and the subscription total to 5.
        Assert.Equal(2, (await cache.GetSubscriptions(default)).Single(x => x.SubscriptionName == "audit").ActiveMessageCount);

        serviceBus.Send("order-events/Subscriptions/audit", new ServiceBusMessage("{}"));
        serviceBus.AddSubscription(new CreateSubscriptionOptions("order-events", "returns"));
        Age(cache);

        var subscriptions = await cache.GetSubscriptions(default);
        Assert.Equal(5, subscriptions.Count);
        Assert.Equal(3, subscriptions.Single(x => x.SubscriptionName == "audit").ActiveMessageCount);
    }

    [Fact]
    public async Task A_caller_during_the_first_subscription_load_waits_for_it()
    {
        // DispatchProxy.Create returns an object that is also a GatedHost, which is why the cast
        // on the next line works.
        var host = DispatchProxy.Create<IServiceBusHostConfiguration, GatedHost>();
        var gated = (GatedHost)(object)host;
        gated.Target = Namespace().Host;
        var cache = new ServiceBusSubscriptionMetadataCache(host, new ServiceBusTopicMetadataCache(host));

        var first = Task.Run(() => cache.GetSubscriptionCount(default));
        // Blocks until the first load has reached the subscription listing, waiting at most 10
        // seconds.
        Assert.True(gated.Listing.Wait(TimeSpan.FromSeconds(10)));
        var second = Task.Run(() => cache.GetSubscriptionCount(default));
        // Gives the second call up to 200 ms to arrive while the first load is still held. WhenAny
        // does not throw if the wait times out.
        await Task.WhenAny(second, Task.Delay(200));
        gated.Gate.Set();

        // The seed has 4 subscriptions, and both callers must report that number.
        Assert.Equal((4, 4), (await first, await second));
    }

    static (InMemoryServiceBusNamespace, IServiceBusHostConfiguration Host) Namespace()
    {
        var serviceBus = new InMemoryServiceBusNamespace(new Uri("sb://example.servicebus.windows.net/"));
        ServiceBusSeed.Seed(serviceBus);

        return (serviceBus, new ServiceBusHostConfiguration(new InMemoryServiceBusAdministrationClient(serviceBus),
            new InMemoryServiceBusClient(serviceBus), new ServiceBusHostSettings(serviceBus.ServiceUri)));
    }

    /// <summary>
    /// Moves the last load back past the age limit, as if that time had passed.
    /// </summary>
    static void Age(object cache)
    {
        // Relies on the cache keeping a private instance field named _lastRefreshed. If the field
        // is missing, the null-forgiving access throws.
        cache.GetType().GetField("_lastRefreshed", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(cache, DateTime.UtcNow - MetadataCacheDefaults.MaxAge - TimeSpan.FromSeconds(1));
    }


    /// <summary>
    /// The namespace, whose subscription listing waits for the gate to open.
    /// </summary>
    public class GatedHost :
        DispatchProxy
    {
        public IServiceBusHostConfiguration Target { get; set; } = null!;
        public ManualResetEventSlim Listing { get; } = new();
        public ManualResetEventSlim Gate { get; } = new();

        /// <summary>
        /// Every interface call passes through here. Only GetSubscriptions is held back, and only
        /// until Gate opens. Gate is never reset, so later listings pass straight through.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            if (targetMethod!.Name == nameof(IServiceBusHostConfiguration.GetSubscriptions))
            {
                Listing.Set();
                Gate.Wait();
            }

            // Forwards the call with its original arguments to the real host configuration.
            return targetMethod.Invoke(Target, args);
        }
    }
}
