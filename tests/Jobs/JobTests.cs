/*
 * Tests the dashboard's job views on the shared example host: the order of the job list, lookup of
 * jobs and job types by id, and the job consumer shown on its endpoint. Two tests call the classes
 * directly. One feeds EndpointMetadataObserver stub configurators. The other swaps in
 * NoJobStoreExplorer, which has no job explorer and serves SignalTransport's fixed queue messages,
 * so MassTransitJobsService must rebuild jobs from job service messages and ask for their state.
 */
namespace MassTransit.Tests.Jobs;

using System.Net;
using Example.Orders;
using MassTransit.AspNetCore.Services;
using MassTransit.JobService;
using MassTransit.Metadata;
using MassTransit.Tests.Dashboard;
using Microsoft.Extensions.DependencyInjection;
using Stubs.Bus;


public class JobTests :
    IClassFixture<ExampleHost>
{
    const string Api = "/masstransit/api/buses/bus";
    readonly ExampleHost _host;

    public JobTests(ExampleHost host)
    {
        _host = host;
    }

    [Fact]
    public async Task Jobs_list_running_then_waiting_with_the_latest_next_run_first()
    {
        var jobs = await _host.Get($"{Api}/jobs");

        // The example's seeded data is expected to produce exactly these four jobs: the running
        // one first, then the waiting ones, then the completed one.
        Assert.Equal(["Started", "WaitingToRetry", "WaitingForSlot", "Completed"],
            jobs.EnumerateArray().Select(x => x.GetProperty("currentState").GetString()));
        Assert.True(jobs[0].GetProperty("isRunning").GetBoolean());
        Assert.True(jobs[1].GetProperty("isWaiting").GetBoolean());
        Assert.Equal("ArchiveOrders", jobs[0].GetProperty("jobTypeName").GetString());
    }

    [Fact]
    public async Task A_job_is_found_by_id_and_an_unknown_id_is_not_found()
    {
        var id = (await _host.Get($"{Api}/jobs"))[0].GetProperty("id").GetString();

        // The id is sent upper-cased; the lookup is expected to match regardless of case and to
        // return the id in its original form.
        var job = await _host.Get($"{Api}/jobs/{id!.ToUpperInvariant()}");
        Assert.Equal(id, job.GetProperty("id").GetString());
        Assert.Equal(30, job.GetProperty("progressValue").GetInt64());

        // A random Guid matches no job and is answered with 404.
        Assert.Equal(HttpStatusCode.NotFound, (await _host.CreateClient().GetAsync($"{Api}/jobs/{Guid.NewGuid()}")).StatusCode);
    }

    [Fact]
    public async Task Job_types_list_the_running_job_on_the_endpoint_of_the_job_consumer()
    {
        // Single requires the example to have exactly one job type.
        var jobType = (await _host.Get($"{Api}/job-types")).EnumerateArray().Single();

        Assert.Equal("ArchiveOrders", jobType.GetProperty("name").GetString());
        Assert.Equal(1, jobType.GetProperty("activeJobCount").GetInt32());
        // The active job's instance address ends with the name of the job consumer's endpoint.
        Assert.EndsWith("/archive-orders", jobType.GetProperty("activeJobs")[0].GetProperty("instanceAddress").GetString());

        var jobConsumer = (await _host.Get($"{Api}/endpoints/archive-orders")).GetProperty("jobConsumers").EnumerateArray().Single();
        // The type name is shown with its generic argument in angle brackets.
        Assert.Equal("StartJobConsumer<ArchiveOrders>", jobConsumer.GetProperty("typeName").GetString());
        Assert.Equal("ArchiveOrders", jobConsumer.GetProperty("messageTypes")[0].GetProperty("typeName").GetString());
    }

    [Fact]
    public void A_job_consumer_files_a_message_type_other_than_its_job_with_the_job_consumer()
    {
        // A bare endpoint metadata object that the observer fills in; only its JobConsumers and
        // MessageTypes are checked.
        var endpoint = new ReceiveEndpointMetadata();
        var observer = new EndpointMetadataObserver(new BusMetadata(typeof(IBus), "bus"), endpoint);

        // The test configures the consumer first, then a message type other than its job type,
        // ArchiveOrders. That message must be filed both under the job consumer and among the
        // endpoint's message types.
        observer.ConsumerConfigured(new StubConsumerConfigurator<StartJobConsumer<ArchiveOrders>>());
        observer.ConsumerMessageConfigured(new StubConsumerMessageConfigurator<StartJobConsumer<ArchiveOrders>, SubmitOrder>());

        Assert.Equal([typeof(SubmitOrder)], endpoint.JobConsumers[typeof(StartJobConsumer<ArchiveOrders>)].Messages.Keys);
        Assert.Equal([typeof(SubmitOrder)], endpoint.MessageTypes.Keys);
    }

    [Fact]
    public async Task A_job_type_is_found_by_id_and_an_unknown_id_is_not_found()
    {
        var id = (await _host.Get($"{Api}/job-types"))[0].GetProperty("id").GetString();

        Assert.Equal("ArchiveOrders", (await _host.Get($"{Api}/job-types/{id}")).GetProperty("name").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await _host.CreateClient().GetAsync($"{Api}/job-types/{Guid.NewGuid()}")).StatusCode);
    }

    [Fact]
    public async Task Without_a_job_store_jobs_come_from_signal_messages_and_are_asked_for_their_state()
    {
        // Maps each state to its job id; ToDictionary would throw if two jobs shared a state,
        // which the four distinct states rule out.
        var ids = (await _host.Get($"{Api}/jobs")).EnumerateArray().ToDictionary(x => x.GetProperty("currentState").GetString()!,
            x => x.GetProperty("id").GetString());
        // Four messages: a slot-wait message for the waiting-for-slot job, and a status-check
        // message whose "message" is an array using a capitalised JobId key for the completed job.
        // There is also a SubmitOrder message, which is not a job service type, naming the started
        // job, and a message whose body is not JSON. Only the first two jobs are expected back, so
        // the last two messages must yield nothing.
        var transport = new SignalTransport(
            Message("urn:message:MassTransit.JobService.Messages:JobSlotWaitElapsed", $"{{\"message\":{{\"jobId\":\"{ids["WaitingForSlot"]}\"}}}}"),
            Message("urn:message:MassTransit.JobService.Messages:JobStatusCheckRequested", $"{{\"message\":[{{\"JobId\":\"{ids["Completed"]}\"}}]}}"),
            Message("urn:message:Example.Orders:SubmitOrder", $"{{\"jobId\":\"{ids["Started"]}\"}}"),
            Message("urn:message:MassTransit.JobService.Messages:JobSlotWaitElapsed", "not json"));
        // The real explorer from the host still supplies the bus list; only the transport and the
        // job explorer are replaced.
        var explorer = new NoJobStoreExplorer(_host.Services.GetRequiredService<IBusMetadataExplorer>(), transport);

        var jobs = await new MassTransitJobsService(explorer, _host.Services).GetJobs("bus");

        // Exactly the two jobs named by job service messages come back, completed first, and each
        // carries the state it was asked for.
        Assert.Equal([ids["Completed"], ids["WaitingForSlot"]], jobs.Select(x => x.Id));
        Assert.Equal("Completed", jobs[0].CurrentState);
        Assert.True(jobs[0].IsRunning);
        Assert.True(jobs[1].IsWaiting);
    }

    static TransportMessageMetadata Message(string messageType, string body)
    {
        // All messages sit in the same "job-service" queue of type "queue"; only the message type
        // and body differ.
        return new TransportMessageMetadata { QueueName = "job-service", QueueType = "queue", MessageType = messageType, Body = body };
    }


    /// <summary>
    /// Delegates the bus list to the real explorer, returns the same transport for any bus name,
    /// and returns no job explorer, so it looks like a bus without a job store.
    /// </summary>
    class NoJobStoreExplorer :
        IBusMetadataExplorer
    {
        readonly IBusMetadataExplorer _explorer;
        readonly ITransportMetadataExplorer _transport;

        public NoJobStoreExplorer(IBusMetadataExplorer explorer, ITransportMetadataExplorer transport)
        {
            _explorer = explorer;
            _transport = transport;
        }

        public IEnumerable<BusMetadata> Buses => _explorer.Buses;

        public ITransportMetadataExplorer? GetTransportMetadataExplorer(string? busName = null) => _transport;

        public IJobMetadataExplorer? GetJobMetadataExplorer(string? busName = null) => null;
    }


    /// <summary>
    /// Only GetMessages is implemented. All other members throw NotSupportedException, so the test
    /// fails loudly if the jobs service calls anything else.
    /// </summary>
    class SignalTransport :
        ITransportMetadataExplorer
    {
        readonly TransportMessageMetadata[] _messages;

        public SignalTransport(params TransportMessageMetadata[] messages)
        {
            _messages = messages;
        }

        public Task<TransportMessageMetadataResult?> GetMessages(string? queueName = null, string? queueType = null, int page = 1, int pageSize = 20,
            CancellationToken cancellationToken = default, MessageFilterSpecification? filterSpecification = null)
        {
            // Paging is by position only; queue name, type and filter are ignored. Page 1 with
            // size 20 skips 0 and returns all four messages, while page 2 skips 20 and returns
            // none. TotalCount is always the full count.
            var items = _messages.Skip((page - 1) * pageSize).Take(pageSize).ToList();

            return Task.FromResult<TransportMessageMetadataResult?>(new TransportMessageMetadataResult { TotalCount = _messages.Length, Items = items });
        }

        public TransportMetadataCapabilities GetCapabilities() => throw new NotSupportedException();

        public Task<QueueMetadataResult> GetQueues(int page = 1, int pageSize = 20, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();

        public Task<QueueMetadata?> GetQueue(string queueName, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public Task<SourceMetadataResult?> GetSources(int page = 1, int pageSize = 20, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();

        public Task<SourceMetadata?> GetSource(string sourceName, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public Task<SubscriptionMetadataResult?> GetSubscriptions(int page = 1, int pageSize = 20, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();

        public Task<SubscriptionMetadataResult?> GetQueueSubscriptions(string queueName, int page = 1, int pageSize = 20,
            CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public Task<TransportMessageMetadataResult?> GetQueueMessages(string queueName, string? queueType = null, int page = 1, int pageSize = 20,
            CancellationToken cancellationToken = default, MessageFilterSpecification? filterSpecification = null) => throw new NotSupportedException();

        public Task<TransportMessageSummaryMetadata> GetMessageSummary(string? queueName = null, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();

        public Task<int> PurgeQueue(string queueName, string? queueType = null, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();

        public Task<int> RequeueMessage(long messageDeliveryId, string targetQueueType = "queue", CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();

        public Task<int> RequeueMessages(string queueName, string sourceQueueType, int messageCount, string targetQueueType = "queue",
            CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }
}
