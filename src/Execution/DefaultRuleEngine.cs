/*
 * Runs a stored ruleset version against a caller's input and records the run. ExecuteAsync loads
 * the version record and rejects it unless IsExecutable allows its state for the requested mode.
 * It then copies the document and input, checks the input against the contract the document names,
 * hands an ExecutionPlan to RulesetExecutor, and passes the result to PersistAsync. The engine
 * puts itself into the plan as the sub-ruleset resolver, so nested rulesets are looked up through
 * ResolveAsync under the same state rules. Validate and ValidateAsync only forward to
 * RulesetValidator; the async form also passes the stores, so references can be checked.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Verdict.RuleEngine.Abstractions;
using Verdict.RuleEngine.Connectors;
using Verdict.RuleEngine.Dsl;
using Verdict.RuleEngine.Validation;
using Verdict.RuleEngine.Versioning;

namespace Verdict.RuleEngine.Execution;

/// <summary>
/// Orchestrator: resolve the ruleset version, validate the input, execute, and persist
/// the trace (production) or test run (sandbox).
///
/// Execution validates the INPUT against the referenced contract; DOCUMENT correctness is
/// checked on demand via Validate/ValidateAsync.
/// </summary>
public sealed class DefaultRuleEngine : IRuleEngine, ISubRulesetResolver
{
    private readonly IRulesetStore _rulesets;
    private readonly IContractSchemaStore _contracts;
    private readonly IConnectorDefinitionStore _connectorDefinitions;
    private readonly RulesetExecutor _executor;
    private readonly Validation.RulesetValidator _validator;
    private readonly RuleEngineOptions _options;
    /// <summary>
    /// Supplies the CreatedAt timestamp that PersistAsync writes; it defaults to the system clock,
    /// so a fixed TimeProvider can be injected instead.
    /// </summary>
    private readonly TimeProvider _time;
    /// <summary>
    /// Falls back to a logger that discards output, so the log call in PersistAsync never needs a
    /// null check.
    /// </summary>
    private readonly ILogger<DefaultRuleEngine> _logger;

    public DefaultRuleEngine(
        IRulesetStore rulesets,
        IContractSchemaStore contracts,
        IConnectorDefinitionStore connectorDefinitions,
        RulesetExecutor executor,
        Validation.RulesetValidator validator,
        RuleEngineOptions options,
        TimeProvider? timeProvider = null,
        ILogger<DefaultRuleEngine>? logger = null)
    {
        // Every store and collaborator is required; only the clock and the logger have defaults.
        _rulesets = rulesets ?? throw new ArgumentNullException(nameof(rulesets));
        _contracts = contracts ?? throw new ArgumentNullException(nameof(contracts));
        _connectorDefinitions = connectorDefinitions ?? throw new ArgumentNullException(nameof(connectorDefinitions));
        _executor = executor ?? throw new ArgumentNullException(nameof(executor));
        _validator = validator ?? throw new ArgumentNullException(nameof(validator));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _time = timeProvider ?? TimeProvider.System;
        _logger = logger ?? NullLogger<DefaultRuleEngine>.Instance;
    }

    public async Task<RulesetExecutionResult> ExecuteAsync(RulesetExecutionRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Input);

        RulesetVersionRecord? record = await _rulesets.GetAsync(request.RulesetId, request.Version, ct).ConfigureAwait(false);
        if (record is null)
        {
            throw new RulesetNotFoundException($"Ruleset '{request.RulesetId}' ({request.Version}) was not found.");
        }
        // A found record can still be refused, for example a Deprecated version requested through
        // a non-pinned selector in Production; it uses the same exception type as a missing
        // version.
        if (!IsExecutable(record.State, request.Mode, request.Version))
        {
            throw new RulesetNotFoundException($"Ruleset {record.Ref} is {record.State} and cannot be executed in {request.Mode} mode.");
        }

        // Serializing and deserializing builds the document from new objects, and DeepClone does
        // the same for the input, so the plan never works on the stored record or the caller's
        // JSON object.
        RulesetDocument document = DslJson.Deserialize(DslJson.Serialize(record.Document));
        JsonObject input = (JsonObject)request.Input.DeepClone();

        // Input validation against the referenced contract.
        if (!ContractRef.TryParse(document.ContractVersion, out var contractRef))
        {
            // A contract reference that does not parse is reported as an input validation failure
            // at the pseudo-path $contract, not as a document error.
            throw new InputValidationException(document.ContractVersion,
                new[] { new InputValidationFinding("Input.Contract", "$contract", "The decision has an invalid contract reference.") });
        }
        // A missing contract throws inside this expression; otherwise the stored schema is rebuilt
        // through its JSON form before the input is checked against it.
        ContractSchema contract = ContractSchema.FromJson((await _contracts.GetAsync(contractRef, ct).ConfigureAwait(false)
            ?? throw new InputValidationException(document.ContractVersion,
                new[] { new InputValidationFinding("Input.Contract", "$contract", "The referenced input contract is unavailable.") })
        ).ToJson());
        InputContractValidator.EnsureValid(contract, input);

        // Request redaction settings are merged onto the configured defaults rather than replacing
        // them.
        var plan = new ExecutionPlan
        {
            Document = document,
            Version = record.Version,
            Input = input,
            Mode = request.Mode,
            CorrelationId = request.CorrelationId,
            Redaction = _options.DefaultRedaction.Merge(request.Redaction),
            SubRulesets = this,
            Contract = contract,
            Contracts = _contracts,
            CaptureSnapshots = true,
        };

        RulesetExecutionResult result = await _executor.ExecuteAsync(plan, ct).ConfigureAwait(false);
        // A missing or empty trace is treated as an engine fault and thrown before anything is
        // persisted or logged.
        if (result.Trace is null || result.Trace.Steps.Count == 0)
        {
            throw new InvalidOperationException("Engine invariant violated: execution produced no trace.");
        }

        // The cloned input replaces the request's input, so a sandbox test run stores the copy
        // that was validated.
        await PersistAsync(request with { Input = input }, result, ct).ConfigureAwait(false);
        return result;
    }

    public ValidationReport Validate(RulesetDocument document, ContractSchema contract)
        => _validator.Validate(document, contract);

    public Task<ValidationReport> ValidateAsync(RulesetDocument document, ContractSchema contract, CancellationToken ct = default)
        => _validator.ValidateAsync(document, contract, _connectorDefinitions, _rulesets, _contracts, ct);

    /// <summary>
    /// Sub-rulesets are always fetched by exact version, so in Production a Deprecated reference
    /// still resolves, while other non-Published states give null instead of throwing.
    /// </summary>
    public async Task<RulesetVersionRecord?> ResolveAsync(RulesetRef @ref, ExecutionMode mode, CancellationToken ct)
    {
        RulesetVersionRecord? record = await _rulesets.GetAsync(@ref.Id, VersionSelector.Pin(@ref.Version), ct).ConfigureAwait(false);
        return record is not null && IsExecutable(record.State, mode, VersionSelector.Pin(@ref.Version)) ? record : null;
    }

    /// <summary>Version eligibility per execution mode (sandbox tests any non-archived version).</summary>
    public static bool IsExecutable(RulesetState state, ExecutionMode mode, VersionSelector selector)
    {
        ArgumentNullException.ThrowIfNull(selector);
        // In Production, Published always qualifies and Deprecated qualifies only with a Pinned
        // selector, so Deprecated with a non-pinned selector is false; any mode not listed is
        // never executable.
        return mode switch
        {
            ExecutionMode.Production =>
                state == RulesetState.Published
                || (state == RulesetState.Deprecated && selector is VersionSelector.Pinned),
            ExecutionMode.Sandbox => state != RulesetState.Archived,
            _ => false,
        };
    }

    /// <summary>
    /// Uses the DSL serializer options; a null node becomes an exception, so callers always receive
    /// a node.
    /// </summary>
    public static System.Text.Json.Nodes.JsonNode ToJson(RulesetExecutionResult result)
        => System.Text.Json.JsonSerializer.SerializeToNode(result, DslJson.Options)
            ?? throw new InvalidOperationException("Result serialized to null.");

    private async Task PersistAsync(RulesetExecutionRequest request, RulesetExecutionResult result, CancellationToken ct)
    {
        DateTimeOffset now = _time.GetUtcNow();
        // At most one record is written, chosen by mode and its option flag; with the matching
        // flag off, nothing is stored.
        if (request.Mode == ExecutionMode.Production && _options.PersistProductionTraces)
        {
            await _rulesets.SaveExecutionTraceAsync(new PersistedTrace
            {
                RulesetId = result.RulesetId,
                Version = result.Version,
                CorrelationId = request.CorrelationId,
                Mode = result.Mode,
                Outcome = result.Outcome,
                HardFail = result.HardFail,
                Score = result.Score,
                Trace = result.Trace!,
                ElapsedMs = result.Elapsed.TotalMilliseconds,
                CreatedAt = now,
            }, ct).ConfigureAwait(false);
        }
        else if (request.Mode == ExecutionMode.Sandbox && _options.PersistSandboxTestRuns)
        {
            // The whole result is stored as JSON and attributed to request.Actor, with "sandbox"
            // used when no actor is given.
            await _rulesets.SaveTestRunAsync(new RulesetTestRun
            {
                RulesetId = result.RulesetId,
                Version = result.Version,
                Input = request.Input,
                Result = ToJson(result),
                CreatedBy = request.Actor ?? "sandbox",
                CreatedAt = now,
            }, ct).ConfigureAwait(false);
        }

        // This line is logged for every execution, whether or not anything was persisted.
        _logger.LogInformation(
            "Ruleset {RulesetId}@v{Version} executed in {Mode}: {Outcome} hard={HardFail} correlation={CorrelationId}",
            result.RulesetId, result.Version, result.Mode, result.Outcome, result.HardFail, request.CorrelationId);
    }
}
