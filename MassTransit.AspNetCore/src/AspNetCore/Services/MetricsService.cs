/*
 * Collects per-bus message counters and timings in memory and serves them as snapshots or as a
 * server-sent event stream. The Record* methods check Enabled, take the single shared lock, find
 * or create the bus state, then update running totals, the time-bucket ring, and the per-endpoint
 * and per-component maps. Every 256 writes to a bus, a maintenance pass prunes idle or excess
 * entries. GetSnapshot reads the same state under the same lock to build totals, per-second rates,
 * chart points and ranked endpoint and component lists, and WriteSseStream repeats it on a timer.
 */
using System.Text.Json;
using MassTransit.AspNetCore.Contracts;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;

namespace MassTransit.AspNetCore.Services;

public class MetricsService : IMetricsService
{
    /// <summary>
    /// Read on each use, not copied, so option values are taken again on every call.
    /// </summary>
    private readonly IOptions<MassTransitDashboardOptions> _options;
    /// <summary>
    /// Bus names are matched without regard to case, so "Orders" and "orders" share one state.
    /// </summary>
    private readonly Dictionary<string, BusMetricsState> _metrics = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One lock guards the whole _metrics map and every nested state object, whichever bus is
    /// touched, because the dictionaries and counters inside are plain non-concurrent types.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// Upper bounds in milliseconds shared by every histogram. A value above the last bound, 60000,
    /// falls into an extra overflow slot.
    /// </summary>
    private static readonly double[] HistogramBoundsMs =
    [
        1, 2, 5, 10, 25, 50, 100, 250, 500, 1000, 2500, 5000, 10000, 30000, 60000
    ];

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public MetricsService(IOptions<MassTransitDashboardOptions> options)
    {
        _options = options;
    }

    /// <summary>
    /// Gates only recording. GetSnapshot and WriteSseStream still answer when metrics are disabled,
    /// returning whatever was gathered earlier or an empty snapshot.
    /// </summary>
    public bool Enabled => _options.Value.Metrics.Enabled;

    /// <summary>
    /// Counts one received message in three places: the bus total, the current time bucket and the
    /// endpoint. It then lets maintenance run. RecordPublished, RecordSent and RecordFault follow
    /// the same order with their own counters.
    /// </summary>
    public void RecordReceived(string busName, string endpointName)
    {
        if (!Enabled)
            return;

        lock (_lock)
        {
            var state = GetOrAddState(busName);
            var now = DateTimeOffset.UtcNow;

            state.TotalReceived++;
            UpdateBucket(state, now, bucket => bucket.Received++);
            UpdateEndpoint(state, endpointName, now, endpoint => endpoint.Received++);
            RunMaintenanceIfNeeded(state, now);
        }
    }

    /// <summary>
    /// Gets its result from RecordConsumeCore. A successful consume counts only as consumed.
    /// </summary>
    public void RecordConsumed(string busName, string endpointName, string componentName, string category, TimeSpan duration, DateTime? sentTime)
    {
        if (!Enabled)
            return;

        RecordConsumeCore(busName, endpointName, componentName, category, duration, sentTime, faulted: false);
    }

    /// <summary>
    /// A faulted consume counts as consumed and also as faulted.
    /// </summary>
    public void RecordConsumeFault(string busName, string endpointName, string componentName, string category, TimeSpan duration, DateTime? sentTime)
    {
        if (!Enabled)
            return;

        RecordConsumeCore(busName, endpointName, componentName, category, duration, sentTime, faulted: true);
    }

    public void RecordPublished(string busName, string endpointName)
    {
        if (!Enabled)
            return;

        lock (_lock)
        {
            var state = GetOrAddState(busName);
            var now = DateTimeOffset.UtcNow;

            state.TotalPublished++;
            UpdateBucket(state, now, bucket => bucket.Published++);
            UpdateEndpoint(state, endpointName, now, endpoint => endpoint.Published++);
            RunMaintenanceIfNeeded(state, now);
        }
    }

