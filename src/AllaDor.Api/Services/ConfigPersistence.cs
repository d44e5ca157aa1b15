/*
 * Serializes changes to the shared AppState configuration with one lock. Run applies a mutation
 * and saves it in the same critical section, and Save writes the current state alone.
 */
using AllaDor.Contracts.Models;
using AllaDor.Core.Services;
using AllaDor.Infrastructure.Persistence;

namespace AllaDor.Api.Services;

/// <summary>
/// 在同一把锁内修改并保存 <see cref="AllaDor.Core.Services.AppState"/> 中的配置。
/// </summary>
public sealed class ConfigPersistence
{
    private readonly IAppConfigDocumentStore _store;
    private readonly AppState _appState;
    private readonly object _sync = new();

    public ConfigPersistence(IAppConfigDocumentStore store, AppState appState)
    {
        _store = store;
        _appState = appState;
    }

    public string ConfigPath => _store.StorageLabel;

    public AppConfig Config => _appState.Config;

    public void Save()
    {
        lock (_sync)
            _store.Save(_appState.Config);
    }

    public void Run(Action<AppConfig> mutate)
    {
        lock (_sync)
        {
            mutate(_appState.Config);
            _store.Save(_appState.Config);
        }
    }

    /// <summary>
    /// The mutation's result is returned only after the save completes. If mutate throws, nothing
    /// is saved and the lock is released.
    /// </summary>
    public T Run<T>(Func<AppConfig, T> mutate)
    {
        lock (_sync)
        {
            var result = mutate(_appState.Config);
            _store.Save(_appState.Config);
            return result;
        }
    }
}
