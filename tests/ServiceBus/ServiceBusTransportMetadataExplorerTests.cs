namespace MassTransit.Tests.ServiceBus;

using AspNetCore.Services;
using AzureServiceBusTransport;
using AzureServiceBusTransport.Configuration;
using Configuration;
using Example;
using Metadata;
using Stubs.ServiceBus;
using Transports;


/// <summary>
/// The explorer over a host configuration on the in-memory namespace the example seeds; the topology
/// graph and fault groups through the dashboard's queue service.
/// </summary>
public class ServiceBusTransportMetadataExplorerTests
{
    readonly ServiceBusTransportMetadataExplorer _explorer;
    readonly MassTransitQueueService _queueService;

    public ServiceBusTransportMetadataExplorerTests()
    {
        var serviceBus = new InMemoryServiceBusNamespace(new Uri("sb://example.servicebus.windows.net/"));
        ServiceBusSeed.Seed(serviceBus);

        var hostConfiguration = new ServiceBusHostConfiguration(new InMemoryServiceBusAdministrationClient(serviceBus),
            new InMemoryServiceBusClient(serviceBus), new ServiceBusHostSettings(serviceBus.ServiceUri));
        _explorer = new ServiceBusTransportMetadataExplorer(new BusInstance(hostConfiguration));
        _queueService = new MassTransitQueueService(new BusMetadataExplorer(_explorer));
    }

    [Fact]
    public async Task Queues_fold_the_error_queue_into_its_queue()
    {
        var queues = await _explorer.GetQueues();

        Assert.Equal(["orders", "payments", "shipping"], queues.Items.Select(x => x.QueueName));
        var orders = queues.Items[0];
        Assert.Equal((2, 1), (orders.Ready, orders.Errored));
        Assert.Equal(3, queues.Items[1].DeadLettered);
    }

    [Fact]
    public async Task A_queue_shows_its_changed_settings_and_an_unknown_queue_is_an_argument_error()
    {
        var queue = await _explorer.GetQueue("payments");

        Assert.Equal(5, queue!.QueueMaxDeliveryCount);
        Assert.Contains(queue.Properties, x => x.Key == "lock_duration");
        await Assert.ThrowsAsync<ArgumentException>(() => _explorer.GetQueue("missing"));
    }

    [Fact]
    public async Task Sources_are_the_topics()
    {
        var sources = await _explorer.GetSources();
        var source = await _explorer.GetSource("ORDER-EVENTS");

        Assert.Equal("order-events", Assert.Single(sources!.Items).SourceName);
        Assert.Equal(("order-events", "topic"), (source!.SourceName, source.SourceType));
        await Assert.ThrowsAsync<ArgumentException>(() => _explorer.GetSource("missing"));
    }

    [Fact]
    public async Task Subscriptions_are_typed_by_their_rules_and_a_forward_targets_its_queue()
    {
        var subscriptions = (await _explorer.GetSubscriptions())!.Items.ToDictionary(x => x.SubscriptionName!);

        Assert.Equal("ALL", subscriptions["all-events"].SubscriptionType);
        Assert.Equal("CORRELATION", subscriptions["audit"].SubscriptionType);
        Assert.Equal("NONE", subscriptions["paused"].SubscriptionType);
        Assert.Equal("SQL", subscriptions["orders-forward"].SubscriptionType);
        Assert.Equal(("queue", "orders"), (subscriptions["orders-forward"].DestinationType, subscriptions["orders-forward"].DestinationName));

        var filtered = await _queueService.GetSubscriptions("order", "AUD");
        Assert.Equal("audit", Assert.Single(filtered.Items).SubscriptionName);

        var queueSubscriptions = await _explorer.GetQueueSubscriptions("orders");
        Assert.Equal("orders-forward", Assert.Single(queueSubscriptions!.Items).SubscriptionName);
    }

    [Fact]
    public async Task The_topology_graph_binds_the_topic_to_the_forward_queue_and_its_subscriptions()
    {
        var graph = await _queueService.GetTopologyGraph();

        Assert.Contains(graph.Edges, x => x is { Source: "source:order-events", Target: "queue:orders", Type: "binding" });
        Assert.Contains(graph.Edges, x => x.Source == "source:order-events" && x.Target.StartsWith("subscription:order-events:audit"));
        Assert.Equal(4, graph.Nodes.Single(x => x.Id == "source:order-events").Count);
    }

