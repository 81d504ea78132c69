/*
 * Answers dashboard queries about job-service jobs and job types on a named bus, and publishes
 * cancel requests for jobs. GetJobs reads from the bus's job metadata explorer when there is one.
 * Otherwise it scans queued transport messages of two signal types, takes a JobId from each
 * message body, and asks the job service for each job's state. Both paths build JobModel values
 * and sort them the same way. Per-bus services come from a fresh async scope: the name "bus" uses
 * the plain registrations, and any other name uses the value bound to that bus's type.
 */
namespace MassTransit.AspNetCore.Services
{
    using System.Runtime.CompilerServices;
    using System.Text.Json;
    using MassTransit.AspNetCore.Contracts;
    using MassTransit.AspNetCore.Services;
    using MassTransit.Contracts.JobService;
    using MassTransit.DependencyInjection;
    using MassTransit.Metadata;
    using Microsoft.Extensions.DependencyInjection;


    public class MassTransitJobsService :
        IJobsService
    {
        /// <summary>
        /// Supplies the per-bus job and transport explorers and the list of known buses. Buses are
        /// matched by name, ignoring case.
        /// </summary>
        readonly IBusMetadataExplorer _metadataExplorer;
        /// <summary>
        /// Root provider; each call that needs bus services creates its own async scope from it and
        /// disposes that scope when the call ends.
        /// </summary>
        readonly IServiceProvider _provider;

        /// <summary>
        /// Bounds on the fallback scan: at most 6 × 200 = 1,200 messages are read, the scan stops
        /// at 300 distinct jobs, and at most 12 GetJobState requests run at once.
        /// </summary>
        const int MaxPages = 6;
        const int PageSize = 200;
        const int MaxCandidateJobs = 300;
        const int MaxConcurrentStatusRequests = 12;
        /// <summary>
        /// Sent to the explorer as substring filters; GetSignal matches the same substrings again
        /// on each returned message.
        /// </summary>
        static readonly string[] SignalMessageTypeFilters = ["JobSlotWaitElapsed", "JobStatusCheckRequested"];

        public MassTransitJobsService(IBusMetadataExplorer metadataExplorer, IServiceProvider provider)
        {
            _metadataExplorer = metadataExplorer;
            _provider = provider;
        }

        /// <summary>
        /// Throws for a blank bus name. With a job explorer only its first page of up to 1,000 jobs
        /// is returned, so jobs beyond that are left out.
        /// </summary>
        public async Task<List<JobModel>> GetJobs(string busName, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(busName))
                throw new ArgumentException("Value cannot be null or whitespace.", nameof(busName));

            var explorer = _metadataExplorer.GetJobMetadataExplorer(busName);
            if (explorer is null)
                return await GetJobsFallback(busName, cancellationToken).ConfigureAwait(false);

            var jobsResult = await explorer.GetJobs(page: 1, pageSize: 1000, cancellationToken).ConfigureAwait(false);

            // Running jobs come first, then waiting jobs, then later NextRun values; a null
            // NextRun counts as DateTime.MinValue and sorts last. Id breaks ties. LastRun prefers
            // Completed and falls back to Started.
            return jobsResult.Items
                .Select(x =>
                {
                    return new JobModel
                    {
                        Id = x.JobId.ToString("D"),
                        JobTypeId = x.JobTypeId.ToString("D"),
                        JobTypeName = x.JobTypeName,
                        CronExpression = x.CronExpression,
                        TimeZoneId = x.TimeZoneId,
                        IsRecurring = x.IsRecurring,
                        CurrentState = x.CurrentState,
                        Reason = x.Reason,
                        LastRetryAttempt = x.LastRetryAttempt,
                        ProgressValue = x.ProgressValue,
                        ProgressLimit = x.ProgressLimit,
                        JobState = x.JobState,
                        IsRunning = IsRunning(x.CurrentState),
                        IsWaiting = IsWaiting(x.CurrentState, x.NextStartDate),
                        CanCancel = CanCancel(x.CurrentState),
                        Submitted = x.Submitted,
                        Started = x.Started,
                        Completed = x.Completed,
                        Faulted = x.Faulted,
                        StartDate = x.StartDate,
                        EndDate = x.EndDate,
                        LastRun = x.Completed ?? x.Started,
                        NextRun = x.NextStartDate,
                        Enabled = IsEnabled(x.CurrentState, x.EndDate),
                    };
                })
                .OrderByDescending(x => x.IsRunning)
                .ThenByDescending(x => x.IsWaiting)
                .ThenByDescending(x => x.NextRun ?? DateTime.MinValue)
                .ThenBy(x => x.Id)
                .ToList();
        }

