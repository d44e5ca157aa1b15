/*
 * Updates a shortcut to a given IP, returning whether it succeeded.
 */
namespace AllaDor.Contracts.Network;

/// <summary>业务网卡切换后同步桌面控制台快捷方式的地址。</summary>
public interface IDesktopConsoleShortcutSync
{
    bool TrySyncToLocalIp(string ip);
}
