/*
 * Request to start a web shout session on given terminals; PriorityOverride may be null.
 */
namespace AllaDor.Contracts.BroadcastTasks;

public readonly record struct WebShoutSessionRequest(
    IReadOnlyList<string> TerminalIds,
    string Label,
    bool ListenOnly,
    string TaskId,
    string TaskName,
    int? PriorityOverride);
