/*
 * Holds the current configuration; ReplaceConfig swaps the whole object for later readers.
 */
using AllaDor.Contracts.Models;

namespace AllaDor.Core.Services;

public sealed class AppState
{
    public AppConfig Config { get; private set; } = new();

    public void ReplaceConfig(AppConfig config)
    {
        Config = config;
    }
}
