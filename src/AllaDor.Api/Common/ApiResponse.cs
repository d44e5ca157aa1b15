/*
 * Two API response envelopes. The success envelope carries data and an optional message; the
 * failure envelope carries a message and an optional code.
 */
namespace AllaDor.Api.Common;

/// <summary>成功响应：业务数据与可选提示。</summary>
public sealed record ApiResponse<T>(bool Success, T Data, string? Message)
{
    public static ApiResponse<T> Ok(T data, string? message = null) => new(true, data, message);
}

/// <summary>失败响应：提示与可选错误码（如 <c>AUTH_INVALID_CREDENTIALS</c>）。</summary>
public sealed record ApiErrorResponse(bool Success, string Message, string? Code)
{
    public static ApiErrorResponse Fail(string message, string? code = null) => new(false, message, code);
}