    [Theory]
    [InlineData("all", "queue", 0, 0)]
    [InlineData("orders", "queue", 2, 2)]
    [InlineData("orders", " Error ", 0, 0)]
    [InlineData("payments", "error", 2, 0)]
    [InlineData("payments", "deadletter", 1, 0)]
    [InlineData("order-events/Subscriptions/audit", "subscription", 2, 2)]
    [InlineData("order-events/Subscriptions/audit", "ERROR", 1, 1)]
    public async Task Messages_are_read_by_queue_and_normalized_queue_type(string queueName, string queueType, int count, int totalCount)
    {
        var messages = await _explorer.GetMessages(queueName, queueType);

        Assert.Equal(count, messages!.Items.Count);
        Assert.Equal(totalCount, messages.TotalCount);
        Assert.All(messages.Items, x => Assert.NotNull(x.MessageId));
    }

    [Fact]
    public async Task The_message_summary_adds_up_all_queues_or_one()
    {
        var all = await _explorer.GetMessageSummary();
        var payments = await _explorer.GetMessageSummary("payments");

        Assert.Equal((3, 1, 3, 7), (all.QueueMessages, all.ErrorMessages, all.DeadLetterMessages, all.TotalMessages));
        Assert.Equal((0, 3), (payments.QueueMessages, payments.DeadLetterMessages));
    }

    [Fact]
    public async Task Fault_groups_come_from_the_dead_letter_faults()
    {
        var groups = await _queueService.GetFaultGroups(new FaultGroupFilterSpecification { Page = 1, PageSize = 20 });

        var payments = Assert.Single(groups.Items);
        Assert.Equal(("payments", "Example.ProcessPaymentConsumer", "System.TimeoutException", 2L),
            (payments.QueueName, payments.ConsumerType, payments.ExceptionType, payments.MessageCount));
        Assert.Equal("The payment gateway did not answer", payments.SampleMessage);
    }

    [Fact]
    public async Task A_fault_group_requeue_moves_only_matching_faults_and_releases_the_others()
    {
        var unmatched = await _queueService.RequeueFaultGroup(new FaultGroupActionSpecification { QueueName = "payments", ExceptionType = "System.IO.IOException", MaxMessages = 10 });
        var matched = await _queueService.RequeueFaultGroup(new FaultGroupActionSpecification { QueueName = "payments", ExceptionType = "System.TimeoutException", MaxMessages = 10 });

        Assert.Equal((0, 2), (unmatched, matched));
        var queue = await _explorer.GetQueueMessages("payments", "queue");
        Assert.Equal(2, queue!.Items.Count);
        Assert.All(queue.Items, x => Assert.Contains("\"MT-Requeue-Count\":\"1\"", x.Headers));
    }

    [Theory]
    [InlineData("error", 1, 1)]
    [InlineData("dead-letter", 10, 1)]
    public async Task A_requeue_moves_from_the_source_side_at_most_max_messages(string queueType, int maxMessages, int moved)
    {
        var result = await _explorer.RequeueMessages(new FaultGroupActionSpecification { QueueName = "payments", QueueType = queueType, MaxMessages = maxMessages });

        Assert.Equal(moved, result);
        Assert.Equal(moved, (await _explorer.GetQueueMessages("payments", "queue"))!.Items.Count);
    }

    [Fact]
    public async Task A_bulk_requeue_puts_the_faults_back_in_their_queue()
    {
        var faultIds = (await _explorer.GetQueueMessages("payments", "error"))!.Items.Select(x => x.MessageId).ToList();

        var moved = await _explorer.RequeueMessages("payments", "error", 10);

        Assert.Equal(2, moved);
        Assert.Equal(faultIds, (await _explorer.GetQueueMessages("payments", "queue"))!.Items.Select(x => x.MessageId));
        Assert.Empty((await _explorer.GetQueueMessages("payments", "error"))!.Items);
    }

    [Fact]
    public async Task Single_requeue_and_queue_purge_answer_as_the_capabilities_say()
    {
        var capabilities = _explorer.GetCapabilities();

        Assert.False(capabilities.MessageRequeue);
        Assert.Equal(0, await _queueService.RequeueMessage(1));
        Assert.False(capabilities.QueuePurge);
        await Assert.ThrowsAsync<NotSupportedException>(() => _queueService.PurgeQueue("orders"));
    }


    class BusInstance(IHostConfiguration hostConfiguration) :
        IBusInstance
    {
        public IHostConfiguration HostConfiguration => hostConfiguration;
    }


    class BusMetadataExplorer(ITransportMetadataExplorer explorer) :
        IBusMetadataExplorer
    {
        public IEnumerable<BusMetadata> Buses => [];

        public ITransportMetadataExplorer GetTransportMetadataExplorer(string? busName = null) => explorer;

        public IJobMetadataExplorer? GetJobMetadataExplorer(string? busName = null) => null;
    }
}
