/*
 * Validation results are a report of findings, each with a code, severity, optional node id and
 * message. A report is valid when no finding is an Error, so warnings alone never make it invalid.
 */
using System.Collections.Generic;
using System.Linq;

namespace Verdict.RuleEngine.Abstractions;

public enum ValidationSeverity { Error, Warning }

public sealed record ValidationFinding(string Code, ValidationSeverity Severity, string NodeId, string Message)
{
    public override string ToString() => $"{Code} [{Severity}]{(NodeId == null ? string.Empty : " @" + NodeId)}: {Message}";
}

public sealed record ValidationReport(IReadOnlyList<ValidationFinding> Findings)
{
    /// <summary>
    /// A shared report with no findings; its IsValid is true, because All over an empty list is
    /// true.
    /// </summary>
    public static readonly ValidationReport Empty = new(System.Array.Empty<ValidationFinding>());
    public bool IsValid => Findings.All(f => f.Severity != ValidationSeverity.Error);
    public IEnumerable<ValidationFinding> Errors => Findings.Where(f => f.Severity == ValidationSeverity.Error);
    public IEnumerable<ValidationFinding> Warnings => Findings.Where(f => f.Severity == ValidationSeverity.Warning);
    public IEnumerable<string> Codes => Findings.Select(f => f.Code).Distinct(System.StringComparer.Ordinal);
    public bool Has(string code) => Findings.Any(f => string.Equals(f.Code, code, System.StringComparison.Ordinal));
    /// <summary>
    /// An empty report prints "valid"; otherwise it prints one finding per line, using each
    /// finding's own ToString.
    /// </summary>
    public override string ToString() => Findings.Count == 0 ? "valid" : string.Join(System.Environment.NewLine, Findings);
}
