namespace AllaDor.Device.Inference;

/// <summary>
/// Normalizes device-reported or user-selected type strings to canonical values.
/// Device JSON API may send "12" (numeric code for 广播) instead of "广播".
/// </summary>
public static class DeviceTypeNormalizer
{
    public const string Broadcast = "broadcast";
    public const string Intercom = "intercom";
    public const string Gateway = "gateway";
    public const string Access = "access";
    public const string Elevator = "elevator";

    /// <summary>
    /// Any non-blank explicit type, even an unrecognized one, is returned, and the model is then
    /// never consulted.
    /// </summary>
    public static string? Resolve(string? explicitType, string? model) =>
        Normalize(explicitType) ?? DeviceModelTypeInference.InferFromModel(model);

    /// <summary>
    /// Maps known aliases to canonical type constants; returns lowercase token for unknown non-empty input.
    /// </summary>
    public static string? Normalize(string? raw)
    {
        string? trimmed = TrimOrNull(raw);
        if (trimmed == null)
            return null;

        // Aliases are compared after lowercasing, so "Broadcast" and "BROADCAST" match. The
        // Chinese aliases are unaffected by case mapping.
        return trimmed.ToLowerInvariant() switch
        {
            "12" or Broadcast or "广播" => Broadcast,
            Intercom or "对讲" or "室内机" => Intercom,
            Gateway or "网关" or "智能网关" => Gateway,
            Access or "门禁" => Access,
            Elevator or "梯控" => Elevator,
            _ => trimmed.ToLowerInvariant()
        };
    }

    private static string? TrimOrNull(string? raw)
    {
        string? trimmed = raw?.Trim();
        return string.IsNullOrWhiteSpace(trimmed) ? null : trimmed;
    }
}
