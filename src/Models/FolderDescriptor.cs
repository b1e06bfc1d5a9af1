/*
 * Immutable entry record: path, name, subfolder flag and file flag.
 */
namespace FolderSight.App.Models;

public sealed record FolderDescriptor(string FullPath, string Name, bool HasSubfolders, bool IsFile);
