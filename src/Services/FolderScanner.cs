/*
 * Lists one folder level for the tree. On a thread-pool task it collects a path's immediate
 * subdirectories and then its files, and returns them as descriptors sorted together by name. For
 * each subdirectory it probes whether at least one child folder exists, and caches that answer in
 * a shared dictionary capped at 10,000 entries, evicting the oldest first. Access, path-length and
 * I/O errors are logged and end the scan early with whatever was collected. Cancellation is not
 * caught, so it ends the returned task instead.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using FolderSight.App.Logging;
using FolderSight.App.Models;
using Serilog;

namespace FolderSight.App.Services;

public sealed class FolderScanner : IFolderScanner
{
    /// <summary>
    /// Shared by the listing and the child probe: one level only, unreadable entries skipped, and
    /// reparse points such as junctions and symbolic links left out so they are not followed.
    /// </summary>
    private static readonly EnumerationOptions EnumerationOptions = new()
    {
        RecurseSubdirectories = false,
        IgnoreInaccessible = true,
        ReturnSpecialDirectories = false,
        AttributesToSkip = FileAttributes.ReparsePoint
    };

    private const int MaxCacheEntries = 10000;

    private readonly ILogger _logger;
    /// <summary>
    /// Keys ignore case, so paths that differ only in letter case share one answer; the queue
    /// beside it records insertion order for eviction.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _childCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentQueue<string> _cacheOrder = new();

    public FolderScanner(ILogger? logger = null)
    {
        _logger = logger ?? AppLogger.Logger;
    }

    public Task<IReadOnlyList<FolderDescriptor>> GetChildFoldersAsync(string path, CancellationToken cancellationToken)
    {
        // Because the token is also passed to Task.Run, the task ends as cancelled without running
        // if cancellation was requested before it started.
        return Task.Run(() => EnumerateEntries(path, cancellationToken), cancellationToken);
    }

    private IReadOnlyList<FolderDescriptor> EnumerateEntries(string path, CancellationToken token)
    {
        var results = new List<FolderDescriptor>();

        // The narrower exceptions come before IOException, from which they derive, so each is
        // logged at its own level.
        try
        {
            foreach (var directory in Directory.EnumerateDirectories(path, "*", EnumerationOptions))
            {
                token.ThrowIfCancellationRequested();

                var name = GetFolderName(directory);
                var hasSubfolders = HasSubfolders(directory, token);
                results.Add(new FolderDescriptor(directory, name, hasSubfolders, false));
            }

            foreach (var file in Directory.EnumerateFiles(path))
            {
                token.ThrowIfCancellationRequested();

                var fileName = Path.GetFileName(file);
                results.Add(new FolderDescriptor(file, fileName, false, true));
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.Debug(ex, "Skipping {Path} due to insufficient permissions.", path);
        }
        catch (PathTooLongException ex)
        {
            _logger.Warning(ex, "Path too long while scanning {Path}", path);
        }
        catch (DirectoryNotFoundException ex)
        {
            _logger.Debug(ex, "Directory not found while scanning {Path}", path);
        }
        catch (IOException ex)
        {
            _logger.Warning(ex, "I/O error while scanning {Path}", path);
        }

        // A single sort over folders and files mixes them by name, ignoring case, so file "b.txt"
        // lands between folders "A" and "C".
        results.Sort(static (left, right) => string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase));
        return results;
    }

    private bool HasSubfolders(string path, CancellationToken token)
    {
        // A cached answer is returned as-is until it is evicted, so a rescan can report a folder's
        // subfolder state from before it changed.
        if (_childCache.TryGetValue(path, out var cached))
        {
            return cached;
        }

        var result = false;
        try
        {
            // Only the first entry is read, so the probe does the same work however many
            // subfolders exist; any error leaves the result false.
            using var enumerator = Directory.EnumerateDirectories(path, "*", EnumerationOptions).GetEnumerator();
            if (enumerator.MoveNext())
            {
                token.ThrowIfCancellationRequested();
                result = true;
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.Debug(ex, "Skipping child detection for {Path} due to insufficient permissions.", path);
        }
        catch (DirectoryNotFoundException ex)
        {
            _logger.Debug(ex, "Directory not found while determining children for {Path}", path);
        }
        catch (IOException ex)
        {
            _logger.Warning(ex, "I/O error while determining children for {Path}", path);
        }

        // Failed probes are cached as false too; the entry is queued before trimming, so eviction
        // starts from the oldest entries.
        _childCache[path] = result;
        _cacheOrder.Enqueue(path);
        TrimCache();
        return result;
    }

    private static string GetFolderName(string fullPath)
    {
        // Trailing separators are removed first because GetFileName returns empty for a path that
        // ends in one; for a drive root such as "C:\" no name remains, so the trimmed "C:" is
        // returned.
        var trimmed = fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var name = Path.GetFileName(trimmed);
        if (!string.IsNullOrEmpty(name))
        {
            return name;
        }

        return trimmed;
    }

    private void TrimCache()
    {
        // Dequeues oldest-first until the queue is back at 10,000; removing a key that is already
        // gone is harmless.
        while (_cacheOrder.Count > MaxCacheEntries && _cacheOrder.TryDequeue(out var key))
        {
            _childCache.TryRemove(key, out _);
        }
    }
}
