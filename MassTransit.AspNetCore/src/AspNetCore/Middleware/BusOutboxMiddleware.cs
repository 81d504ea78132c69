/*
 * Runs each HTTP request with the bus outbox switched to Scoped or Disabled, depending on the
 * request's endpoint, then commits or aborts the outbox afterward according to BusOutboxOptions.
 * The outbox context's previous mode is restored whether the request succeeds or throws.
 */
using MassTransit.DependencyInjection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;


namespace MassTransit.AspNetCore.Middleware;

public class BusOutboxMiddleware
{
    readonly RequestDelegate _next;
    readonly BusOutboxOptions _options;

    public BusOutboxMiddleware(RequestDelegate next, IOptions<BusOutboxOptions> options)
    {
        _next = next;
        _options = options.Value;
    }

    public async Task Invoke(HttpContext context, IBusOutboxContext outboxContext, ITransactionalOutbox transactionalOutbox)
    {
        var originalMode = outboxContext.Mode;

        var isEnabled = IsOutboxEnabled(context);

        outboxContext.Mode = isEnabled ? BusOutboxMode.Scoped : BusOutboxMode.Disabled;

        try
        {
            await _next.Invoke(context).ConfigureAwait(false);

            // A Commit that throws lands in the catch below, so it can be followed by Abort when
            // AbortOnException is set. The exception is always rethrown.
            if (isEnabled && _options.AutoCommit)
                await transactionalOutbox.Commit(context.RequestAborted).ConfigureAwait(false);
        }
        catch
        {
            if (isEnabled && _options.AbortOnException)
                await transactionalOutbox.Abort(context.RequestAborted).ConfigureAwait(false);

            throw;
        }
        finally
        {
            outboxContext.Mode = originalMode;
        }
    }

    bool IsOutboxEnabled(HttpContext context)
    {
        var endpoint = context.GetEndpoint();
        if (endpoint == null)
            return _options.EnabledByDefault;

        // Disable is checked first, so an endpoint carrying both attributes has the outbox off.
        // Endpoints with neither attribute, and requests with no matched endpoint, use
        // EnabledByDefault.
        if (endpoint.Metadata.GetMetadata<DisableBusOutboxAttribute>() != null)
            return false;

        if (endpoint.Metadata.GetMetadata<EnableBusOutboxAttribute>() != null)
            return true;

        return _options.EnabledByDefault;
    }
}