    public void RecordSent(string busName, string endpointName)
    {
        if (!Enabled)
            return;

        lock (_lock)
        {
            var state = GetOrAddState(busName);
            var now = DateTimeOffset.UtcNow;

            state.TotalSent++;
            UpdateBucket(state, now, bucket => bucket.Sent++);
            UpdateEndpoint(state, endpointName, now, endpoint => endpoint.Sent++);
            RunMaintenanceIfNeeded(state, now);
        }
    }

    /// <summary>
    /// Unlike RecordConsumeFault, this adds to Faulted alone and touches no consume count, duration
    /// or latency.
    /// </summary>
    public void RecordFault(string busName, string endpointName)
    {
        if (!Enabled)
            return;

        lock (_lock)
        {
            var state = GetOrAddState(busName);
            var now = DateTimeOffset.UtcNow;

            state.TotalFaulted++;
            UpdateBucket(state, now, bucket => bucket.Faulted++);
            UpdateEndpoint(state, endpointName, now, endpoint => endpoint.Faulted++);
            RunMaintenanceIfNeeded(state, now);
        }
    }

    /// <summary>
    /// Builds a point-in-time view of one bus. The window is the caller's windowSeconds or the
    /// configured one, never below 10 seconds; the bucket size is never below 1. An unknown bus
    /// gets a response carrying only name, time and window. Rates divide the sum of the window's
    /// bucket counts by the window length, so 600 consumes over a 300-second window give 2.0 per
    /// second. The endpoint list keeps only endpoints with at least one consume, ranked by consumed
    /// then received. The component list allows twice endpointLimit, so the default 25 allows 50
    /// components.
    /// </summary>
    public MetricsSnapshotResponse GetSnapshot(string busName, int? windowSeconds = null, int endpointLimit = 25)
    {
        if (string.IsNullOrWhiteSpace(busName))
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(busName));

        var options = _options.Value.Metrics;
        var bucketSeconds = Math.Max(options.BucketSeconds, 1);
        var configuredWindowSeconds = Math.Max(options.WindowSeconds, 10);
        var effectiveWindowSeconds = Math.Max(windowSeconds ?? configuredWindowSeconds, 10);

