/*
 * Loads and saves the whole AppConfig as one document, with a seeding step that takes a legacy
 * JSON file path.
 */
using AllaDor.Contracts.Models;

namespace AllaDor.Infrastructure.Persistence;

/// <summary>
/// 配置文档存取抽象。
/// </summary>
public interface IAppConfigDocumentStore
{
    /// <summary>用于日志/诊断说明当前配置来自哪种后端。</summary>
    string StorageLabel { get; }

    AppConfig Load();

    void Save(AppConfig config);

    /// <summary>
    /// 数据库为空或未初始化时写入一份配置。
    /// </summary>
    AppConfig EnsureInitialized(string legacyJsonPath);
}
