/*
 * Immutable name and path pair, compared by value as records are.
 */
namespace FolderSight.App.Models;

public sealed record SearchResult(string Name, string FullPath);
