/*
 * Pairs the text shown for a breadcrumb with the path it opens.
 */
namespace FolderSight.App.Models;

public sealed record BreadcrumbSegment(string Display, string FullPath);
