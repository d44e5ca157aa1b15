/*
 * Lists the possible outcomes of trying to start a scheduled plan.
 */
namespace AllaDor.Contracts.BroadcastTasks;

public enum ScheduledPlanStartOutcomeKind
{
    Started,
    Blocked,
    ConfigurationInvalid,
    CoordinatorRejected
}
