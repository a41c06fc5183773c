/*
 * Immutable record of a database's path, name, last-opened time and flags.
 */
namespace Zalralix.Services;

public sealed record DatabaseInfo(string Path, string Name, DateTime LastOpened, bool IsActive, bool IsEncrypted);
