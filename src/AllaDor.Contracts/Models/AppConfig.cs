/*
 * Root of the whole persisted business configuration: lists of terminals, zones, channels,
 * sources, folders, tasks, playback records, commands, audit logs and bindings, plus SIP and
 * network settings. Every list starts empty rather than null except Schedules, which is nullable
 * so an absent legacy section stays null; Network is nullable too, while SipServer always starts
 * with default settings.
 */
using AllaDor.Contracts.Terminals;

namespace AllaDor.Contracts.Models;

/// <summary>整份业务配置（以一个 camelCase JSON 文档持久化）。</summary>
public sealed class AppConfig
{
    public List<Terminal> Terminals { get; set; } = new();

    public List<Zone> Zones { get; set; } = new();

    public List<MulticastChannel> MulticastChannels { get; set; } = new();

    public List<AudioSource> Sources { get; set; } = new();

    public List<MusicFolder> MusicFolders { get; set; } = new();

    public List<BroadcastTaskRecord> BroadcastTasks { get; set; } = new();

    public List<BroadcastPlaybackRecord> BroadcastRecords { get; set; } = new();

    /// <summary>旧版独立计划表；启动时迁移为定时任务行后清空。</summary>
    public List<SchedulePlan>? Schedules { get; set; }

    public List<AlarmProfile> Alarms { get; set; } = new();

    public SipServerSettings SipServer { get; set; } = new();

    public NetworkSettings? Network { get; set; }

    /// <summary>终端指令记录（最新在前）。</summary>
    public List<CommandExecutionDto> TerminalCommands { get; set; } = new();

    public List<AuditLogDto> AuditLogs { get; set; } = new();

    public List<TerminalAudioBindingDto> TerminalAudioBindings { get; set; } = new();

    public List<TerminalTypedAccountDto> TerminalTypedAccounts { get; set; } = new();
}
