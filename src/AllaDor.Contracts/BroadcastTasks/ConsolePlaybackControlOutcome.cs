/*
 * Outcome of a console playback control request: its kind plus user-facing text.
 */
namespace AllaDor.Contracts.BroadcastTasks;

public readonly record struct ConsolePlaybackControlOutcome(
    ConsolePlaybackControlKind Kind,
    string UserMessage);
