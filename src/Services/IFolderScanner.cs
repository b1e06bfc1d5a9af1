/*
 * Asynchronous, cancellable listing of a path's child entries as FolderDescriptor records.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using FolderSight.App.Models;

namespace FolderSight.App.Services;

public interface IFolderScanner
{
    Task<IReadOnlyList<FolderDescriptor>> GetChildFoldersAsync(string path, CancellationToken cancellationToken);
}