        /// <summary>
        /// Unlike GetJobs there is no fallback: without a job explorer the result is an empty list.
        /// Otherwise the first 1,000 types are returned, sorted by name.
        /// </summary>
        public async Task<List<JobTypeModel>> GetJobTypes(string busName, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(busName))
                throw new ArgumentException("Value cannot be null or whitespace.", nameof(busName));

            var explorer = _metadataExplorer.GetJobMetadataExplorer(busName);
            if (explorer is null)
                return new List<JobTypeModel>();

            var jobTypesResult = await explorer.GetJobTypes(page: 1, pageSize: 1000, cancellationToken).ConfigureAwait(false);

            return jobTypesResult.Items
                .Select(x => new JobTypeModel(x))
                .OrderBy(x => x.Name)
                .ToList();
        }

        /// <summary>
        /// Throws for a blank bus name or a job id that is not a Guid. Returns false when the bus
        /// is unknown or no publish endpoint resolves. True only means the cancel was published,
        /// not that the job has stopped.
        /// </summary>
        public async Task<bool> CancelJob(string busName, string jobId, string? reason = null,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(busName))
                throw new ArgumentException("Value cannot be null or whitespace.", nameof(busName));

            if (!Guid.TryParse(jobId, out var id))
                throw new ArgumentException("Invalid job id", nameof(jobId));

            var bus = _metadataExplorer.Buses.FirstOrDefault(x =>
                string.Equals(x.BusName, busName, StringComparison.OrdinalIgnoreCase));
            if (bus is null)
                return false;

            // The scope stays alive until the publish below has completed, because the endpoint
            // comes from it.
            await using var scope = _provider.CreateAsyncScope();
            var publish = ResolvePublishEndpoint(scope.ServiceProvider, busName, bus.BusType);
            if (publish is null)
                return false;

            await publish.CancelJob(id, reason ?? "Canceled from dashboard").ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// Compares busName to "bus" ignoring case. That name resolves the plain IPublishEndpoint,
        /// and any other name resolves the endpoint bound to busType. Either lookup may yield null.
        /// </summary>
        static IPublishEndpoint? ResolvePublishEndpoint(IServiceProvider serviceProvider, string busName, Type busType)
        {
            if (!string.Equals(busName, "bus", StringComparison.OrdinalIgnoreCase))
                return serviceProvider.GetBoundValue<IPublishEndpoint>(busType);

            return serviceProvider.GetService<IPublishEndpoint>();
        }

        /// <summary>
        /// Each missing piece (transport explorer, bus entry, client factory, any candidates) ends
        /// the call with an empty list before any job state request is sent.
        /// </summary>
        async Task<List<JobModel>> GetJobsFallback(string busName, CancellationToken cancellationToken)
        {
            var explorer = _metadataExplorer.GetTransportMetadataExplorer(busName);
            if (explorer is null)
                return new List<JobModel>();

            var bus = _metadataExplorer.Buses.FirstOrDefault(x =>
                string.Equals(x.BusName, busName, StringComparison.OrdinalIgnoreCase));
            if (bus is null)
                return new List<JobModel>();

            await using var scope = _provider.CreateAsyncScope();
            var scopedClientFactory = ResolveScopedClientFactory(scope.ServiceProvider, busName, bus.BusType);
            if (scopedClientFactory is null)
                return new List<JobModel>();

            // Each GetJobState request times out after 2 seconds. A job whose request times out is
            // dropped from the result, not reported.
            var requestClient = scopedClientFactory.CreateRequestClient<GetJobState>(
                RequestTimeout.After(s: 2));

            var candidates = await DiscoverCandidates(explorer, cancellationToken).ConfigureAwait(false);
            if (candidates.Count == 0)
                return new List<JobModel>();

            var jobStates = await ResolveJobStates(candidates.Values.ToList(), requestClient, cancellationToken)
                .ConfigureAwait(false);

            // Null entries are jobs whose state lookup failed. The rest are sorted with the same
            // order as GetJobs.
            return jobStates
                .Where(x => x != null)
                .Select(x => x!)
                .OrderByDescending(x => x.IsRunning)
                .ThenByDescending(x => x.IsWaiting)
                .ThenByDescending(x => x.NextRun ?? DateTime.MinValue)
                .ThenBy(x => x.Id)
                .ToList();
        }

        /// <summary>
        /// Reads queue messages page by page and groups them by JobId, so one job seen in several
        /// messages becomes one candidate holding every signal seen. For example, a SlotWaitElapsed
        /// message on page 1 and a StatusCheckRequested message on page 3 for the same job give one
        /// candidate with both flags set.
        /// </summary>
        async Task<Dictionary<Guid, JobCandidate>> DiscoverCandidates(
            ITransportMetadataExplorer explorer,
            CancellationToken cancellationToken)
        {
            var candidates = new Dictionary<Guid, JobCandidate>();

            for (var page = 1; page <= MaxPages; page++)
            {
                var messagesResult = await explorer.GetMessages(
                    null,
                    "queue",
                    page,
                    PageSize,
                    cancellationToken,
                    new MessageFilterSpecification
                    {
                        QueueType = "queue",
                        MessageTypeContains = SignalMessageTypeFilters
                    }).ConfigureAwait(false);

                foreach (var message in messagesResult.Items)
                {
                    // The explorer filter is only a substring hint, so each message type is
                    // checked again here and anything else is skipped.
                    var signal = GetSignal(message.MessageType);
                    if (signal == JobSignal.None)
                        continue;

                    // Bodies without a readable JobId are skipped rather than failing the scan.
                    if (!TryExtractJobId(message.Body, out var jobId))
                        continue;

                    if (!candidates.TryGetValue(jobId, out var candidate))
                    {
                        candidate = new JobCandidate(jobId);
                        candidates[jobId] = candidate;
                    }

                    candidate.Register(signal);

                    // Checked after the job is registered, so the 300th job is kept. The scan then
                    // returns at once, even partway through a page.
                    if (candidates.Count >= MaxCandidateJobs)
                        return candidates;
                }

                // A page shorter than 200 is taken as the last one. Full pages keep the loop going
                // until page 6.
                if (messagesResult.Items.Count < PageSize)
                    break;
            }

            return candidates;
        }

        /// <summary>
        /// Starts one task per candidate, and the semaphore lets 12 run their requests at a time.
        /// The returned list has one entry per candidate, in candidate order, with null for each
        /// failed lookup.
        /// </summary>
        async Task<List<JobModel?>> ResolveJobStates(
            List<JobCandidate> candidates,
            IRequestClient<GetJobState> requestClient,
            CancellationToken cancellationToken)
        {
            // Disposed only after Task.WhenAll below has finished, so no task touches it
            // afterwards.
            using var gate = new SemaphoreSlim(MaxConcurrentStatusRequests, MaxConcurrentStatusRequests);

            var tasks = candidates.Select(async candidate =>
            {
                // Waits outside the try, so Release runs only after a slot was taken. Cancellation
                // while waiting faults the task, and Task.WhenAll rethrows it instead of turning
                // it into null.
                await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    // The request is an anonymous object whose JobId property carries the
                    // candidate's id.
                    var response = await requestClient.GetResponse<JobState>(new
                    {
                        JobId = candidate.JobId
                    }, cancellationToken).ConfigureAwait(false);

                    var job = response.Message;
                    // A null state becomes empty, so every Contains check below is false for it.
                    var currentState = job.CurrentState ?? string.Empty;

                    // Uses substring tests plus the StatusCheckRequested signal, unlike the
                    // exact-name IsRunning. For example, "StartingJobAttempt" contains neither
                    // "Started" nor "Running", so here it is not running, but it is still
                    // cancelable through "Starting".
                    var isRunning =
                        candidate.HasStatusCheckRequested ||
                        currentState.Contains("Started", StringComparison.OrdinalIgnoreCase) ||
                        currentState.Contains("Running", StringComparison.OrdinalIgnoreCase);

                    var hasPendingNextStart = job.NextStartDate.HasValue;
                    // A job counts as waiting only when it is not running, either because of a
                    // SlotWaitElapsed signal or because it has a NextStartDate.
                    var isWaiting =
                        !isRunning &&
                        (candidate.HasSlotWaitElapsed || hasPendingNextStart);

                    var canCancel =
                        isRunning ||
                        isWaiting ||
                        currentState.Contains("Scheduled", StringComparison.OrdinalIgnoreCase) ||
                        currentState.Contains("Starting", StringComparison.OrdinalIgnoreCase);

                    // Enabled follows the same rule as IsEnabled, written inline: false for a
                    // state containing "Canceled" or for an EndDate already past DateTime.UtcNow.
                    return new JobModel
                    {
                        Id = job.JobId.ToString("D"),
                        IsRecurring = job.IsRecurring,
                        CurrentState = currentState,
                        Reason = job.Reason,
                        LastRetryAttempt = job.LastRetryAttempt,
                        ProgressValue = job.ProgressValue,
                        ProgressLimit = job.ProgressLimit,
                        JobState = (Dictionary<string, object>)job.JobState,
                        IsRunning = isRunning,
                        IsWaiting = isWaiting,
                        CanCancel = canCancel,
                        Submitted = job.Submitted,
                        Started = job.Started,
                        Completed = job.Completed,
                        Faulted = job.Faulted,
                        StartDate = job.StartDate,
                        EndDate = job.EndDate,
                        LastRun = job.Completed ?? job.Started,
                        NextRun = job.NextStartDate,
                        Enabled = !currentState.Contains("Canceled", StringComparison.OrdinalIgnoreCase) &&
                                  (!job.EndDate.HasValue || job.EndDate.Value > DateTime.UtcNow)
                    };
                }
                catch
                {
                    // Any failure (timeout, fault response or a failed conversion while building
                    // the model) gives null. The caller filters these out.
                    return null;
                }
                finally
                {
                    // Released in finally so a failed request still frees its slot for the next
                    // candidate.
                    gate.Release();
                }
            });

            JobModel?[] resolved = await Task.WhenAll(tasks).ConfigureAwait(false);
            return resolved.ToList();
        }

        /// <summary>
        /// Same resolution rule as ResolvePublishEndpoint, applied to the request client factory.
        /// </summary>
        static IScopedClientFactory? ResolveScopedClientFactory(IServiceProvider serviceProvider, string busName, Type busType)
        {
            if (!string.Equals(busName, "bus", StringComparison.OrdinalIgnoreCase))
                return serviceProvider.GetBoundValue<IScopedClientFactory>(busType);

            return serviceProvider.GetService<IScopedClientFactory>();
        }

        /// <summary>
        /// SlotWaitElapsed is tested first, so a type name containing both substrings maps to
        /// SlotWaitElapsed. A blank or unmatched type gives None.
        /// </summary>
        static JobSignal GetSignal(string? messageType)
        {
            if (string.IsNullOrWhiteSpace(messageType))
                return JobSignal.None;

            if (messageType.Contains("JobSlotWaitElapsed", StringComparison.OrdinalIgnoreCase))
                return JobSignal.SlotWaitElapsed;

            if (messageType.Contains("JobStatusCheckRequested", StringComparison.OrdinalIgnoreCase))
                return JobSignal.StatusCheckRequested;

            return JobSignal.None;
        }

        /// <summary>
        /// On any failure the result is false and jobId stays Guid.Empty. Malformed JSON is caught,
        /// not thrown.
        /// </summary>
        static bool TryExtractJobId(string? body, out Guid jobId)
        {
            jobId = Guid.Empty;
            if (string.IsNullOrWhiteSpace(body))
                return false;

            try
            {
                using var doc = JsonDocument.Parse(body);
                // Searches the whole document depth-first and takes the first property named
                // JobId, ignoring case, whose value parses as a Guid, so an id nested inside an
                // envelope object is found too.
                return TryFindGuid(doc.RootElement, "JobId", out jobId);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// For each property it tries a name match first, then recurses into object or array
        /// values. A JobId property whose value is not a Guid does not end the search. For example,
        /// {"message":{"jobId":"…"}} is found one level down.
        /// </summary>
        static bool TryFindGuid(JsonElement element, string propertyName, out Guid value)
        {
            value = Guid.Empty;

            if (element.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in element.EnumerateObject())
                {
                    if (string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase) &&
                        TryParseGuid(property.Value, out value))
                    {
                        return true;
                    }

                    if (property.Value.ValueKind is JsonValueKind.Object or JsonValueKind.Array &&
                        TryFindGuid(property.Value, propertyName, out value))
                    {
                        return true;
                    }
                }
            }

            // Array items are searched in order. Scalar items simply return false.
            if (element.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in element.EnumerateArray())
                {
                    if (TryFindGuid(item, propertyName, out value))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Strings are parsed directly and JSON null fails. Other kinds are parsed from their raw
        /// text with any surrounding quotes trimmed.
        /// </summary>
        static bool TryParseGuid(JsonElement element, out Guid value)
        {
            value = Guid.Empty;
            if (element.ValueKind == JsonValueKind.String)
                return Guid.TryParse(element.GetString(), out value);

            if (element.ValueKind == JsonValueKind.Null)
                return false;

            var raw = element.GetRawText();
            if (string.IsNullOrWhiteSpace(raw))
                return false;

            raw = raw.Trim('"');
            return Guid.TryParse(raw, out value);
        }

        /// <summary>
        /// Exact state names, ignoring case. A null state is not running.
        /// </summary>
        static bool IsRunning(string? currentState)
        {
            return string.Equals(currentState, "Started", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(currentState, "StartingJobAttempt", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A NextStartDate alone makes a job waiting, so a running job with a next start date is
        /// both running and waiting. The sort still puts it among the running ones.
        /// </summary>
        static bool IsWaiting(string? currentState, DateTime? nextStartDate)
        {
            return string.Equals(currentState, "WaitingForSlot", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(currentState, "WaitingToRetry", StringComparison.OrdinalIgnoreCase) ||
                   nextStartDate.HasValue;
        }

        /// <summary>
        /// Only these six exact state names, ignoring case, allow cancel. A null or unlisted state
        /// gives false.
        /// </summary>
        static bool CanCancel(string? currentState)
        {
            return string.Equals(currentState, "WaitingForSlot", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(currentState, "WaitingToRetry", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(currentState, "Started", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(currentState, "StartingJobAttempt", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(currentState, "AllocatingJobSlot", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(currentState, "CancellationPending", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A null state counts as enabled. A job is disabled when its state is "Canceled" or its
        /// EndDate is not later than DateTime.UtcNow.
        /// </summary>
        static bool IsEnabled(string? currentState, DateTime? endDate)
        {
            return !string.Equals(currentState, "Canceled", StringComparison.OrdinalIgnoreCase) &&
                   (!endDate.HasValue || endDate.Value > DateTime.UtcNow);
        }

        /// <summary>
        /// None marks a message type that is not one of the two job signals.
        /// </summary>
        enum JobSignal
        {
            None,
            SlotWaitElapsed,
            StatusCheckRequested
        }

        /// <summary>
        /// Gathers the signals seen for one job during the scan. Register only ever sets flags to
        /// true, so the order of messages does not matter.
        /// </summary>
        class JobCandidate
        {
            public JobCandidate(Guid jobId)
            {
                JobId = jobId;
            }

            public Guid JobId { get; }

            public bool HasSlotWaitElapsed { get; private set; }

            public bool HasStatusCheckRequested { get; private set; }

            public void Register(JobSignal signal)
            {
                if (signal == JobSignal.SlotWaitElapsed)
                    HasSlotWaitElapsed = true;

                if (signal == JobSignal.StatusCheckRequested)
                    HasStatusCheckRequested = true;
            }
        }
    }
}
