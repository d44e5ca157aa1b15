using System.Security.Cryptography;

namespace AllaDor.Infrastructure.Options;

/// <summary>JWT 签发与校验参数（配置节 "Jwt"）。</summary>
public sealed class JwtOptions
{
    private static readonly string ProcessSigningKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    public string Issuer { get; set; } = "AllaDor";
    public string Audience { get; set; } = "AllaDor.Clients";

    /// <summary>HMAC-SHA256 密钥，至少 32 字节；未配置时为本进程随机生成的密钥（重启后须重新登录）。</summary>
    public string SigningKey { get; set; } = ProcessSigningKey;

    public int AccessTokenExpirationMinutes { get; set; } = 720;
}
