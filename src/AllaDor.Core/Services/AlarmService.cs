/*
 * Keeps the alarm profile list inside the shared configuration, working directly on the in-memory
 * list that AppState holds. Profiles are added, replaced, removed and looked up by Id. Nothing
 * here saves the configuration, so callers must persist it after a change.
 */
using AllaDor.Contracts.Models;

namespace AllaDor.Core.Services;

public sealed class AlarmService
{
    private readonly AppState _appState;

    public AlarmService(AppState appState)
    {
        _appState = appState;
    }

    public IReadOnlyList<AlarmProfile> GetAll() => _appState.Config.Alarms;

    public AlarmProfile Add(string name, string sourceId, IEnumerable<string> terminalIds)
    {
        // The name is trimmed and the terminal ids are copied into a new list, so later changes to
        // the caller's sequence do not reach the profile; new profiles start enabled.
        var a = new AlarmProfile
        {
            Name = name.Trim(),
            SourceId = sourceId,
            TerminalIds = terminalIds.ToList(),
            Enabled = true
        };
        _appState.Config.Alarms.Add(a);
        return a;
    }

    public bool Update(AlarmProfile profile)
    {
        var i = _appState.Config.Alarms.FindIndex(x => x.Id == profile.Id);
        if (i < 0) return false;
        _appState.Config.Alarms[i] = profile;
        return true;
    }

    public bool Remove(string id)
    {
        var i = _appState.Config.Alarms.FindIndex(x => x.Id == id);
        if (i < 0) return false;
        _appState.Config.Alarms.RemoveAt(i);
        return true;
    }

    public AlarmProfile? GetById(string id) => _appState.Config.Alarms.FirstOrDefault(a => a.Id == id);
}
