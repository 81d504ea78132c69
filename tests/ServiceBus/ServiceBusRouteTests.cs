/*
 * Exercises the dashboard's bus API routes over the Service Bus namespace seeded by the example,
 * using the shared ExampleHost. The routes cover listings, lookups, filters, the topology graph,
 * message reads, summaries, fault groups and requeue operations. Read-only tests use the shared
 * host. Tests that move messages create their own ExampleHost so the shared seed counts stay
 * intact. The SourcesTwice proxy wraps the registered explorer to feed duplicate source names into
 * the topology graph service.
 */
namespace MassTransit.Tests.ServiceBus;

using System.Net;
using System.Reflection;
using System.Text.Json;
using Dashboard;
using MassTransit.AspNetCore.Services;
using MassTransit.Metadata;
using Microsoft.Extensions.DependencyInjection;


/// <summary>
/// The queue, topic, subscription and message routes over the Service Bus namespace the example seeds.
/// </summary>
public class ServiceBusRouteTests :
    IClassFixture<ExampleHost>
{
    /// <summary>
    /// The routes address the bus named "bus".
    /// </summary>
    const string Api = "/masstransit/api/buses/bus";
    readonly ExampleHost _host;

    public ServiceBusRouteTests(ExampleHost host)
    {
        _host = host;
    }

    [Fact]
    public async Task Queues_fold_the_error_queue_into_its_queue_and_an_unknown_queue_is_not_found()
    {
        var queues = (await _host.Get($"{Api}/queues")).GetProperty("items");
        // Only the three queues are listed, with no separate error queue entry. The orders queue
        // reports 2 ready messages and 1 errored message.
        Assert.Equal(["orders", "payments", "shipping"], queues.EnumerateArray().Select(x => x.GetProperty("queueName").GetString()));
        Assert.Equal((2, 1), (queues[0].GetProperty("ready").GetInt64(), queues[0].GetProperty("errored").GetInt64()));

        var payments = await _host.Get($"{Api}/queues/payments");
        Assert.Equal(5, payments.GetProperty("queueMaxDeliveryCount").GetInt32());
        Assert.Contains(payments.GetProperty("properties").EnumerateArray(), x => x.GetProperty("key").GetString() == "lock_duration");

        // An unknown queue name answers 404, not an empty body.
        Assert.Equal(HttpStatusCode.NotFound, (await _host.CreateClient().GetAsync($"{Api}/queues/missing")).StatusCode);
    }

    [Fact]
    public async Task Sources_are_the_topics()
    {
        var sources = (await _host.Get($"{Api}/sources")).GetProperty("items");
        Assert.Equal("order-events", sources.EnumerateArray().Single().GetProperty("sourceName").GetString());

        // The lookup matches "ORDER-EVENTS" to order-events, so source names are compared without
        // regard to case.
        Assert.Equal("topic", (await _host.Get($"{Api}/sources/ORDER-EVENTS")).GetProperty("sourceType").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await _host.CreateClient().GetAsync($"{Api}/sources/missing")).StatusCode);
    }

    [Fact]
    public async Task Subscriptions_are_typed_by_their_rules_and_a_forward_targets_its_queue()
    {
        // ToDictionary throws if two subscriptions share a name.
        var subscriptions = (await _host.Get($"{Api}/subscriptions")).GetProperty("items").EnumerateArray()
            .ToDictionary(x => x.GetProperty("subscriptionName").GetString()!);

        Assert.Equal("ALL", subscriptions["all-events"].GetProperty("subscriptionType").GetString());
        Assert.Equal("CORRELATION", subscriptions["audit"].GetProperty("subscriptionType").GetString());
        Assert.Equal("NONE", subscriptions["paused"].GetProperty("subscriptionType").GetString());
        Assert.Equal("SQL", subscriptions["orders-forward"].GetProperty("subscriptionType").GetString());
        Assert.Equal("orders", subscriptions["orders-forward"].GetProperty("destinationName").GetString());

        // "order" and "AUD" are partial and differently cased, yet they narrow the list to audit
        // alone.
        var filtered = (await _host.Get($"{Api}/subscriptions?sourceName=order&subscriptionName=AUD")).GetProperty("items");
        Assert.Equal("audit", filtered.EnumerateArray().Single().GetProperty("subscriptionName").GetString());

        // A queue's subscriptions are those that forward to it, here only orders-forward.
        var queueSubscriptions = (await _host.Get($"{Api}/queues/orders/subscriptions")).GetProperty("items");
        Assert.Equal("orders-forward", queueSubscriptions.EnumerateArray().Single().GetProperty("subscriptionName").GetString());
    }

    [Fact]
    public async Task The_topology_graph_binds_the_topic_to_the_forward_queue_and_its_subscriptions()
    {
        var edges = (await _host.Get($"{Api}/topology/graph")).GetProperty("edges").EnumerateArray()
            .Select(x => (x.GetProperty("source").GetString(), x.GetProperty("target").GetString(), x.GetProperty("type").GetString())).ToList();

        // The forwarding subscription shows up as a binding edge from the topic to the orders
        // queue.
        Assert.Contains(("source:order-events", "queue:orders", "binding"), edges);
        // Only a prefix is checked, because the subscription node id may carry more after the
        // subscription name.
        Assert.Contains(edges, x => x.Item1 == "source:order-events" && x.Item2!.StartsWith("subscription:order-events:audit"));
    }

    [Fact]
    public async Task Sources_whose_names_differ_only_in_case_and_spaces_make_one_topology_node()
    {
        var explorer = SourcesTwice.Over<IBusMetadataExplorer>(_host.Services.GetRequiredService<IBusMetadataExplorer>());

        // The service is built directly over the proxy, so its graph sees each source listed
        // twice.
        var graph = await new MassTransitQueueService(explorer).GetTopologyGraph("bus");

        // Assert.Single fails unless "order-events" and "ORDER-EVENTS " collapse into one source
        // node, and that node keeps the topic type.
        Assert.Equal("topic", Assert.Single(graph.Nodes, x => x.Type == "source").SourceType);
    }

    /// <summary>
    /// items is the returned page, and totalCount is the number of candidates. With a message type
    /// of Example.ShipOrder, no item matches, yet totalCount stays 2. For payments, error gives 2
    /// and deadletter gives 1, but totalCount is 3 in both cases. " Error " is trimmed and matched
    /// without regard to case.
    /// </summary>
    [Theory]
    [InlineData("messages?queueName=all", 0, 0)]
    [InlineData("queues/orders/messages?queueType=queue", 2, 2)]
    [InlineData("queues/orders/messages?queueType=error", 1, 1)]
    [InlineData("queues/orders/messages?queueType=queue&messageType=Example.ShipOrder", 0, 2)]
    [InlineData("queues/payments/messages?queueType=error", 2, 3)]
    [InlineData("queues/payments/messages?queueType=deadletter", 1, 3)]
    [InlineData("messages?queueName=order-events/Subscriptions/audit&queueType=%20Error%20", 1, 1)]
    [InlineData("sources/order-events/subscriptions/audit/messages", 2, 2)]
    public async Task Messages_are_read_by_queue_and_queue_type(string path, int count, int totalCount)
    {
        var messages = await _host.Get($"{Api}/{path}");

        Assert.Equal(count, messages.GetProperty("items").GetArrayLength());
        Assert.Equal(totalCount, messages.GetProperty("totalCount").GetInt32());
    }

    [Fact]
    public async Task The_message_summary_adds_up_all_queues_or_one()
    {
        var all = await _host.Get($"{Api}/messages/summary");
        var payments = await _host.Get($"{Api}/messages/summary?queueName=payments");

        // 3 queue, 1 error and 3 dead-letter messages make a total of 7. The payments queue adds
        // none to the queue count and all 3 to the dead-letter count.
        Assert.Equal((3, 1, 3, 7), (Long(all, "queueMessages"), Long(all, "errorMessages"), Long(all, "deadLetterMessages"), Long(all, "totalMessages")));
        Assert.Equal((0, 3), (Long(payments, "queueMessages"), Long(payments, "deadLetterMessages")));
    }

    [Fact]
    public async Task Fault_groups_come_from_the_error_queue_and_the_dead_letter_faults()
    {
        var groups = (await _host.Get($"{Api}/fault-inbox/groups")).GetProperty("items").EnumerateArray()
            .Select(group => (group.GetProperty("queueName").GetString(), group.GetProperty("consumerType").GetString(),
                group.GetProperty("exceptionType").GetString(), Long(group, "messageCount"))).ToList();

        // The groups are compared as an ordered list, so payments before orders is part of the
        // expectation.
        Assert.Equal([("payments", "Example.ProcessPaymentConsumer", "System.TimeoutException", 2L),
            ("orders", "Example.SubmitOrderConsumer", "System.InvalidOperationException", 1L)], groups);
    }

    [Fact]
    public async Task A_fault_group_requeue_moves_only_matching_faults()
    {
        // A fresh host keeps the requeue from emptying the shared host's seeded faults.
        using var host = new ExampleHost();

        // An exception type that matches no fault yields success false. The matching request then
        // moves both TimeoutException faults.
        var unmatched = await host.Post($"{Api}/fault-inbox/groups/requeue", new { queueName = "payments", exceptionType = "System.IO.IOException" });
        var matched = await host.Post($"{Api}/fault-inbox/groups/requeue", new { queueName = "payments", exceptionType = "System.TimeoutException", maxMessages = 10 });

        Assert.Equal((false, "Requeued 2 messages"), (unmatched.GetProperty("success").GetBoolean(), matched.GetProperty("message").GetString()));
        var queue = (await host.Get($"{Api}/queues/payments/messages?queueType=queue")).GetProperty("items");
        // Each requeued message's serialized headers carry a requeue count of 1.
        Assert.All(queue.EnumerateArray(), x => Assert.Contains("\"MT-Requeue-Count\":\"1\"", x.GetProperty("headers").GetString()));
    }

    [Fact]
    public async Task A_bulk_requeue_puts_the_faults_back_in_their_queue()
    {
        using var host = new ExampleHost();

        // Moves up to 10 messages from the payments error queue back to the payments queue.
        var result = await host.Post($"{Api}/messages/requeue", new { queueName = "payments", sourceQueueType = "error", messageCount = 10 });

        Assert.True(result.GetProperty("success").GetBoolean());
        // Both faults are now in the queue, and the error queue is empty.
        Assert.Equal(2, (await host.Get($"{Api}/queues/payments/messages?queueType=queue")).GetProperty("items").GetArrayLength());
        Assert.Equal(0, (await host.Get($"{Api}/queues/payments/messages?queueType=error")).GetProperty("items").GetArrayLength());
    }

    [Fact]
    public async Task Single_requeue_and_queue_purge_answer_as_the_capabilities_say()
    {
        var capabilities = (await _host.Get(Api)).GetProperty("capabilities");
        Assert.False(capabilities.GetProperty("messageRequeue").GetBoolean());
        Assert.False(capabilities.GetProperty("queuePurge").GetBoolean());

        // A single requeue reports failure in its body, while a purge surfaces as a 500.
        Assert.False((await _host.Post($"{Api}/messages/7/requeue")).GetProperty("success").GetBoolean());
        Assert.Equal(HttpStatusCode.InternalServerError, (await _host.CreateClient().PostAsync($"{Api}/queues/orders/purge", null)).StatusCode);
    }

    static long Long(JsonElement element, string name) => element.GetProperty(name).GetInt64();


    /// <summary>
    /// The bus explorer whose transport lists each source twice, the second time in upper case and
    /// with a trailing space.
    /// </summary>
    public class SourcesTwice :
        DispatchProxy
    {
        /// <summary>
        /// Set after Create, because DispatchProxy builds the instance itself.
        /// </summary>
        object _target = null!;

        /// <summary>
        /// Wraps target as T. The same method also wraps the transport explorer that the bus
        /// explorer returns.
        /// </summary>
        public static T Over<T>(object target)
        {
            var proxy = Create<T, SourcesTwice>();
            ((SourcesTwice)(object)proxy!)._target = target;

            return proxy;
        }

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            // MethodInfo.Invoke wraps any exception the target throws in a
            // TargetInvocationException.
            var result = targetMethod!.Invoke(_target, args);

            // The transport explorer is wrapped so its GetSources can be intercepted too. Every
            // other call returns the target's result unchanged.
            return targetMethod.Name switch
            {
                nameof(IBusMetadataExplorer.GetTransportMetadataExplorer) => Over<ITransportMetadataExplorer>(result!),
                nameof(ITransportMetadataExplorer.GetSources) => Twice((Task<SourceMetadataResult?>)result!),
                _ => result
            };
        }

        static async Task<SourceMetadataResult?> Twice(Task<SourceMetadataResult?> sources)
        {
            var result = (await sources)!;
            // Appends a copy of each source, upper-cased and with a trailing space. For example,
            // order-events gains "ORDER-EVENTS ". The result object is modified in place.
            result.Items = [..result.Items, ..result.Items.Select(x => new SourceMetadata { SourceName = x.SourceName.ToUpperInvariant() + " ", SourceType = x.SourceType })];
            // The count is kept in step with the doubled list.
            result.TotalCount = result.Items.Count;

            return result;
        }
    }
}
