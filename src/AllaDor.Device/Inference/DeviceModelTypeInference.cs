/*
 * Maps hardware model strings to a device category and to the spelling used in the model table.
 * Both lookups work on a normalized key that is trimmed, lowercased and stripped of spaces,
 * hyphens and underscores, so "I554W-2 Wire" and "i554w2wire" hit the same entry. InferFromModel
 * tries an exact key first and then the longest table keyword that the model ends with, while
 * CanonicalizeModel uses exact keys only. The two dictionaries are built from ModelEntries during
 * type initialisation, which works because static field initializers run in textual order and
 * ModelEntries is declared above them.
 */
namespace AllaDor.Device.Inference;

/// <summary>
/// Infers AllaDor device category from hardware model strings (keyword-style matching).
/// UDP discovery often omits 设备类型 for intercoms; model is the stable classifier.
/// </summary>
public static class DeviceModelTypeInference
{
    /// <summary>
    /// (model keyword, category). Exact keys win, earlier rows first;
    /// otherwise the longest keyword that ends the model wins.
    /// </summary>
    private static readonly (string Model, string Category)[] ModelEntries =
    {
        // 广播终端
        ("A201", DeviceTypeNormalizer.Broadcast),
        ("A212", DeviceTypeNormalizer.Broadcast),
        ("A233", DeviceTypeNormalizer.Broadcast),
        ("FH-S01", DeviceTypeNormalizer.Broadcast),
        ("A513W", DeviceTypeNormalizer.Broadcast),

        // 室内机
        ("A12", DeviceTypeNormalizer.Intercom),
        ("A12V", DeviceTypeNormalizer.Intercom),
        ("A11", DeviceTypeNormalizer.Intercom),
        ("A11V", DeviceTypeNormalizer.Intercom),
        ("A10", DeviceTypeNormalizer.Intercom),
        ("A10W", DeviceTypeNormalizer.Intercom),
        ("i16S", DeviceTypeNormalizer.Intercom),
        ("i16SV", DeviceTypeNormalizer.Intercom),
        ("i10S", DeviceTypeNormalizer.Intercom),
        ("i10SV", DeviceTypeNormalizer.Intercom),
        ("i11S", DeviceTypeNormalizer.Intercom),
        ("i11SV", DeviceTypeNormalizer.Intercom),
        ("i566W", DeviceTypeNormalizer.Intercom),
        ("i556W", DeviceTypeNormalizer.Intercom),
        ("i564W", DeviceTypeNormalizer.Intercom),
        ("i554W-2 Wire", DeviceTypeNormalizer.Intercom),
        ("i554W", DeviceTypeNormalizer.Intercom),
        ("i554", DeviceTypeNormalizer.Intercom),
        ("i507W", DeviceTypeNormalizer.Intercom),
        ("i506W", DeviceTypeNormalizer.Intercom),
        ("i505W", DeviceTypeNormalizer.Intercom),
        ("i505", DeviceTypeNormalizer.Intercom),
        ("i504W", DeviceTypeNormalizer.Intercom),
        ("i504", DeviceTypeNormalizer.Intercom),
        ("i503W", DeviceTypeNormalizer.Intercom),
        ("i501W", DeviceTypeNormalizer.Intercom),
        ("i501", DeviceTypeNormalizer.Intercom),
        ("i57A", DeviceTypeNormalizer.Intercom),
        ("i55A", DeviceTypeNormalizer.Intercom),

        // 网关
        ("PA1", DeviceTypeNormalizer.Gateway),
        ("PA2S", DeviceTypeNormalizer.Gateway),
        ("PA3", DeviceTypeNormalizer.Gateway),
        ("SG02", DeviceTypeNormalizer.Gateway),

        // 门禁
        ("i60K", DeviceTypeNormalizer.Access),
        ("i60", DeviceTypeNormalizer.Access),
        ("i61", DeviceTypeNormalizer.Access),
        ("i64-2 Wire", DeviceTypeNormalizer.Access),
        ("i62-2 Wire", DeviceTypeNormalizer.Access),
        ("i62", DeviceTypeNormalizer.Access),
        ("i63", DeviceTypeNormalizer.Access),
        ("i64", DeviceTypeNormalizer.Access),
        ("i66", DeviceTypeNormalizer.Access),
        ("i67", DeviceTypeNormalizer.Access),
        ("i68L", DeviceTypeNormalizer.Access),
        ("i68", DeviceTypeNormalizer.Access),

        // 梯控
        ("EC20", DeviceTypeNormalizer.Elevator),

        // 管理机
        ("A320", "mgmt_machine"),
        ("A308", "mgmt_machine")
    };

