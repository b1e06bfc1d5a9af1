/*
 * Runs MainViewModel end to end against the file system, each test on a fresh temp tree that the
 * constructor builds and Dispose deletes, since xUnit creates a new class instance per test. Tests
 * call the view model's public methods, then check its observable state: root nodes, recent paths,
 * status text, search results, favorites and exported text. HeldScanner wraps the real scanner so
 * a test can pause chosen listings and overlap two loads. A SearchApplied task must be created
 * before SearchText changes, as it only catches the HasSearchResults raise that follows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FolderSight.App.Logging;
using FolderSight.App.Models;
using FolderSight.App.Services;
using FolderSight.App.ViewModels;
using Xunit;

namespace FolderSight.App.Tests;

/// <summary>
/// Drives MainViewModel with the real FolderScanner, as MainWindow joins them, over a tree made in
/// a temp folder:
/// Project/ alpha.txt, Beta/ (inner.txt), bravo.log, Charlie/ (Delta/ (deep.md)).
/// </summary>
public sealed class MainViewModelTests : IDisposable
{
    /// <summary>
    /// Uniquely named per instance, so runs never share a tree; the whole folder goes in Dispose.
    /// </summary>
    private readonly string _temp = Directory.CreateTempSubdirectory("foldersight-").FullName;
    private readonly string _root;
    private readonly MainViewModel _viewModel = new(new FolderScanner());

    public MainViewModelTests()
    {
        // Project sits one level below the temp folder, so tests can use sibling paths such as
        // missing or r0 to r10 outside the tree.
        _root = Path.Combine(_temp, "Project");
        Directory.CreateDirectory(Path.Combine(_root, "Beta"));
        // CreateDirectory also makes missing parents, so this one call creates both Charlie and
        // Delta.
        Directory.CreateDirectory(Path.Combine(_root, "Charlie", "Delta"));
        // Files go in after their folders exist; the tree holds 8 nodes in all, Project plus seven
        // entries below it, the number TotalNodesLoaded is later checked against.
        File.WriteAllText(Path.Combine(_root, "alpha.txt"), "a");
        File.WriteAllText(Path.Combine(_root, "bravo.log"), "b");
        File.WriteAllText(Path.Combine(_root, "Beta", "inner.txt"), "i");
        File.WriteAllText(Path.Combine(_root, "Charlie", "Delta", "deep.md"), "d");
    }

    public void Dispose()
    {
        // Recursive, so folders and links a test adds are removed with the rest.
        Directory.Delete(_temp, recursive: true);
    }

    /// <summary>
    /// Assert.Single also fails on zero or several roots, so every use checks there is exactly one.
    /// </summary>
    private FolderNode Root => Assert.Single(_viewModel.RootNodes);

    /// <summary>
    /// Single throws on no match or on a repeated name.
    /// </summary>
    private FolderNode Child(FolderNode parent, string name) => parent.Children.Single(c => c.Name == name);

    /// <summary>
    /// Pre-order walk: each child comes before its own descendants and the starting node is left
    /// out; from Charlie it yields Delta, then deep.md.
    /// </summary>
    private static IEnumerable<FolderNode> Descendants(FolderNode node) =>
        node.Children.SelectMany(c => Descendants(c).Prepend(c));

    /// <summary>
    /// Every line, the last included, ends in Environment.NewLine, so Lines("a", "b") is a,
    /// newline, b, newline on the running platform.
    /// </summary>
    private static string Lines(params string[] lines) => string.Concat(lines.Select(l => l + Environment.NewLine));

    /// <summary>
    /// Completes when the debounced search has rebuilt its results, which it ends by raising
    /// HasSearchResults.
    /// </summary>
    private Task SearchApplied()
    {
        // Continuations run asynchronously so the awaiting test does not resume inside the view
        // model's PropertyChanged raise.
        var applied = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler stays attached; later raises call TrySetResult on a finished source, which
        // returns false and changes nothing.
        _viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.HasSearchResults))
            {
                applied.TrySetResult();
            }
        };
        // A missing raise becomes a TimeoutException after ten seconds instead of a hung test.
        return applied.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// The real scanner, except that listing a held path first reports it in Entered and then waits
    /// until that path's gate is opened.
    /// </summary>
    private sealed class HeldScanner : IFolderScanner
    {
        private readonly FolderScanner _scanner = new();

        /// <summary>
        /// Keys use the default ordinal comparer, so a held path matches only an identical string,
        /// case included.
        /// </summary>
        public Dictionary<string, TaskCompletionSource> Held { get; } = new();

        /// <summary>
        /// Set by whichever held path is reached first; TrySetResult gives later arrivals no
        /// effect.
        /// </summary>
        public TaskCompletionSource Entered { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public async Task<IReadOnlyList<FolderDescriptor>> GetChildFoldersAsync(string path, CancellationToken cancellationToken)
        {
            if (Held.TryGetValue(path, out var gate))
            {
                Entered.TrySetResult();
                // The gate is awaited without the token, so a cancelled listing still waits here
                // until the gate opens; the token reaches only the real scanner.
                await gate.Task;
            }

            return await _scanner.GetChildFoldersAsync(path, cancellationToken);
        }
    }

    [Fact]
    public async Task LoadRootExpandsTheWholeTreeSortedByNameAndIgnoresAMissingFolder()
    {
        await _viewModel.LoadRootAsync(_root);

        var root = Root;
        // Expected order is by name ignoring case, files and folders mixed: an ordinal sort would
        // put Beta and Charlie before alpha.txt.
        Assert.Equal(new[] { "alpha.txt", "Beta", "bravo.log", "Charlie" }, root.Children.Select(c => c.Name));
        Assert.Equal(new[] { "Delta" }, Child(root, "Charlie").Children.Select(c => c.Name));
        // Placeholders come from folders with subfolders that were never scanned, so none left
        // means every folder was listed.
        Assert.DoesNotContain(Descendants(root), n => n.IsPlaceholder);
        // Prepend adds the root, which Descendants leaves out; files are skipped since only
        // folders expand.
        Assert.All(Descendants(root).Where(n => !n.IsFile).Prepend(root), n => Assert.True(n.IsExpanded));
        // Project plus its seven entries.
        Assert.Equal(8, _viewModel.TotalNodesLoaded);
        Assert.Equal("All folders expanded.", _viewModel.StatusMessage);
        Assert.False(_viewModel.HasProgress);

        await _viewModel.LoadRootAsync(Path.Combine(_temp, "missing"));

        Assert.Equal("Folder not found.", _viewModel.StatusMessage);
        // The failed load keeps the same root instance and records nothing in PathQueue.
        Assert.Same(root, Root);
        Assert.Equal(new[] { _root }, _viewModel.PathQueue);
    }

    [Fact]
    public async Task ALoadReplacedByANewerOneLeavesBusyFlagAndStatusToIt()
    {
        var scanner = new HeldScanner();
        var viewModel = new MainViewModel(scanner);
        var beta = new TaskCompletionSource();
        var charlie = new TaskCompletionSource();
        // Both folders under the first root are held, and Entered completes when the first load
        // reaches either one.
        scanner.Held[Path.Combine(_root, "Beta")] = beta;
        scanner.Held[Path.Combine(_root, "Charlie")] = charlie;

        var first = viewModel.LoadRootAsync(_root);
        await scanner.Entered.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // The second load starts while the first is paused, so the first is now the older one.
        var second = viewModel.LoadRootAsync(Path.Combine(_root, "Charlie"));
        beta.SetResult();
        // This completes only if the first load, once Beta's listing returns, finishes without
        // waiting on Charlie's gate, which is still closed.
        await first;

        // Though the first load has ended, busy flag and status still belong to the second, which
        // waits on Charlie.
        Assert.True(viewModel.IsBusy);
        Assert.Equal($"Scanning {Path.Combine(_root, "Charlie")}...", viewModel.StatusMessage);

        charlie.SetResult();
        await second;

        Assert.False(viewModel.IsBusy);
        Assert.False(viewModel.HasProgress);
        Assert.Equal("All folders expanded.", viewModel.StatusMessage);
    }

    [Fact]
    public async Task ExpandingAFolderListsItsEntriesOnce()
    {
        await _viewModel.LoadRootAsync(_root);
        var beta = Child(Root, "Beta");
        // Added after the load, so its absence below shows neither call lists Beta again.
        File.WriteAllText(Path.Combine(_root, "Beta", "later.txt"), "l");

        await _viewModel.LoadChildrenAsync(beta);
        await _viewModel.LoadChildrenAsync(beta);

        Assert.Equal(new[] { "inner.txt" }, beta.Children.Select(c => c.Name));
        // Still 8: the repeated calls add nothing to the count.
        Assert.Equal(8, _viewModel.TotalNodesLoaded);
    }

    [Fact]
    public async Task SelectingANodeSetsStatusAndBreadcrumbsAndABreadcrumbLoadsItsFolder()
    {
        await _viewModel.LoadRootAsync(_root);
        var delta = Child(Child(Root, "Charlie"), "Delta");

        _viewModel.SelectedNode = delta;

        Assert.Equal(delta.FullPath, _viewModel.StatusMessage);
        var driveRoot = Path.GetPathRoot(delta.FullPath)!;
        // Slicing off the root before splitting avoids an empty first segment; on Linux
        // /tmp/x/Delta gives "/", "tmp", "x", "Delta".
        var expected = delta.FullPath[driveRoot.Length..].Split(Path.DirectorySeparatorChar).Prepend(driveRoot);
        Assert.Equal(expected, _viewModel.Breadcrumbs.Select(b => b.Display));
        Assert.Equal(delta.FullPath, _viewModel.Breadcrumbs[^1].FullPath);

        // Picking a middle crumb loads that folder as the new root and puts it at the front of
        // PathQueue.
        await _viewModel.NavigateToBreadcrumbAsync(_viewModel.Breadcrumbs.Single(b => b.Display == "Charlie"));

        Assert.Equal(Path.Combine(_root, "Charlie"), Root.FullPath);
        Assert.Equal(Root.FullPath, _viewModel.PathQueue[0]);
    }

    [Fact]
    public async Task RefreshPicksUpChangesAndClearEmptiesTreeSearchAndRoot()
    {
        await _viewModel.LoadRootAsync(_root);
        // Echo is made after the load, so only a rescan can show it.
        Directory.CreateDirectory(Path.Combine(_root, "Echo"));

        await _viewModel.RefreshAsync();

        Assert.Contains(Root.Children, c => c.Name == "Echo" && !c.IsFile);
        // Subscribed before the text changes so the debounced raise cannot be missed.
        var applied = SearchApplied();
        _viewModel.SearchText = "a";
        await applied;
        Assert.True(_viewModel.HasSearchResults);

        _viewModel.ClearTree();
        // With no root, Refresh is expected to bring nothing back and keep the cleared status.
        await _viewModel.RefreshAsync();

        Assert.Empty(_viewModel.RootNodes);
        Assert.Empty(_viewModel.SearchResults);
        Assert.Equal(0, _viewModel.TotalNodesLoaded);
        Assert.Null(_viewModel.SelectedNode);
        Assert.Equal("Tree cleared.", _viewModel.StatusMessage);
    }

    [Fact]
    public async Task FavoritesAreAddedOnceIgnoringCaseAndRemoved()
    {
        await _viewModel.LoadRootAsync(_root);

        // The test selects no node, yet the expected list holds _root, so this call is expected to
        // add the loaded root's path.
        _viewModel.AddFavoriteFromSelection();
        // Differs from the first only by case, so it is expected to be rejected and the first
        // spelling kept.
        _viewModel.AddFavorite(_root.ToUpperInvariant());

        Assert.Equal(new[] { _root }, _viewModel.FavoritePaths);
        Assert.Equal(1, _viewModel.FavoriteCount);

        _viewModel.RemoveFavorite(_root);

        Assert.Empty(_viewModel.FavoritePaths);
    }

    [Fact]
    public async Task RecentRootsAreNewestFirstMoveARepeatToTheFrontAndKeepTen()
    {
        // Eleven folders, one more than the list keeps.
        var roots = Enumerable.Range(0, 11)
            .Select(i => Directory.CreateDirectory(Path.Combine(_temp, $"r{i}")).FullName)
            .ToList();
        foreach (var root in roots)
        {
            await _viewModel.LoadRootAsync(root);
        }

        // Newest first with the oldest dropped: r10 down to r1, no r0.
        Assert.Equal(Enumerable.Reverse(roots).Take(10), _viewModel.PathQueue);

        // Reloading r5 moves it to the front without a second copy and keeps the count at 10.
        await _viewModel.LoadRootAsync(roots[5]);

        Assert.Equal(roots[5], _viewModel.PathQueue[0]);
        Assert.Single(_viewModel.PathQueue, roots[5]);
        Assert.Equal(10, _viewModel.QueueCount);
    }

    [Fact]
    public async Task SearchAfterTheDebounceMatchesNamesIgnoringCaseAndEmptyTextClears()
    {
        await _viewModel.LoadRootAsync(_root);

        var applied = SearchApplied();
        // TA matches Beta and Delta only when case is ignored; no other name in the tree contains
        // ta.
        _viewModel.SearchText = "TA";
        // Checked at once: the debounce has not yet run the search.
        Assert.False(_viewModel.HasSearchResults);
        await applied;

        // Record equality compares Name and FullPath; results come in tree order.
        Assert.Equal(
            new[] { new SearchResult("Beta", Path.Combine(_root, "Beta")), new SearchResult("Delta", Path.Combine(_root, "Charlie", "Delta")) },
            _viewModel.SearchResults);

        // Clearing the text still ends with a HasSearchResults raise, which this waits for.
        applied = SearchApplied();
        _viewModel.SearchText = string.Empty;
        await applied;

        Assert.Empty(_viewModel.SearchResults);
        Assert.False(_viewModel.HasSearchResults);
    }

    [Fact]
    public async Task TreeLayoutsAsPlainTextAndMarkdown()
    {
        // With no root the export is an empty string, not a blank line.
        Assert.Equal(string.Empty, _viewModel.BuildPlainTextTree());
        await _viewModel.LoadRootAsync(_root);

        // Two spaces per level, a dash per entry and a trailing slash on folders, in tree order.
        Assert.Equal(Lines(
            "- Project/",
            "  - alpha.txt",
            "  - Beta/",
            "    - inner.txt",
            "  - bravo.log",
            "  - Charlie/",
            "    - Delta/",
            "      - deep.md"), _viewModel.BuildPlainTextTree());
        // Only folder names are bolded; file lines match the plain form.
        Assert.Equal(Lines(
            "- **Project/**",
            "  - alpha.txt",
            "  - **Beta/**",
            "    - inner.txt",
            "  - bravo.log",
            "  - **Charlie/**",
            "    - **Delta/**",
            "      - deep.md"), _viewModel.BuildMarkdownTree());
    }

    [Fact]
    public async Task ScannerNeitherListsNorFollowsASymlinkedFolder()
    {
        // Loop points from inside Beta back to the root, so following it would recurse without
        // end.
        Directory.CreateSymbolicLink(Path.Combine(_root, "Beta", "Loop"), _root);
        // Link points at Charlie from the root, so following it would list Charlie's subtree
        // twice.
        Directory.CreateSymbolicLink(Path.Combine(_root, "Link"), Path.Combine(_root, "Charlie"));

        await _viewModel.LoadRootAsync(_root);

        var beta = Child(Root, "Beta");
        Assert.Equal(new[] { "inner.txt" }, beta.Children.Select(c => c.Name));
        Assert.DoesNotContain(Root.Children, c => c.Name == "Link");
        // Still 8, so neither link added nodes.
        Assert.Equal(8, _viewModel.TotalNodesLoaded);
    }

    [Fact]
    public void ConfiguredLoggerWritesItsFileUnderLogs()
    {
        // A fresh GUID tells this run's line apart from any older file left in Logs.
        var marker = Guid.NewGuid().ToString();
        // As App.OnStartup does, relative to the working folder.
        Directory.CreateDirectory("Logs");
        AppLogger.Configure();

        AppLogger.Logger.Information("Marker {Marker}", marker);
        // Shutdown flushes and closes the file, so its text is complete before it is read.
        AppLogger.Shutdown();

        // The daily rolling file name carries the day, so every file is searched rather than one
        // fixed name.
        Assert.Contains(Directory.GetFiles("Logs"), f => File.ReadAllText(f).Contains(marker));
    }
}
