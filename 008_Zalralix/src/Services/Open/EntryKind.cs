/*
 * Three kinds of listed entry: folder, file or share.
 */
namespace Zalralix.Services.Open;

public enum EntryKind
{
    Folder,
    File,
    Share
}
