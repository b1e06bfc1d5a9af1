using System.Collections.Generic;
using System.Collections.ObjectModel;
using FolderSight.App.Helpers;

namespace FolderSight.App.Models;

public sealed class FolderNode : ObservableObject
{
    private bool _isExpanded;
    private bool _isLoading;

    public FolderNode(string fullPath, string name, bool hasSubfolders, bool isFile)
    {
        FullPath = fullPath;
        Name = name;
        IsFile = isFile;
        if (hasSubfolders)
        {
            // One placeholder child gives the tree an expander before the folder is scanned.
            Children.Add(new FolderNode(string.Empty, "Loading...", false, false) { IsPlaceholder = true });
        }
    }

    public string FullPath { get; }

    public string Name { get; }

    public bool IsFile { get; }

    public bool IsPlaceholder { get; private init; }

    public bool HasScannedChildren { get; private set; }

    public ObservableCollection<FolderNode> Children { get; } = new();

    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }

    /// <summary>
    /// Enumerates the given nodes once, since a lazy sequence creates new nodes on each pass.
    /// </summary>
    public void SetChildren(IEnumerable<FolderNode> children)
    {
        Children.Clear();
        foreach (var child in children)
        {
            Children.Add(child);
        }

        HasScannedChildren = true;
    }

    public void MarkAsLeaf()
    {
        Children.Clear();
        HasScannedChildren = true;
    }
}
