using System.Collections.Frozen;

namespace Verdict.RuleEngine.Execution.Expressions;

/// <summary>
/// Environment passed to expression-function bodies. Today it carries the evaluation's time source. Functions must
/// route every environment read through here — the determinism boundary: <c>today()</c> is relative to the
/// evaluation environment, not the machine-local clock.
/// </summary>
public sealed class FunctionContext
{
    /// <summary>Wraps the evaluation's time source.</summary>
    public FunctionContext(TimeProvider timeProvider)
    {
        // A null time source is rejected at construction, so UtcNow and Today never have to check
        // for it.
        TimeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
    }

    /// <summary>The injected time source (production: the clock; replay/tests: a frozen instance).</summary>
    public TimeProvider TimeProvider { get; }

    /// <summary>Current UTC instant from the environment's time source — never the machine-local clock.</summary>
    public DateTimeOffset UtcNow => TimeProvider.GetUtcNow();

    /// <summary>Current date (UTC calendar) from the environment's time source.</summary>
    public DateOnly Today => DateOnly.FromDateTime(UtcNow.UtcDateTime);
}

/// <summary>
/// A compiled function. Pure given its arguments and the <see cref="FunctionContext"/> environment.
/// </summary>
public interface IExpressionFunction
{
    /// <summary>The callable signature; its <see cref="FunctionSignature.ParameterTypes"/> are the declared types.</summary>
    FunctionSignature Signature { get; }

    /// <summary>Invokes the function with already-evaluated, already arity/type-checked arguments.</summary>
    RuleValue Invoke(IReadOnlyList<RuleValue> args, FunctionContext context);
}

/// <summary>
/// A function defined by a delegate behind its declared signature.
/// </summary>
public sealed class DelegateFunction : IExpressionFunction
{
    private readonly Func<IReadOnlyList<RuleValue>, FunctionContext, RuleValue> _body;

    /// <summary>Wraps a body behind its declared signature.</summary>
    public DelegateFunction(FunctionSignature signature, Func<IReadOnlyList<RuleValue>, FunctionContext, RuleValue> body)
    {
        Signature = signature ?? throw new ArgumentNullException(nameof(signature));
        // Both the signature and the body are required; a null for either throws here, not at
        // invoke time.
        _body = body ?? throw new ArgumentNullException(nameof(body));
    }

    /// <inheritdoc />
    public FunctionSignature Signature { get; }

    /// <inheritdoc />
    public RuleValue Invoke(IReadOnlyList<RuleValue> args, FunctionContext context) => _body(args, context);
}

/// <summary>
/// The name-keyed set of callable functions. Immutable and frozen for lookup performance.
/// </summary>
public sealed class FunctionRegistry
{
    /// <summary>The engine's standard library in its default configuration.</summary>
    public static FunctionRegistry Default { get; } = new(BuiltInFunctions.All);

    /// <summary>
    /// The dictionary is built once in the constructor and never mutated, so a registry instance
    /// never changes; With builds a new one.
    /// </summary>
    private readonly System.Collections.Frozen.FrozenDictionary<string, IExpressionFunction> _functions;

    /// <summary>Builds a registry; a later function with the same name (ordinal, case-sensitive) wins.</summary>
    public FunctionRegistry(IEnumerable<IExpressionFunction> functions)
    {
        ArgumentNullException.ThrowIfNull(functions);
        // Names compare ordinally, so "Today" and "today" are distinct functions.
        var map = new Dictionary<string, IExpressionFunction>(StringComparer.Ordinal);
        foreach (var function in functions)
        {
            // The indexer overwrites silently, so a duplicate name replaces the earlier entry
            // without error and the last one in the sequence wins.
            map[function.Signature.Name] = function;
        }

        // The comparer is repeated here so lookups keep the same ordinal, case-sensitive rule as
        // the build map.
        _functions = map.ToFrozenDictionary(StringComparer.Ordinal);
    }

    /// <summary>All registered function names.</summary>
    public IEnumerable<string> Names => _functions.Keys;

    /// <summary>All registered functions.</summary>
    public IEnumerable<IExpressionFunction> Functions => _functions.Values;

    /// <summary>Looks up a function by exact (ordinal, case-sensitive) name.</summary>
    public bool TryGet(string name, out IExpressionFunction function) => _functions.TryGetValue(name, out function!);

    /// <summary>Returns a new registry with <paramref name="functions"/> added (later registrations win).</summary>
    public FunctionRegistry With(params IEnumerable<IExpressionFunction> functions)
        => new(_functions.Values.Concat(functions));
}
