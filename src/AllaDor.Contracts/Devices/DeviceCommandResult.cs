/*
 * Carries the success flag and message of one device command; Ok and Fail are shorthand factories
 * that set Success to true or false.
 */
namespace AllaDor.Contracts.Devices;

/// <summary>设备命令执行结果。</summary>
public sealed class DeviceCommandResult
{
    public bool Success { get; init; }

    public string Message { get; init; } = string.Empty;

    public static DeviceCommandResult Ok(string message) => new() { Success = true, Message = message };

    public static DeviceCommandResult Fail(string message) => new() { Success = false, Message = message };
}
