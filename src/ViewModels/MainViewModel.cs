/*
 * Drives the folder view. Loading a root scans it, builds the FolderNode tree, then expands every
 * folder below it breadth-first with one scan per folder, reporting progress as it goes. Every
 * created node also goes into a capped list that a debounced name search reads, and the selected
 * node sets the status text and the breadcrumbs. All scans share one cancellation source, which
 * each new root load or clear replaces, cancelling earlier work; a generation counter lets only
 * the newest load reset the busy and progress state. It also keeps favorites, a ten-entry
 * recent-path list, and plain-text or Markdown exports of the loaded tree.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using FolderSight.App.Helpers;
using FolderSight.App.Logging;
using FolderSight.App.Models;
using FolderSight.App.Services;
using Serilog;

namespace FolderSight.App.ViewModels;

public sealed class MainViewModel : ObservableObject
{
    private readonly IFolderScanner _folderScanner;
    private readonly ILogger _logger;
    private readonly DispatcherTimer _searchTimer;
    /// <summary>
    /// Upper bound on nodes kept for search; the oldest are dropped first.
    /// </summary>
    private const int MaxTrackedNodes = 20000;
    private FolderNode? _selectedNode;
    private bool _isBusy;
    private string? _activeRootPath;
    /// <summary>
    /// Counts every node created since the last reset and is not capped, so it can exceed the
    /// tracked list: after 20,005 nodes the list holds 20,000 while this reads 20,005.
    /// </summary>
    private int _nodesLoaded;
    private int _currentProgress;
    private int _totalProgress;
    private readonly List<FolderNode> _trackedNodes = new();
    /// <summary>
    /// Shared by root loads, child loads and expansion; ResetCancellation replaces it, so callers
    /// read its Token when their work starts.
    /// </summary>
    private CancellationTokenSource _workCancellation = new();
    // Counts root loads, so a load that a newer one has replaced leaves the busy flag, progress and
    // status to it.
    private int _loadGeneration;
    private string _statusMessage = "Pick a folder to visualize.";
    private string _searchText = string.Empty;

    public ObservableCollection<FolderNode> RootNodes { get; } = new();
    public ObservableCollection<BreadcrumbSegment> Breadcrumbs { get; } = new();
    public ObservableCollection<string> FavoritePaths { get; } = new();
    public ObservableCollection<string> PathQueue { get; } = new();
    public ObservableCollection<SearchResult> SearchResults { get; } = new();

    public MainViewModel(IFolderScanner folderScanner, ILogger? logger = null)
    {
        _folderScanner = folderScanner;
        _logger = logger ?? AppLogger.Logger;
        // Debounces search: each edit restarts the 300 ms timer, and the tick stops the timer
        // first so one search runs per pause in typing.
        _searchTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(300)
        };
        _searchTimer.Tick += (_, _) =>
        {
            _searchTimer.Stop();
            UpdateSearchResults();
        };

        // The count properties are computed, so their change notices are raised by hand whenever
        // the collections change.
        FavoritePaths.CollectionChanged += (_, _) => RaisePropertyChanged(nameof(FavoriteCount));
        PathQueue.CollectionChanged += (_, _) => RaisePropertyChanged(nameof(QueueCount));
    }

    public FolderNode? SelectedNode
    {
        get => _selectedNode;
        set
        {
            // Status and breadcrumbs are updated only when a different node, or null, is set.
            if (SetProperty(ref _selectedNode, value))
            {
                StatusMessage = value is null
                    ? "Ready."
                    : value.FullPath;
                UpdateBreadcrumbs(value);
            }
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set => SetProperty(ref _isBusy, value);
    }

    public string SearchText
    {
        get => _searchText;
        set
        {
            if (SetProperty(ref _searchText, value))
            {
                _searchTimer.Stop();
                _searchTimer.Start();
            }
        }
    }

    public int CurrentProgress
    {
        get => _currentProgress;
        private set => SetProperty(ref _currentProgress, value);
    }

    public int TotalProgress
    {
        get => _totalProgress;
        private set => SetProperty(ref _totalProgress, value);
    }

    /// <summary>
    /// Computed from the progress total, so any code that changes TotalProgress has to raise this
    /// name separately.
    /// </summary>
    public bool HasProgress => _totalProgress > 0;

    public int TotalNodesLoaded => _nodesLoaded;

    public int FavoriteCount => FavoritePaths.Count;

    public int QueueCount => PathQueue.Count;

    public bool HasSearchResults => SearchResults.Count > 0;

    public async Task LoadRootAsync(string? rootPath)
    {
        // A missing path changes only the status; the current tree, token and busy flag are left
        // as they are.
        if (string.IsNullOrWhiteSpace(rootPath) || !Directory.Exists(rootPath))
        {
            StatusMessage = "Folder not found.";
            return;
        }

        _activeRootPath = rootPath;
        TrackRootHistory(rootPath);

        // Search state is reset before scanning, but the visible tree is replaced only after the
        // root scan succeeds, so a failed or cancelled scan leaves the previous tree on screen.
        // Cancelling before the new generation is taken leaves any older load with a cancelled
        // token and a stale generation.
        PrepareForNewRoot();
        ResetCancellation();
        var token = _workCancellation.Token;
        var generation = ++_loadGeneration;
        IsBusy = true;
        StatusMessage = $"Scanning {rootPath}...";

        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the collections and
            // properties below are updated on the calling thread.
            var children = await _folderScanner.GetChildFoldersAsync(rootPath, token).ConfigureAwait(true);
            var rootInfo = new DirectoryInfo(rootPath);
            // The child count includes files, so a root that holds only files is still created as
            // having subfolders.
            var rootNode = CreateNode(rootPath, rootInfo.Name, hasSubfolders: children.Count > 0);

            if (children.Count == 0)
            {
                rootNode.MarkAsLeaf();
            }
            else
            {
                rootNode.SetChildren(children.Select(CreateNode));
            }

            RootNodes.Clear();
            RootNodes.Add(rootNode);

            SelectedNode = rootNode;
            StatusMessage = $"Loaded {children.Count} immediate folders.";

            // Expansion runs inside this try so that its cancellation and errors reach the
            // handlers below; the load stays busy until every folder has been scanned.
            await ExpandDescendantsAsync(rootNode, token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // A superseded load only logs; the status now belongs to the newer load.
            if (generation == _loadGeneration)
            {
                StatusMessage = "Scan cancelled.";
            }

            _logger.Information("Folder scan for {Root} cancelled.", rootPath);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to load root {RootPath}", rootPath);
            StatusMessage = "Unexpected error while loading the folder.";
        }
        finally
        {
            // Only the newest load clears busy and progress; ClearTree does not change the
            // generation, so a load it cancels still resets them here.
            if (generation == _loadGeneration)
            {
                IsBusy = false;
                TotalProgress = 0;
                RaisePropertyChanged(nameof(HasProgress));
            }
        }
    }

    public async Task LoadChildrenAsync(FolderNode node)
    {
        if (node is null || node.IsPlaceholder || node.IsLoading || node.IsFile)
        {
            return;
        }

        // A node whose HasScannedChildren is true is not scanned again, and the IsLoading check
        // above keeps a second request from starting while one is running.
        if (node.HasScannedChildren)
        {
            return;
        }

        // The token and generation are read now, so this work stays tied to the root load that was
        // current when it began.
        var token = _workCancellation.Token;
        var generation = _loadGeneration;
        node.IsLoading = true;
        StatusMessage = $"Loading {node.FullPath}...";

        try
        {
            var children = await _folderScanner.GetChildFoldersAsync(node.FullPath, token).ConfigureAwait(true);
            if (children.Count == 0)
            {
                node.MarkAsLeaf();
            }
            else
            {
                node.SetChildren(children.Select(CreateNode));
            }

            StatusMessage = $"Loaded {children.Count} folders in {node.Name}.";
        }
        catch (OperationCanceledException)
        {
            if (generation == _loadGeneration)
            {
                StatusMessage = "Scan cancelled.";
            }

            _logger.Information("Load children cancelled for {Node}", node.FullPath);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to load children for {Node}", node.FullPath);
            StatusMessage = "Unable to enumerate the requested folder.";
        }
        finally
        {
            // Cleared on every outcome, so a cancelled or failed load does not leave the node
            // marked as loading.
            node.IsLoading = false;
        }
    }

    public async Task RefreshAsync()
    {
        if (string.IsNullOrWhiteSpace(_activeRootPath))
        {
            return;
        }

        // Runs a full root load again, which cancels any running scan, resets search and progress,
        // and moves the path to the front of the history.
        await LoadRootAsync(_activeRootPath).ConfigureAwait(true);
    }

    public void ClearTree()
    {
        // Running scans are cancelled first; then the tree, the search list and the counters are
        // emptied.
        ResetCancellation();
        RootNodes.Clear();
        _trackedNodes.Clear();
        _nodesLoaded = 0;
        SearchResults.Clear();
        RaisePropertyChanged(nameof(HasSearchResults));
        RaisePropertyChanged(nameof(TotalNodesLoaded));
        _activeRootPath = null;
        SelectedNode = null;
        StatusMessage = "Tree cleared.";
    }

    public void AddFavoriteFromSelection()
    {
        if (SelectedNode is null)
        {
            return;
        }

        AddFavorite(SelectedNode.FullPath);
    }

    public void AddFavorite(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // Duplicates are refused without regard to case, and RemoveFavorite matches the same way.
        if (FavoritePaths.Any(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        FavoritePaths.Add(path);
    }

    public void RemoveFavorite(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        var match = FavoritePaths.FirstOrDefault(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        if (match is not null)
        {
            FavoritePaths.Remove(match);
        }
    }

    public async Task LoadPathAsync(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        await LoadRootAsync(path).ConfigureAwait(true);
    }

    public async Task NavigateToBreadcrumbAsync(BreadcrumbSegment? segment)
    {
        if (segment is null)
        {
            return;
        }

        await LoadRootAsync(segment.FullPath).ConfigureAwait(true);
    }

    private FolderNode CreateNode(FolderDescriptor descriptor)
    {
        return CreateNode(descriptor.FullPath, descriptor.Name, descriptor.HasSubfolders, descriptor.IsFile);
    }

    private FolderNode CreateNode(string fullPath, string name, bool hasSubfolders, bool isFile = false)
    {
        // A file node has no subfolders whatever the caller passes.
        var node = new FolderNode(fullPath, name, hasSubfolders && !isFile, isFile);
        RegisterNode(node);
        return node;
    }

    private void RegisterNode(FolderNode node)
    {
        _trackedNodes.Add(node);
        // Every node is tracked and counted; once the list passes 20,000 entries the oldest are
        // trimmed from the front.
        TrimTrackedNodes();
        _nodesLoaded++;
        RaisePropertyChanged(nameof(TotalNodesLoaded));
    }

    private void PrepareForNewRoot()
    {
        _trackedNodes.Clear();
        _nodesLoaded = 0;
        SearchResults.Clear();
        RaisePropertyChanged(nameof(TotalNodesLoaded));
        // If the text was not empty, clearing it also restarts the search timer; the tick then
        // finds empty text and clears the results again.
        SearchText = string.Empty;
    }

    private void TrackRootHistory(string rootPath)
    {
        // Keeps up to ten roots, most recent first and ignoring case: from [A, B, C], loading B
        // gives [B, A, C]; an eleventh distinct path drops the last entry.
        var existing = PathQueue.FirstOrDefault(p => string.Equals(p, rootPath, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            PathQueue.Remove(existing);
        }

        PathQueue.Insert(0, rootPath);
        while (PathQueue.Count > 10)
        {
            PathQueue.RemoveAt(PathQueue.Count - 1);
        }
    }

    private void UpdateBreadcrumbs(FolderNode? node)
    {
        Breadcrumbs.Clear();
        if (node is null)
        {
            return;
        }

        // Walks from the node up through its parents and pushes each one, so enumerating the stack
        // yields the root first: C:\Data\Logs gives C:\, then C:\Data, then C:\Data\Logs.
        var segments = new Stack<BreadcrumbSegment>();
        var current = new DirectoryInfo(node.FullPath);
        while (current is not null)
        {
            // When Name is empty the full path is shown, and when that is empty too, the root's
            // path.
            var display = string.IsNullOrEmpty(current.Name) ? current.FullName : current.Name;
            if (string.IsNullOrEmpty(display))
            {
                display = current.Root.FullName;
            }

            segments.Push(new BreadcrumbSegment(display, current.FullName));
            current = current.Parent;
        }

        var root = Path.GetPathRoot(node.FullPath);
        // A root segment, shown without its trailing separator, is added only when the walk
        // produced no segment with that path; it goes in before the walked segments.
        if (!string.IsNullOrWhiteSpace(root) && !segments.Any(s => string.Equals(s.FullPath, root, StringComparison.OrdinalIgnoreCase)))
        {
            Breadcrumbs.Insert(0, new BreadcrumbSegment(root.TrimEnd(Path.DirectorySeparatorChar), root));
        }

        foreach (var segment in segments)
        {
            Breadcrumbs.Add(segment);
        }
    }

    private void UpdateSearchResults()
    {
        SearchResults.Clear();

        if (string.IsNullOrWhiteSpace(_searchText))
        {
            RaisePropertyChanged(nameof(HasSearchResults));
            return;
        }

        var query = _searchText.Trim();
        // Searches only the nodes still tracked, in creation order, for the trimmed text inside
        // their names, ignoring case, and keeps the first 100 matches.
        var matches = _trackedNodes
            .Where(node => !node.IsPlaceholder && node.Name.Contains(query, StringComparison.OrdinalIgnoreCase))
            .Take(100);

        foreach (var match in matches)
        {
            SearchResults.Add(new SearchResult(match.Name, match.FullPath));
        }

        RaisePropertyChanged(nameof(HasSearchResults));
    }

    public string BuildPlainTextTree()
    {
        if (RootNodes.Count == 0)
        {
            return string.Empty;
        }

        var builder = new StringBuilder();
        foreach (var node in RootNodes)
        {
            AppendNode(builder, node, 0, false);
        }

        return builder.ToString();
    }

    public string BuildMarkdownTree()
    {
        if (RootNodes.Count == 0)
        {
            return string.Empty;
        }

        var builder = new StringBuilder();
        foreach (var node in RootNodes)
        {
            AppendNode(builder, node, 0, true);
        }

        return builder.ToString();
    }

    private void AppendNode(StringBuilder builder, FolderNode node, int depth, bool markdown)
    {
        var indent = new string(' ', depth * 2);
        var displayName = node.IsFile ? node.Name : node.Name + "/";

        if (markdown && !node.IsFile)
        {
            displayName = $"**{displayName}**";
        }

        builder.Append(indent);
        builder.Append("- ");
        builder.AppendLine(displayName);

        foreach (var child in node.Children.Where(c => !c.IsPlaceholder))
        {
            AppendNode(builder, child, depth + 1, markdown);
        }
    }

    private void ResetCancellation()
    {
        // The source is cancelled before disposal so that holders of the old token see it as
        // cancelled; each call leaves a fresh, uncancelled source.
        _workCancellation.Cancel();
        _workCancellation.Dispose();
        _workCancellation = new CancellationTokenSource();
    }

    private async Task ExpandDescendantsAsync(FolderNode root, CancellationToken token)
    {
        var queue = new Queue<FolderNode>();
        queue.Enqueue(root);
        // The estimate counts only the folders already in the tree when expansion starts, so
        // CurrentProgress can pass it: a root with three subfolders, each holding two more, starts
        // at a total of 4 but counts up to 10.
        TotalProgress = EstimateNodeCount(root);
        CurrentProgress = 0;
        RaisePropertyChanged(nameof(HasProgress));

        while (queue.Count > 0)
        {
            // Checked before and after each folder; a load already in progress finishes on its own
            // token.
            token.ThrowIfCancellationRequested();

            var current = queue.Dequeue();
            await LoadChildrenAsync(current).ConfigureAwait(true);
            token.ThrowIfCancellationRequested();
            // The node is expanded only after the second check, so a cancelled load does not open
            // it; children are queued after they are loaded, which gives breadth-first order.
            current.IsExpanded = true;
            CurrentProgress++;

            foreach (var child in current.Children.Where(c => !c.IsPlaceholder && !c.IsFile))
            {
                queue.Enqueue(child);
            }

            StatusMessage = $"Expanding {current.FullPath} ({CurrentProgress}/{TotalProgress})";
        }

        StatusMessage = "All folders expanded.";
        TotalProgress = 0;
        RaisePropertyChanged(nameof(HasProgress));
    }

    private int EstimateNodeCount(FolderNode root)
    {
        var total = 1;
        // Files and placeholders are left out, matching the nodes the expansion loop visits.
        foreach (var child in root.Children.Where(c => !c.IsPlaceholder && !c.IsFile))
        {
            total += EstimateNodeCount(child);
        }

        return total;
    }

    private void TrimTrackedNodes()
    {
        if (_trackedNodes.Count <= MaxTrackedNodes)
        {
            return;
        }

        var removeCount = _trackedNodes.Count - MaxTrackedNodes;
        // Removes the oldest entries from the front: at 20,003 nodes the first three are dropped.
        _trackedNodes.RemoveRange(0, removeCount);
    }
}
