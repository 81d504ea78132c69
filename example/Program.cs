/*
 * Builds the example web app: it registers the MassTransit dashboard with metrics and flow, a bus
 * outbox and a bus health check. It then connects an in-process bus to an in-memory Azure Service
 * Bus namespace seeded with queues, a topic and messages. The bus gets endpoints for a consumer, a
 * handler, execute and compensate activities, a saga state machine, a job consumer and the job
 * service, and the job service is filled with four jobs in different states. The HTTP routes
 * publish SubmitOrder through the request's IPublishEndpoint.
 */
using Example;
using Example.Orders;
using MassTransit;
using MassTransit.AspNetCore.Endpoints;
using MassTransit.AzureServiceBusTransport.Configuration;
using MassTransit.Monitoring;
using Stubs.Bus;
using Stubs.JobService;
using Stubs.ServiceBus;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddMassTransitDashboard(options =>
{
    options.Metrics.Enabled = true;
    options.Flow.Enabled = true;
});
builder.Services.AddMassTransitBusOutbox();
builder.Services.AddHealthChecks().AddCheck<BusHealthCheck>("bus", tags: ["ready", "live"]);

// One namespace object backs both the administration client and the message client below, so both
// see the same seeded queues and messages.
var serviceBus = new InMemoryServiceBusNamespace(new Uri("sb://example.servicebus.windows.net/"));
ServiceBusSeed.Seed(serviceBus);

builder.Services.AddStubBus(bus =>
{
    bus.UsingServiceBus(new ServiceBusHostConfiguration(new InMemoryServiceBusAdministrationClient(serviceBus),
        new InMemoryServiceBusClient(serviceBus), new ServiceBusHostSettings(serviceBus.ServiceUri)));

    bus.ReceiveEndpoint("submit-order", e => e.Consumer<SubmitOrderConsumer>());
    bus.ReceiveEndpoint("order-audit", e => e.Handler<AuditOrder>(_ => Task.CompletedTask));
    bus.ReceiveEndpoint("allocate-inventory_execute",
        e => e.ExecuteActivity<AllocateInventoryActivity, AllocateInventoryArguments>(new Uri(bus.HostAddress, "allocate-inventory_compensate")));
    bus.ReceiveEndpoint("allocate-inventory_compensate", e => e.CompensateActivity<AllocateInventoryActivity, AllocateInventoryLog>());
    bus.ReceiveEndpoint("order-state", e => e.StateMachineSaga(new OrderStateMachine()));
    bus.ReceiveEndpoint("archive-orders", e => e.JobConsumer<ArchiveOrders>(_ => Task.Delay(TimeSpan.FromSeconds(1))));
    bus.ReceiveEndpoint("job-service", e => e.JobService());
});
builder.Services.AddStubJobService(jobs =>
{
    jobs.Add<ArchiveOrders>(new StubJob { CurrentState = "Started", Started = DateTime.UtcNow.AddMinutes(-2), ProgressValue = 30, ProgressLimit = 120 });
    jobs.Add<ArchiveOrders>(new StubJob { CurrentState = "WaitingForSlot" });
    jobs.Add<ArchiveOrders>(new StubJob { CurrentState = "WaitingToRetry", LastRetryAttempt = 1, NextStartDate = DateTime.UtcNow.AddMinutes(5) });
    jobs.Add<ArchiveOrders>(new StubJob { CurrentState = "Completed", Started = DateTime.UtcNow.AddHours(-1), Completed = DateTime.UtcNow.AddMinutes(-50) });
});

var app = builder.Build();

app.UseBusOutbox();
app.UseMassTransitDashboard();

// IPublishEndpoint resolves to the request scope's StubBusOutbox, so its mode decides whether this
// publish is held or sent at once.
app.MapPost("/orders", async (int quantity, IPublishEndpoint publishEndpoint) =>
{
    var orderId = Guid.NewGuid();
    await publishEndpoint.Publish(new SubmitOrder(orderId, quantity));

    return Results.Accepted(value: new { orderId });
}).EnableBusOutbox();

// Both publish an order and then fail: the outbox drops the publish, unless the route disables the outbox.
var rejected = app.MapGroup("/orders/rejected").EnableBusOutbox();
rejected.MapPost("", RejectOrder);
rejected.MapPost("/unbuffered", RejectOrder).DisableBusOutbox();

app.Run();

static async Task RejectOrder(IPublishEndpoint publishEndpoint)
{
    await publishEndpoint.Publish(new SubmitOrder(Guid.NewGuid(), 1));

    throw new InvalidOperationException("The order was rejected after it was published");
}


public partial class Program;
