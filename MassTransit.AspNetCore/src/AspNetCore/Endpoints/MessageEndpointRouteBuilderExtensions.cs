/*
 * Maps minimal-API HTTP routes onto a route group, so a client can read, requeue and purge the
 * messages of a named bus. Each route's handler is in one of three nested static classes. It binds
 * values from the route, query string or body, calls IQueueService with the bus name from the URL,
 * and returns a 200 result. Read routes return the service result as it is. The four POST routes
 * turn the service's count into a response object, and they are the only routes given the
 * management authorization policy.
 */
namespace MassTransit.AspNetCore.Endpoints
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using AspNetCore;
    using Contracts;
    using Metadata;
    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Routing;
    using Services;


    public static class MessageEndpointRouteBuilderExtensions
    {
        /// <summary>
        /// Every route starts with a required busName segment. The same group is returned so that
        /// the caller can chain further configuration.
        /// </summary>
        public static RouteGroupBuilder MapMessageEndpoints(this RouteGroupBuilder group, string? managementAuthorizationPolicy)
        {
            group.MapGet("/buses/{busName:required}/messages", Messages.GetMessages);
            // The literal summary segment makes this a separate path from the plain messages list
            // above.
            group.MapGet("/buses/{busName:required}/messages/summary", Messages.GetMessageSummary);
            // Fault groups are read with GET. Acting on a group uses the POST routes below, which
            // take a body rather than query values.
            group.MapGet("/buses/{busName:required}/fault-inbox/groups", FaultInbox.GetFaultGroups);
            // Requeue and purge change queue contents, so they sit behind the management policy
            // while the read-only routes do not.
            group.MapPost("/buses/{busName:required}/fault-inbox/groups/requeue", FaultInbox.RequeueFaultGroup)
                .RequireManagementAuthorization(managementAuthorizationPolicy);
            group.MapPost("/buses/{busName:required}/fault-inbox/groups/purge", FaultInbox.PurgeFaultGroup)
                .RequireManagementAuthorization(managementAuthorizationPolicy);
            // Here queueName is one route segment. Subscription queues use the next route, which
            // builds a multi-part name from two segments.
            group.MapGet("/buses/{busName:required}/queues/{queueName}/messages", Messages.GetQueueMessages);
            group.MapGet("/buses/{busName:required}/sources/{sourceName}/subscriptions/{subscriptionName}/messages",
                Messages.GetSubscriptionMessages);
            // The long constraint sends a non-numeric id to a 404 before the handler runs, so it
            // cannot collide with the bulk requeue route.
            group.MapPost("/buses/{busName:required}/messages/{messageDeliveryId:long}/requeue", Requeue.RequeueMessage)
                .RequireManagementAuthorization(managementAuthorizationPolicy);
            // The literal requeue segment never satisfies the long constraint on the
            // single-message route, so the two requeue routes stay distinct.
            group.MapPost("/buses/{busName:required}/messages/requeue", Requeue.RequeueMessages)
                .RequireManagementAuthorization(managementAuthorizationPolicy);

            return group;
        }


        /// <summary>
        /// Handlers for grouped faulted messages. They differ in whether they only read groups or
        /// change queue contents.
        /// </summary>
        static class FaultInbox
        {
            /// <summary>
            /// AsParameters binds each property of the filter separately from the request. With
            /// GET, simple values come from the query string.
            /// </summary>
            public static async Task<IResult> GetFaultGroups(string busName, [AsParameters] FaultGroupFilterSpecification specification,
                IQueueService queueService, CancellationToken cancellationToken)
            {
                var result = await queueService.GetFaultGroups(specification, busName, cancellationToken).ConfigureAwait(false);

                return Results.Ok(result);
            }

            /// <summary>
            /// The group to requeue is read from the JSON body. Its count becomes both Success and
            /// the wording of Message.
            /// </summary>
            public static async Task<IResult> RequeueFaultGroup(string busName, [FromBody] FaultGroupActionSpecification specification,
                IQueueService queueService, CancellationToken cancellationToken)
            {
                var result = await queueService.RequeueFaultGroup(specification, busName, cancellationToken).ConfigureAwait(false);

                // A count of zero is still a 200 response, with Success false, so callers must
                // check Success rather than the status code.
                return Results.Ok(new RequeueResponse
                {
                    Success = result > 0, Message = result > 0 ? $"Requeued {result} messages" : "No messages were requeued",
                });
            }

            /// <summary>
            /// PurgedCount is set even when it is zero. A caller can therefore read the exact
            /// number without parsing Message.
            /// </summary>
            public static async Task<IResult> PurgeFaultGroup(string busName, [FromBody] FaultGroupActionSpecification specification,
                IQueueService queueService, CancellationToken cancellationToken)
            {
                try
                {
                    var result = await queueService.PurgeFaultGroup(specification, busName, cancellationToken).ConfigureAwait(false);

                    return Results.Ok(new PurgeResponse
                    {
                        Success = result > 0, PurgedCount = result, Message = result > 0 ? $"Purged {result} messages" : "No messages were purged",
                    });
                }
                catch (InvalidOperationException ex)
                {
                    // An InvalidOperationException from the purge becomes a 400 carrying its
                    // message; any other exception is not caught here.
                    return Results.BadRequest(ex.Message);
                }
            }
        }


        /// <summary>
        /// Handlers that list messages or summarize them. They share paging defaults of page 1 and
        /// size 20.
        /// </summary>
        static class Messages
        {
            public static async Task<IResult> GetMessages(
                string busName,
                [AsParameters] MessageFilterOptions options,
                IQueueService queueService,
                CancellationToken cancellationToken)
            {
                // Missing paging values default to page 1 of 20 items; values that are present are
                // passed on unchecked, including zero or negative ones.
                var page = options.Page ?? 1;
                // For example, ?page=3 with no pageSize asks the service for page 3 with 20 items.
                var size = options.PageSize ?? 20;
                // The filter copies five optional fields from the query. A field that is left
                // empty is passed through as supplied.
                var filterSpecification = new MessageFilterSpecification
                {
                    QueueName = options.QueueName,
                    QueueType = options.QueueType,
                    MessageType = options.MessageType,
                    ConsumerType = options.ConsumerType,
                    ExceptionType = options.ExceptionType
                };

                // The queue name and type are passed both directly and inside the filter
                // specification, so they must be kept in step if either changes.
                var result = await queueService.GetMessages(options.QueueName, options.QueueType, page, size, busName, cancellationToken,
                    filterSpecification).ConfigureAwait(false);

                return Results.Ok(result);
            }

            /// <summary>
            /// queueName is a non-nullable query parameter, so a request without it fails binding
            /// before the service is called.
            /// </summary>
            public static async Task<IResult> GetMessageSummary(
                string busName,
                [FromQuery] string queueName,
                IQueueService queueService,
                CancellationToken cancellationToken)
            {
                var result = await queueService.GetMessageSummary(queueName, busName, cancellationToken).ConfigureAwait(false);

                return Results.Ok(result);
            }

            /// <summary>
            /// The queue name comes from the route, not the query string. Any QueueName in options
            /// is ignored, and the route value fills both the argument and the filter.
            /// </summary>
            public static async Task<IResult> GetQueueMessages(
                string busName,
                string queueName,
                [AsParameters] MessageFilterOptions options,
                IQueueService queueService,
                CancellationToken cancellationToken)
            {
                var page = options.Page ?? 1;
                var size = options.PageSize ?? 20;
                var filterSpecification = new MessageFilterSpecification
                {
                    QueueName = queueName,
                    QueueType = options.QueueType,
                    MessageType = options.MessageType,
                    ConsumerType = options.ConsumerType,
                    ExceptionType = options.ExceptionType
                };

                var result = await queueService.GetQueueMessages(queueName, options.QueueType, page, size, busName, cancellationToken,
                    filterSpecification).ConfigureAwait(false);

                return Results.Ok(result);
            }

            /// <summary>
            /// For example, sourceName "orders" and subscriptionName "audit" read the queue
            /// "orders/Subscriptions/audit".
            /// </summary>
            public static async Task<IResult> GetSubscriptionMessages(
                string busName,
                string sourceName,
                string subscriptionName,
                [FromQuery] int? page,
                [FromQuery] int? pageSize,
                IQueueService queueService,
                CancellationToken cancellationToken)
            {
                // Paging works as in the other list handlers, but page and pageSize are bound as
                // separate query values instead of through MessageFilterOptions.
                var pageValue = page ?? 1;
                var size = pageSize ?? 20;

                // Construct the queue name in the format sourceName/Subscriptions/subscriptionName
                var queueName = $"{sourceName}/Subscriptions/{subscriptionName}";

                // The filter is passed as null, so only the subscription path and the
                // "subscription" queue type narrow the result.
                var result = await queueService.GetQueueMessages(queueName, "subscription", pageValue, size, busName, cancellationToken, null)
                    .ConfigureAwait(false);

                return Results.Ok(result);
            }
        }


        /// <summary>
        /// Handlers that move faulted messages back for processing, either one delivery or many at
        /// a time.
        /// </summary>
        static class Requeue
        {
            /// <summary>
            /// messageDeliveryId has already passed the long route constraint. targetQueueType is
            /// optional and is passed on as null when absent.
            /// </summary>
            public static async Task<IResult> RequeueMessage(
                string busName,
                long messageDeliveryId,
                [FromQuery] string? targetQueueType,
                IQueueService queueService,
                CancellationToken cancellationToken)
            {
                // The service returns a count even for one delivery. The response below maps it to
                // a yes or no outcome.
                var result = await queueService.RequeueMessage(messageDeliveryId, busName, targetQueueType, cancellationToken)
                    .ConfigureAwait(false);

                // A single delivery counts as requeued when the service reports a count above
                // zero.
                return Results.Ok(new RequeueResponse { Success = result > 0, Message = result > 0 ? "Message requeued" : "Message was not requeued" });
            }

            /// <summary>
            /// One body-bound request drives two different service calls, depending on which fields
            /// it sets.
            /// </summary>
            public static async Task<IResult> RequeueMessages(
                string busName,
                [FromBody] RequeueMessagesRequest request,
                IQueueService queueService,
                CancellationToken cancellationToken)
            {
                // Any one of these fields turns the call into a fault-group requeue limited by
                // MessageCount; with none set, the whole queue is requeued by count instead.
                // QueueName alone does not count as a filter.
                var hasFaultGroupFilter = request.MessageDeliveryId.HasValue
                    || !string.IsNullOrWhiteSpace(request.MessageId)
                    || !string.IsNullOrWhiteSpace(request.MessageType)
                    || !string.IsNullOrWhiteSpace(request.ConsumerType)
                    || !string.IsNullOrWhiteSpace(request.ExceptionType);

                // For example, a body with QueueName "q", MessageType "X" and MessageCount 5 calls
                // RequeueFaultGroup with MaxMessages 5. A body with only QueueName and
                // MessageCount 5 calls RequeueMessages with count 5. SourceQueueType and
                // TargetQueueType are passed through on both paths.
                var result = hasFaultGroupFilter
                    ? await queueService.RequeueFaultGroup(new FaultGroupActionSpecification
                        {
                            QueueName = request.QueueName,
                            QueueType = request.SourceQueueType,
                            MessageDeliveryId = request.MessageDeliveryId,
                            MessageId = request.MessageId,
                            MessageType = request.MessageType,
                            ConsumerType = request.ConsumerType,
                            ExceptionType = request.ExceptionType,
                            TargetQueueType = request.TargetQueueType,
                            MaxMessages = request.MessageCount
                        }, busName, cancellationToken)
                        .ConfigureAwait(false)
                    : await queueService.RequeueMessages(request.QueueName, request.SourceQueueType, request.MessageCount, busName,
                        request.TargetQueueType, cancellationToken).ConfigureAwait(false);

                // The response has the same shape and wording as the fault-group requeue handler,
                // so clients can treat both requeue endpoints alike.
                return Results.Ok(new RequeueResponse
                {
                    Success = result > 0, Message = result > 0 ? $"Requeued {result} messages" : "No messages were requeued",
                });
            }
        }
    }
}
