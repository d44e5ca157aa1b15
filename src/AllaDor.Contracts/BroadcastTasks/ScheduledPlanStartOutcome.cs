/*
 * Outcome of starting a scheduled plan; Detail is optional and defaults to null.
 */
namespace AllaDor.Contracts.BroadcastTasks;

public readonly record struct ScheduledPlanStartOutcome(
    ScheduledPlanStartOutcomeKind Kind,
    string Label,
    string? Detail = null);
