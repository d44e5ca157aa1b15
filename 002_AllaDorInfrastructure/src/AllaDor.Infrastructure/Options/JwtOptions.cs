namespace AllaDor.Infrastructure.Options;

/// <summary>JWT 签发与校验参数（配置节 "Jwt"）。</summary>
public sealed class JwtOptions
{
    public string Issuer { get; set; } = "AllaDor";
    public string Audience { get; set; } = "AllaDor.Clients";

    /// <summary>HMAC-SHA256 密钥，至少 32 字节。</summary>
    public string SigningKey { get; set; } = "AllaDor-Renlelin-Platform-Jwt-Signing-Key-Change-Me";

    public int AccessTokenExpirationMinutes { get; set; } = 720;
}