        lock (_lock)
        {
            // This read path never creates state, so asking about a bus that has not recorded
            // anything leaves _metrics unchanged.
            if (!_metrics.TryGetValue(busName, out var state))
            {
                return new MetricsSnapshotResponse
                {
                    BusName = busName,
                    Timestamp = DateTimeOffset.UtcNow,
                    WindowSeconds = effectiveWindowSeconds
                };
            }

            var points = BuildPoints(state, effectiveWindowSeconds, bucketSeconds);

            var windowReceived = points.Sum(x => x.Received);
            var windowConsumed = points.Sum(x => x.Consumed);
            var windowPublished = points.Sum(x => x.Published);
            var windowSent = points.Sum(x => x.Sent);
            var windowFaulted = points.Sum(x => x.Faulted);

            return new MetricsSnapshotResponse
            {
                BusName = busName,
                Timestamp = DateTimeOffset.UtcNow,
                WindowSeconds = effectiveWindowSeconds,
                Totals = new MetricsTotalsResponse
                {
                    Received = state.TotalReceived,
                    Consumed = state.TotalConsumed,
                    Published = state.TotalPublished,
                    Sent = state.TotalSent,
                    Faulted = state.TotalFaulted,
                    ConsumeDurationMsAvg = state.TotalConsumed > 0 ? state.TotalConsumeDurationMs / state.TotalConsumed : 0,
                    ConsumeDurationMsMax = state.MaxConsumeDurationMs,
                    ConsumeDurationMsP95 = state.ConsumeDurationHistogram.GetPercentile(0.95),
                    ConsumeLatencyMsAvg = state.LatencyCount > 0 ? state.TotalLatencyMs / state.LatencyCount : 0,
                    ConsumeLatencyMsMax = state.MaxLatencyMs,
                    ConsumeLatencyMsP95 = state.ConsumeLatencyHistogram.GetPercentile(0.95)
                },
                Rates = new MetricsRatesResponse
                {
                    ReceivedPerSecond = windowReceived / (double)effectiveWindowSeconds,
                    ConsumedPerSecond = windowConsumed / (double)effectiveWindowSeconds,
                    PublishedPerSecond = windowPublished / (double)effectiveWindowSeconds,
                    SentPerSecond = windowSent / (double)effectiveWindowSeconds,
                    FaultedPerSecond = windowFaulted / (double)effectiveWindowSeconds
                },
                Points = points,
                Endpoints = state.Endpoints
                    .Where(x => x.Value.Consumed > 0)
                    .OrderByDescending(x => x.Value.Consumed)
                    .ThenByDescending(x => x.Value.Received)
                    .Take(Math.Max(endpointLimit, 1))
                    .Select(x => new EndpointMetricsResponse
                    {
                        EndpointName = x.Key,
                        Received = x.Value.Received,
                        Consumed = x.Value.Consumed,
                        Faulted = x.Value.Faulted,
                        ConsumeDurationMsAvg = x.Value.ConsumeDurationCount > 0 ? x.Value.ConsumeDurationMs / x.Value.ConsumeDurationCount : 0,
                        ConsumeDurationMsP95 = x.Value.ConsumeDurationHistogram.GetPercentile(0.95),
                        ConsumeLatencyMsAvg = x.Value.LatencyCount > 0 ? x.Value.LatencyMs / x.Value.LatencyCount : 0,
                        ConsumeLatencyMsP95 = x.Value.ConsumeLatencyHistogram.GetPercentile(0.95)
                    })
                    .ToList(),
                Components = state.Components
                    .OrderByDescending(x => x.Value.Consumed)
                    .ThenByDescending(x => x.Value.Faulted)
                    .Take(Math.Max(endpointLimit * 2, 1))
                    .Select(x => new ComponentMetricsResponse
                    {
                        Name = x.Key,
                        Category = x.Value.Category,
                        EndpointName = x.Value.GetTopEndpointName(),
                        Consumed = x.Value.Consumed,
                        Faulted = x.Value.Faulted,
                        ConsumeDurationMsAvg = x.Value.ConsumeDurationCount > 0 ? x.Value.ConsumeDurationMs / x.Value.ConsumeDurationCount : 0,
                        ConsumeDurationMsP95 = x.Value.ConsumeDurationHistogram.GetPercentile(0.95),
                        ConsumeLatencyMsAvg = x.Value.LatencyCount > 0 ? x.Value.LatencyMs / x.Value.LatencyCount : 0,
                        ConsumeLatencyMsP95 = x.Value.ConsumeLatencyHistogram.GetPercentile(0.95)
                    })
                    .ToList()
            };
        }
    }

    /// <summary>
    /// Sets the event-stream headers, then loops until cancelled. Each pass serializes a fresh
    /// snapshot in camelCase and writes one event made of id, event and data lines ended by a blank
    /// line. It flushes so the client gets it at once and then waits at least one second.
    /// Cancellation, a disposed response or an I/O error from a dropped client ends the loop
    /// quietly. Any other exception, such as the ArgumentException for a blank bus name, propagates
    /// to the caller.
    /// </summary>
    public async Task WriteSseStream(string busName, HttpResponse response, CancellationToken cancellationToken)
    {
        response.Headers.ContentType = "text/event-stream";
        response.Headers.CacheControl = "no-cache";
        response.Headers.Connection = "keep-alive";

        var intervalSeconds = Math.Max(1, _options.Value.Metrics.StreamIntervalSeconds);
        long eventId = 0;

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var snapshot = GetSnapshot(busName);
                var json = JsonSerializer.Serialize(snapshot, SerializerOptions);

                // The id starts at 1 and rises by one per event on this stream only. Each
                // connection keeps its own counter.
                await response.WriteAsync($"id: {Interlocked.Increment(ref eventId)}\n", cancellationToken).ConfigureAwait(false);
                await response.WriteAsync("event: metrics\n", cancellationToken).ConfigureAwait(false);
                await response.WriteAsync($"data: {json}\n\n", cancellationToken).ConfigureAwait(false);
                await response.Body.FlushAsync(cancellationToken).ConfigureAwait(false);

                await Task.Delay(TimeSpan.FromSeconds(intervalSeconds), cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (IOException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Shared by the two consume recorders, which have already checked Enabled. The time, the
    /// duration clamped to zero or more, and the latency are worked out before the lock so the
    /// locked section stays short. Inside the lock the same sample reaches four places: bus totals
    /// and histograms, the time bucket, the endpoint and the component. Latency is added only when
    /// a sent time was given, so latency averages divide by LatencyCount rather than by the consume
    /// count.
    /// </summary>
    private void RecordConsumeCore(
        string busName,
        string endpointName,
        string componentName,
        string category,
        TimeSpan duration,
        DateTime? sentTime,
        bool faulted)
    {
        var now = DateTimeOffset.UtcNow;
        var durationMs = Math.Max(0, duration.TotalMilliseconds);
        var latencyMs = GetLatencyMilliseconds(sentTime, now);

        lock (_lock)
        {
            var state = GetOrAddState(busName);

            state.TotalConsumed++;
            state.TotalConsumeDurationMs += durationMs;
            // Keeps the largest duration seen since the bus state was created. Nothing in this
            // class resets it.
            state.MaxConsumeDurationMs = Math.Max(state.MaxConsumeDurationMs, durationMs);
            state.ConsumeDurationHistogram.Add(durationMs);

            if (faulted)
                state.TotalFaulted++;

            if (latencyMs.HasValue)
            {
                state.TotalLatencyMs += latencyMs.Value;
                state.LatencyCount++;
                state.MaxLatencyMs = Math.Max(state.MaxLatencyMs, latencyMs.Value);
                state.ConsumeLatencyHistogram.Add(latencyMs.Value);
            }

            // Time buckets keep sums and counts only, with no histograms, so chart points can show
            // averages but not percentiles.
            UpdateBucket(state, now, bucket =>
            {
                bucket.Consumed++;
                if (faulted)
                    bucket.Faulted++;
                bucket.ConsumeDurationMs += durationMs;
                bucket.ConsumeDurationCount++;
                if (latencyMs.HasValue)
                {
                    bucket.LatencyMs += latencyMs.Value;
                    bucket.LatencyCount++;
                }
            });

            UpdateEndpoint(state, endpointName, now, endpoint =>
            {
                endpoint.Consumed++;
                if (faulted)
                    endpoint.Faulted++;
                endpoint.ConsumeDurationMs += durationMs;
                endpoint.ConsumeDurationCount++;
                endpoint.ConsumeDurationHistogram.Add(durationMs);
                if (latencyMs.HasValue)
                {
                    endpoint.LatencyMs += latencyMs.Value;
                    endpoint.LatencyCount++;
                    endpoint.ConsumeLatencyHistogram.Add(latencyMs.Value);
                }
            });

            UpdateComponent(state, componentName, category, endpointName, now, component =>
            {
                component.Consumed++;
                if (faulted)
                    component.Faulted++;
                component.ConsumeDurationMs += durationMs;
                component.ConsumeDurationCount++;
                component.ConsumeDurationHistogram.Add(durationMs);
                if (latencyMs.HasValue)
                {
                    component.LatencyMs += latencyMs.Value;
                    component.LatencyCount++;
                    component.ConsumeLatencyHistogram.Add(latencyMs.Value);
                }
            });

            RunMaintenanceIfNeeded(state, now);
        }
    }

    /// <summary>
    /// Sizes a new bus's ring from options read at creation time. With BucketSeconds 5 and
    /// WindowSeconds 300 it gets 300/5 + 16 = 76 buckets. With 1-second buckets and a 10-second
    /// window it gets max(32, 26) = 32. The extra slots give some headroom beyond the configured
    /// window before a slot is reused.
    /// </summary>
    private BusMetricsState GetOrAddState(string busName)
    {
        if (_metrics.TryGetValue(busName, out var existing))
            return existing;

        var options = _options.Value.Metrics;
        var bucketSeconds = Math.Max(options.BucketSeconds, 1);
        var windowSeconds = Math.Max(options.WindowSeconds, 10);
        var ringSize = Math.Max(32, (windowSeconds / bucketSeconds) + 16);
        var created = new BusMetricsState(ringSize);
        _metrics[busName] = created;

        return created;
    }

    /// <summary>
    /// Maps a time to a ring slot by bucket number modulo ring length. At Unix second 1000003 with
    /// 5-second buckets, the bucket time is 1000000 and its number 200000 gives slot 200000 % 76 =
    /// 44. A slot holding an older bucket time is reset before use, which is how old data ages out
    /// of the ring.
    /// </summary>
    private void UpdateBucket(BusMetricsState state, DateTimeOffset timestamp, Action<BucketMetrics> update)
    {
        var bucketTimestampUnix = GetBucketTimestampUnix(timestamp);
        var index = (int)(bucketTimestampUnix / Math.Max(1, _options.Value.Metrics.BucketSeconds) % state.Buckets.Length);
        // Only reached for times before 1970, where the remainder can be negative.
        if (index < 0)
            index += state.Buckets.Length;

        var ringBucket = state.Buckets[index];
        if (ringBucket.TimestampUnix != bucketTimestampUnix)
        {
            ringBucket.TimestampUnix = bucketTimestampUnix;
            ringBucket.Metrics.Reset();
        }

        update(ringBucket.Metrics);
    }

    /// <summary>
    /// Creates the endpoint on first sight and stamps LastSeenUtc before the update. Maintenance
    /// uses that stamp to decide what to prune.
    /// </summary>
    private void UpdateEndpoint(BusMetricsState state, string endpointName, DateTimeOffset now, Action<EndpointMetricsState> update)
    {
        if (!state.Endpoints.TryGetValue(endpointName, out var endpoint))
        {
            endpoint = new EndpointMetricsState();
            state.Endpoints[endpointName] = endpoint;
        }

        endpoint.LastSeenUtc = now;
        update(endpoint);
    }

    /// <summary>
    /// Blank names and categories become "unknown", so every unnamed consumer shares one component
    /// entry. A component first recorded with an unknown category takes the first real category
    /// seen later, but a known category is never replaced.
    /// </summary>
    private void UpdateComponent(
        BusMetricsState state,
        string componentName,
        string category,
        string endpointName,
        DateTimeOffset now,
        Action<ComponentMetricsState> update)
    {
        componentName = string.IsNullOrWhiteSpace(componentName) ? "unknown" : componentName;
        category = string.IsNullOrWhiteSpace(category) ? "unknown" : category;

        if (!state.Components.TryGetValue(componentName, out var component))
        {
            component = new ComponentMetricsState
            {
                Category = category
            };
            state.Components[componentName] = component;
        }
        else if (component.Category == "unknown" && category != "unknown")
        {
            component.Category = category;
        }

        component.LastSeenUtc = now;
        UpdateComponentEndpointCount(component.EndpointCounts, endpointName);
        update(component);
    }

    /// <summary>
    /// Counts how often a component runs on each endpoint, keeping at most MaxComponentEndpoints
    /// names (never below 1). When full, the entry with the lowest count is dropped to make room.
    /// With a limit of 3 and counts {a:5, b:1, c:2}, a new endpoint d removes b and starts at 1.
    /// </summary>
    private void UpdateComponentEndpointCount(Dictionary<string, long> endpointCounts, string endpointName)
    {
        if (endpointCounts.TryGetValue(endpointName, out var existing))
        {
            endpointCounts[endpointName] = existing + 1;
            return;
        }

        var maxEndpoints = Math.Max(_options.Value.Metrics.MaxComponentEndpoints, 1);
        if (endpointCounts.Count >= maxEndpoints)
        {
            var removalKey = endpointCounts
                .OrderBy(x => x.Value)
                .Select(x => x.Key)
                .FirstOrDefault();

            if (!string.IsNullOrWhiteSpace(removalKey))
                endpointCounts.Remove(removalKey);
        }

        endpointCounts[endpointName] = 1;
    }

    /// <summary>
    /// Runs its body only on every 256th write to this bus, keeping the scans off most calls. It
    /// first drops endpoints and components idle longer than InactiveEvictionSeconds, which is
    /// never below 30. Then, if either map is still above its per-bus limit, it drops the least
    /// recently seen entries until the count equals the limit. Dropped entries take their totals
    /// and histograms with them, while the bus totals remain.
    /// </summary>
    private void RunMaintenanceIfNeeded(BusMetricsState state, DateTimeOffset now)
    {
        state.WriteCount++;
        if (state.WriteCount % 256 != 0)
            return;

        var options = _options.Value.Metrics;
        var inactivityWindow = Math.Max(options.InactiveEvictionSeconds, 30);
        var cutoff = now.AddSeconds(-inactivityWindow);

        // Keys are copied into a list first because a Dictionary cannot have entries removed while
        // it is being enumerated.
        var staleEndpoints = state.Endpoints
            .Where(x => x.Value.LastSeenUtc < cutoff)
            .Select(x => x.Key)
            .ToList();
        foreach (var key in staleEndpoints)
            state.Endpoints.Remove(key);

        var staleComponents = state.Components
            .Where(x => x.Value.LastSeenUtc < cutoff)
            .Select(x => x.Key)
            .ToList();
        foreach (var key in staleComponents)
            state.Components.Remove(key);

        var maxEndpoints = Math.Max(options.MaxEndpointsPerBus, 1);
        if (state.Endpoints.Count > maxEndpoints)
        {
            var overflow = state.Endpoints.Count - maxEndpoints;
            var removalKeys = state.Endpoints
                .OrderBy(x => x.Value.LastSeenUtc)
                .Take(overflow)
                .Select(x => x.Key)
                .ToList();
            foreach (var key in removalKeys)
                state.Endpoints.Remove(key);
        }

        var maxComponents = Math.Max(options.MaxComponentsPerBus, 1);
        if (state.Components.Count > maxComponents)
        {
            var overflow = state.Components.Count - maxComponents;
            var removalKeys = state.Components
                .OrderBy(x => x.Value.LastSeenUtc)
                .Take(overflow)
                .Select(x => x.Key)
                .ToList();
            foreach (var key in removalKeys)
                state.Components.Remove(key);
        }
    }

    /// <summary>
    /// Selects ring buckets whose start time lies from endUnix minus the window up to endUnix, both
    /// ends included, oldest first. At Unix second 1000003 with 5-second buckets and a 300-second
    /// window, end is 1000000 and start is 999700, so up to 61 buckets qualify. Buckets with no
    /// traffic are absent rather than zero-filled. If none qualify, a single all-zero point at
    /// endUnix is returned so the chart still has a time.
    /// </summary>
    private List<MetricsPointResponse> BuildPoints(BusMetricsState state, int windowSeconds, int bucketSeconds)
    {
        var nowUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Rounds the current time down to a bucket boundary, matching GetBucketTimestampUnix, so
        // the bucket now being filled is included.
        var endUnix = nowUnix - (nowUnix % bucketSeconds);
        var startUnix = endUnix - Math.Max(windowSeconds, bucketSeconds);

        var points = state.Buckets
            .Where(x => x.TimestampUnix >= startUnix && x.TimestampUnix <= endUnix)
            .OrderBy(x => x.TimestampUnix)
            .Select(x => new MetricsPointResponse
            {
                Timestamp = DateTimeOffset.FromUnixTimeSeconds(x.TimestampUnix),
                Received = x.Metrics.Received,
                Consumed = x.Metrics.Consumed,
                Published = x.Metrics.Published,
                Sent = x.Metrics.Sent,
                Faulted = x.Metrics.Faulted,
                ConsumeDurationMsAvg = x.Metrics.ConsumeDurationCount > 0
                    ? x.Metrics.ConsumeDurationMs / x.Metrics.ConsumeDurationCount
                    : 0,
                ConsumeLatencyMsAvg = x.Metrics.LatencyCount > 0
                    ? x.Metrics.LatencyMs / x.Metrics.LatencyCount
                    : 0
            })
            .ToList();

        if (points.Count > 0)
            return points;

        return
        [
            new MetricsPointResponse
            {
                Timestamp = DateTimeOffset.FromUnixTimeSeconds(endUnix),
                Received = 0,
                Consumed = 0,
                Published = 0,
                Sent = 0,
                Faulted = 0
            }
        ];
    }

    /// <summary>
    /// Rounds a time down to the start of its bucket. With 5-second buckets, second 1000003 becomes
    /// 1000000.
    /// </summary>
    private long GetBucketTimestampUnix(DateTimeOffset timestamp)
    {
        var bucketSeconds = Math.Max(1, _options.Value.Metrics.BucketSeconds);
        var unix = timestamp.ToUnixTimeSeconds();
        return unix - (unix % bucketSeconds);
    }

    /// <summary>
    /// Measures from the message's sent time to now. It returns null when no sent time is given, so
    /// the sample is left out of latency figures. A negative gap, with the sent time ahead of this
    /// clock, counts as 0.
    /// </summary>
    private static double? GetLatencyMilliseconds(DateTime? sentTime, DateTimeOffset now)
    {
        if (!sentTime.HasValue)
            return null;

        var latency = now - new DateTimeOffset(sentTime.Value);
        return latency.TotalMilliseconds >= 0 ? latency.TotalMilliseconds : 0;
    }

    /// <summary>
    /// Everything tracked for one bus. Every field is read and written only while the service's
    /// lock is held.
    /// </summary>
    private sealed class BusMetricsState
    {
        public BusMetricsState(int ringSize)
        {
            Buckets = Enumerable.Range(0, ringSize)
                .Select(_ => new RingBucket())
                .ToArray();
        }

        public long TotalReceived { get; set; }
        public long TotalConsumed { get; set; }
        public long TotalPublished { get; set; }
        public long TotalSent { get; set; }
        public long TotalFaulted { get; set; }
        public double TotalConsumeDurationMs { get; set; }
        public double MaxConsumeDurationMs { get; set; }
        public double TotalLatencyMs { get; set; }
        public long LatencyCount { get; set; }
        public double MaxLatencyMs { get; set; }

        /// <summary>
        /// Counts writes of all kinds to this bus. It is used only to space out maintenance runs.
        /// </summary>
        public long WriteCount { get; set; }

        public RingBucket[] Buckets { get; }
        public Dictionary<string, EndpointMetricsState> Endpoints { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, ComponentMetricsState> Components { get; } = new(StringComparer.OrdinalIgnoreCase);
        public LatencyHistogram ConsumeDurationHistogram { get; } = new(HistogramBoundsMs);
        public LatencyHistogram ConsumeLatencyHistogram { get; } = new(HistogramBoundsMs);
    }

    /// <summary>
    /// One ring slot. TimestampUnix tells which bucket its Metrics currently belong to; a new slot
    /// holds 0 until first use.
    /// </summary>
    private sealed class RingBucket
    {
        public long TimestampUnix { get; set; }
        public BucketMetrics Metrics { get; } = new();
    }

    /// <summary>
    /// Sums for one time bucket. Durations and latencies are kept as totals plus counts so averages
    /// are worked out when read.
    /// </summary>
    private sealed class BucketMetrics
    {
        public static readonly BucketMetrics Empty = new();

        public long Received { get; set; }
        public long Consumed { get; set; }
        public long Published { get; set; }
        public long Sent { get; set; }
        public long Faulted { get; set; }
        public double ConsumeDurationMs { get; set; }
        public long ConsumeDurationCount { get; set; }
        public double LatencyMs { get; set; }
        public long LatencyCount { get; set; }

        public void Reset()
        {
            Received = 0;
            Consumed = 0;
            Published = 0;
            Sent = 0;
            Faulted = 0;
            ConsumeDurationMs = 0;
            ConsumeDurationCount = 0;
            LatencyMs = 0;
            LatencyCount = 0;
        }
    }

    /// <summary>
    /// Per-endpoint running counters. Unlike time buckets, these grow for as long as the endpoint
    /// survives maintenance.
    /// </summary>
    private sealed class EndpointMetricsState
    {
        public DateTimeOffset LastSeenUtc { get; set; }
        public long Received { get; set; }
        public long Consumed { get; set; }
        public long Published { get; set; }
        public long Sent { get; set; }
        public long Faulted { get; set; }
        public double ConsumeDurationMs { get; set; }
        public long ConsumeDurationCount { get; set; }
        public double LatencyMs { get; set; }
        public long LatencyCount { get; set; }
        public LatencyHistogram ConsumeDurationHistogram { get; } = new(HistogramBoundsMs);
        public LatencyHistogram ConsumeLatencyHistogram { get; } = new(HistogramBoundsMs);
    }

    private sealed class ComponentMetricsState
    {
        public DateTimeOffset LastSeenUtc { get; set; }
        public string Category { get; set; } = "unknown";
        public long Consumed { get; set; }
        public long Faulted { get; set; }
        public double ConsumeDurationMs { get; set; }
        public long ConsumeDurationCount { get; set; }
        public double LatencyMs { get; set; }
        public long LatencyCount { get; set; }
        public Dictionary<string, long> EndpointCounts { get; } = new(StringComparer.OrdinalIgnoreCase);
        public LatencyHistogram ConsumeDurationHistogram { get; } = new(HistogramBoundsMs);
        public LatencyHistogram ConsumeLatencyHistogram { get; } = new(HistogramBoundsMs);

        /// <summary>
        /// Returns the endpoint with the highest count, or null when none are recorded.
        /// </summary>
        public string? GetTopEndpointName()
        {
            return EndpointCounts
                .OrderByDescending(x => x.Value)
                .Select(x => x.Key)
                .FirstOrDefault();
        }
    }

    /// <summary>
    /// A fixed-bucket histogram. Slot i counts values up to _bounds[i] and above the previous
    /// bound, and the last slot counts values above every bound. The bounds array is shared and
    /// never changed.
    /// </summary>
    private sealed class LatencyHistogram
    {
        private readonly double[] _bounds;
        private readonly long[] _counts;

        public LatencyHistogram(double[] bounds)
        {
            _bounds = bounds;
            _counts = new long[_bounds.Length + 1];
        }

        /// <summary>
        /// Linear scan to the first bound not below the value. With the shared bounds, 7 ms passes
        /// 1, 2 and 5 and lands in the slot for 10. A value equal to a bound stays in that bound's
        /// slot.
        /// </summary>
        public void Add(double value)
        {
            var index = 0;
            while (index < _bounds.Length && value > _bounds[index])
                index++;

            _counts[index]++;
        }

        /// <summary>
        /// Returns the upper bound of the slot holding the requested rank, so results are rounded
        /// up to a bound rather than measured values. With 20 samples at 0.95 the threshold is
        /// ceil(19.0) = 19, and the first slot whose running total reaches 19 gives its bound. A
        /// rank falling in the overflow slot reports the last bound, 60000, even for longer values.
        /// An empty histogram returns 0.
        /// </summary>
        public double GetPercentile(double percentile)
        {
            if (percentile <= 0)
                percentile = 0;
            if (percentile > 1)
                percentile = 1;

            var total = _counts.Sum();
            if (total == 0)
                return 0;

            var threshold = (long)Math.Ceiling(total * percentile);
            long cumulative = 0;

            for (var i = 0; i < _counts.Length; i++)
            {
                cumulative += _counts[i];
                if (cumulative >= threshold)
                {
                    return i >= _bounds.Length
                        ? _bounds[^1]
                        : _bounds[i];
                }
            }

            // Reached only through rounding when the threshold exceeds the summed counts.
            return _bounds[^1];
        }
    }
}