    /// <summary>
    /// Built with TryAdd, so when two rows normalize to the same key, the earlier row's category is
    /// kept.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> ModelToType = BuildModelMap();

    private static readonly IReadOnlyDictionary<string, string> KeyToCanonicalModel = BuildCanonicalModelMap();

    public static string? InferFromModel(string? model)
    {
        string key = NormalizeModelKey(model);
        if (key.Length == 0)
            return null;

        // An exact normalized match returns at once, before any suffix matching.
        if (ModelToType.TryGetValue(key, out string? exact))
            return exact;

        // Longest keyword wins.
        foreach ((string modelKeyword, string category) in ModelEntries.OrderByDescending(e => NormalizeModelKey(e.Model).Length))
        {
            // The ordering is recomputed on every call, and equal lengths keep table order because
            // OrderByDescending is stable. For "X-i554W" the key "xi554w" has no exact entry;
            // "i554w2wire" does not end it, but "i554w" does, so it is classed as intercom before
            // the shorter "i554" is checked.
            string normalizedKeyword = NormalizeModelKey(modelKeyword);
            if (key.EndsWith(normalizedKeyword, StringComparison.OrdinalIgnoreCase))
                return category;
        }

        return null;
    }

    /// <summary>
    /// Only an exact normalized match is canonicalized: " a12v " returns "A12V", while an unlisted
    /// "A12V-PRO" comes back trimmed but otherwise unchanged.
    /// </summary>
    public static string? CanonicalizeModel(string? model)
    {
        if (string.IsNullOrWhiteSpace(model))
            return null;

        string trimmed = model.Trim();
        string key = NormalizeModelKey(trimmed);
        if (key.Length == 0)
            return null;

        if (KeyToCanonicalModel.TryGetValue(key, out string? canonical))
            return canonical;

        return trimmed;
    }

    /// <summary>
    /// True only when the inferred category is the broadcast constant; unknown models give false.
    /// </summary>
    public static bool IsBroadcastModel(string? model) =>
        DeviceTypeNormalizer.Broadcast.Equals(Resolve(model), StringComparison.Ordinal);

    public static string? Resolve(string? model) => InferFromModel(model);

    private static Dictionary<string, string> BuildModelMap()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach ((string modelKeyword, string category) in ModelEntries)
        {
            string key = NormalizeModelKey(modelKeyword);
            // TryAdd keeps the first row for a duplicate key instead of throwing.
            map.TryAdd(key, category);
        }

        return map;
    }

    private static Dictionary<string, string> BuildCanonicalModelMap()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach ((string modelKeyword, _) in ModelEntries)
        {
            string key = NormalizeModelKey(modelKeyword);
            // The value is the row's original spelling, which CanonicalizeModel returns for every
            // matching variant.
            map.TryAdd(key, modelKeyword);
        }

        return map;
    }

    /// <summary>
    /// Normalizes model strings for keyword matching (case-insensitive, drops common separators).
    /// </summary>
    internal static string NormalizeModelKey(string? model)
    {
        // A blank model yields an empty key, which both public lookups treat as no match and turn
        // into null.
        if (string.IsNullOrWhiteSpace(model))
            return string.Empty;

        // Only spaces, hyphens and underscores are removed; dots and other characters stay part of
        // the key.
        return model.Trim()
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .Replace("-", string.Empty, StringComparison.Ordinal)
            .Replace("_", string.Empty, StringComparison.Ordinal)
            .ToLowerInvariant();
    }
}
