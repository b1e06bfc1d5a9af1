/*
 * Turns keyboard shortcuts, button and menu clicks, list double-clicks and tree events into calls
 * on a single MainViewModel, which is also the window's DataContext. Browsing, refreshing and
 * clearing first check the view model's IsBusy flag, so they are skipped while other work is
 * running. Copy and export actions take text built by the view model and send it to the clipboard
 * or a file. Failures there are logged and shown to the user instead of being passed on. The
 * support and mission dialogs are built in code as modal child windows styled from shared brush
 * resources, and their links open through the shell.
 */
using System;
using System.Windows;
using System.Windows.Input;
using FolderSight.App.Models;
using FolderSight.App.Services;
using FolderSight.App.ViewModels;
using Serilog;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using System.Windows.Controls;
using System.Text;
using System.Diagnostics;

namespace FolderSight.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Taken from the shared application logger and also passed to the scanner and the view model,
    /// so all three write to the same log.
    /// </summary>
    private readonly ILogger _logger;
    private readonly MainViewModel _viewModel;

    public MainWindow()
    {
        try
        {
            InitializeComponent();
            _logger = Logging.AppLogger.Logger;
            // The window keeps this one view model for its lifetime, and the handlers below
            // delegate their work to it.
            _viewModel = new MainViewModel(new FolderScanner(_logger), _logger);
            DataContext = _viewModel;

            // Wire up keyboard shortcuts
            KeyDown += MainWindow_KeyDown;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"MainWindow initialization error: {ex.Message}\n\nStack trace:\n{ex.StackTrace}",
                "FolderSight Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // Rethrowing after the message makes the window's construction fail instead of leaving
            // a half-initialized window.
            throw;
        }
    }

    /// <summary>
    /// Each branch is an else-if that compares Modifiers with equality, so Ctrl+Shift+C never
    /// matches the Ctrl+C branch and reaches the Clear branch instead; Ctrl+Alt+C, for example,
    /// matches no branch.
    /// </summary>
    private async void MainWindow_KeyDown(object sender, KeyEventArgs e)
    {
        // F5 = Refresh
        if (e.Key == Key.F5)
        {
            // Handled is set before the await because routing of the key event finishes once the
            // handler yields, and setting it afterwards would have no effect.
            e.Handled = true;
            await RefreshAsync();
        }
        // Ctrl+C = Copy Path (when a node is selected)
        else if (e.KeyboardDevice.Modifiers == ModifierKeys.Control && e.Key == Key.C)
        {
            // With no selection the key is left unhandled, so Ctrl+C still reaches whichever
            // control would normally copy.
            if (_viewModel.SelectedNode != null)
            {
                e.Handled = true;
                CopyPathClick(this, new RoutedEventArgs());
            }
        }
        // Ctrl+T = Copy Tree layout
        else if (e.KeyboardDevice.Modifiers == ModifierKeys.Control && e.Key == Key.T)
        {
            e.Handled = true;
            CopyTreeClick(this, new RoutedEventArgs());
        }
        // Ctrl+Shift+C = Clear
        else if (e.KeyboardDevice.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && e.Key == Key.C)
        {
            e.Handled = true;
            ClearClick(this, new RoutedEventArgs());
        }
    }

    /// <summary>
    /// Shortcut path for refresh; it makes the same busy check as RefreshClick, so F5 does nothing
    /// while the view model reports busy.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshAsync()
    {
        if (!_viewModel.IsBusy)
        {
            await _viewModel.RefreshAsync();
        }
    }

    /// <summary>
    /// The click is ignored while the view model is busy, so a new root is not picked during a
    /// running scan.
    /// </summary>
    private async void BrowseClick(object sender, RoutedEventArgs e)
    {
        if (_viewModel.IsBusy)
        {
            return;
        }

        // The WinForms dialog is disposed when the method returns; the view model is asked to load
        // only when the user confirms with OK, so cancelling leaves the current tree untouched.
        using var dialog = new FolderBrowserDialog
        {
            Description = "Pick a root folder to visualize",
            ShowNewFolderButton = false
        };

        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            await _viewModel.LoadRootAsync(dialog.SelectedPath);
        }
    }

    private async void RefreshClick(object sender, RoutedEventArgs e)
    {
        if (_viewModel.IsBusy)
        {
            return;
        }

        await _viewModel.RefreshAsync();
    }

    private void ClearClick(object sender, RoutedEventArgs e)
    {
        if (_viewModel.IsBusy)
        {
            return;
        }

        // Clearing is skipped while busy, in the same way as browsing and refreshing.
        _viewModel.ClearTree();
    }

    /// <summary>
    /// Expanded bubbles up through parent items, so the handler uses OriginalSource, which is the
    /// item that actually expanded, rather than sender; children are loaded on demand only when
    /// that item's DataContext is a FolderNode.
    /// </summary>
    private async void TreeViewItem_OnExpanded(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is not TreeViewItem tvi)
        {
            return;
        }

        if (tvi.DataContext is FolderNode node)
        {
            await _viewModel.LoadChildrenAsync(node);
        }
    }

    private void TreeView_OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // A null or non-FolderNode selection sets SelectedNode to null, which makes Ctrl+C and the
        // copy-path action do nothing.
        _viewModel.SelectedNode = e.NewValue as FolderNode;
    }

    private void CopyPathClick(object sender, RoutedEventArgs e)
    {
        var node = _viewModel.SelectedNode;
        if (node is null)
        {
            return;
        }

        try
        {
            // Clipboard access can throw when the clipboard is unavailable, so a failure is logged
            // with the path and shown as a warning instead of being propagated.
            Clipboard.SetText(node.FullPath);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to copy path {Path}", node.FullPath);
            MessageBox.Show(this, "Unable to copy the selected path.", "FolderSight", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void AddFavoriteClick(object sender, RoutedEventArgs e)
    {
        // Adding the favorite depends on the current selection, and the view model decides what to
        // add; nothing is checked here.
        _viewModel.AddFavoriteFromSelection();
    }

    private void RemoveFavoriteClick(object sender, RoutedEventArgs e)
    {
        // The favorites list holds plain path strings, and nothing happens when no item is
        // selected.
        if (FavoritesList.SelectedItem is string path)
        {
            _viewModel.RemoveFavorite(path);
        }
    }

    /// <summary>
    /// Double-clicking the favorites, queue or search-result list loads the selected path into the
    /// tree; when nothing is selected, the double-click is ignored.
    /// </summary>
    private async void FavoritesListDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (FavoritesList.SelectedItem is string path)
        {
            await _viewModel.LoadPathAsync(path);
        }
    }

    private async void QueueListDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (QueueList.SelectedItem is string path)
        {
            await _viewModel.LoadPathAsync(path);
        }
    }

    private async void SearchResultDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (SearchResultsList.SelectedItem is SearchResult result)
        {
            await _viewModel.LoadPathAsync(result.FullPath);
        }
    }

    private async void BreadcrumbClick(object sender, RoutedEventArgs e)
    {
        // Each breadcrumb button carries its segment in Tag, so one handler serves every segment.
        if (sender is Button button && button.Tag is BreadcrumbSegment segment)
        {
            await _viewModel.NavigateToBreadcrumbAsync(segment);
        }
    }

    private void ClearSearchClick(object sender, RoutedEventArgs e)
    {
        // Sets the bound search text to an empty string rather than null.
        _viewModel.SearchText = string.Empty;
    }

    private void SupportHubClick(object sender, RoutedEventArgs e)
    {
        // A new modal dialog is built in code each time it opens; FindResource throws if one of
        // the brush keys is missing from the resources.
        var dialog = new Window
        {
            Owner = this,
            Title = "Support FolderSight",
            Width = 460,
            Height = 360,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Background = (System.Windows.Media.Brush)FindResource("Brush.Card"),
            Foreground = (System.Windows.Media.Brush)FindResource("Brush.TextPrimary")
        };

        var stack = new StackPanel { Margin = new Thickness(24) };
        stack.Children.Add(new TextBlock { Text = "Support FolderSight", FontSize = 20, FontWeight = FontWeights.Bold });
        stack.Children.Add(new TextBlock
        {
            Text = "Quality software that stays free forever. Explore the mission, portfolio, or sponsor ongoing development.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = (System.Windows.Media.Brush)FindResource("Brush.TextSecondary")
        });

        var missionButton = new Button { Content = "About This Mission" };
        // Each action closes the hub before it runs, so the hub is not left open behind the
        // mission dialog or the browser.
        missionButton.Click += (_, _) => { dialog.Close(); ShowMissionDialog(); };
        stack.Children.Add(missionButton);

        var portfolioButton = new Button { Content = "Portfolio" };
        portfolioButton.Click += (_, _) => { dialog.Close(); OpenUrl("https://portfolio.example"); };
        stack.Children.Add(portfolioButton);

        var sponsorButton = new Button { Content = "Support Development" };
        sponsorButton.Click += (_, _) => { dialog.Close(); OpenUrl("https://sponsor.portfolio.example"); };
        stack.Children.Add(sponsorButton);

        var offlineButton = new Button { Content = "Offline Payment Info" };
        offlineButton.Click += (_, _) =>
        {
            dialog.Close();
            MessageBox.Show("Offline payment information is available on request via sponsor.portfolio.example.", "FolderSight", MessageBoxButton.OK, MessageBoxImage.Information);
        };
        stack.Children.Add(offlineButton);

        var closeButton = new Button { Content = "Close" };
        closeButton.Click += (_, _) => dialog.Close();
        stack.Children.Add(closeButton);

        dialog.Content = stack;
        // ShowDialog blocks until the dialog closes, and the main window, as its owner, cannot be
        // used until then.
        dialog.ShowDialog();
    }

    private void MissionMenuClick(object sender, RoutedEventArgs e)
    {
        ShowMissionDialog();
    }

    private void PortfolioMenuClick(object sender, RoutedEventArgs e)
    {
        OpenUrl("https://portfolio.example");
    }

    private void SupportMenuClick(object sender, RoutedEventArgs e)
    {
        OpenUrl("https://sponsor.portfolio.example");
    }

    private void ToggleBankDetailsMenuClick(object sender, RoutedEventArgs e)
    {
        // Toggles between Visible and Collapsed; a panel that starts out Hidden becomes Visible on
        // the first click.
        BankDetailsPanel.Visibility = BankDetailsPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
    }

    private void CopyTreeClick(object sender, RoutedEventArgs e)
    {
        var content = _viewModel.BuildPlainTextTree();
        // Empty or whitespace-only text means there is nothing to copy, so the method returns
        // without touching the clipboard.
        if (string.IsNullOrWhiteSpace(content))
        {
            return;
        }

        try
        {
            Clipboard.SetText(content);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to copy tree layout.");
            MessageBox.Show(this, "Unable to copy the tree layout.", "FolderSight", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ExportMarkdownClick(object sender, RoutedEventArgs e)
    {
        ExportTreeToFile(_viewModel.BuildMarkdownTree(), "Markdown (*.md)|*.md|All files (*.*)|*.*");
    }

    private void ExportTextClick(object sender, RoutedEventArgs e)
    {
        ExportTreeToFile(_viewModel.BuildPlainTextTree(), "Text (*.txt)|*.txt|All files (*.*)|*.*");
    }

    /// <summary>
    /// Shared by both exports: empty content returns before any dialog appears. The filter string
    /// alternates labels and patterns; the Markdown filter, for example, offers *.md first and *.*
    /// second.
    /// </summary>
    private void ExportTreeToFile(string content, string filter)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return;
        }

        // AddExtension appends the chosen filter's extension when the user types a bare name, and
        // RestoreDirectory puts the process's current directory back to what it was before the
        // dialog opened.
        var dialog = new SaveFileDialog
        {
            Filter = filter,
            AddExtension = true,
            RestoreDirectory = true
        };

        // ShowDialog returns a nullable bool, so only an explicit true counts as a confirmed save;
        // false and null both mean the save was cancelled.
        if (dialog.ShowDialog() == true)
        {
            try
            {
                // Encoding.UTF8 makes WriteAllText write a byte order mark before the text, and an
                // existing file is overwritten.
                System.IO.File.WriteAllText(dialog.FileName, content, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to export tree to {File}", dialog.FileName);
                MessageBox.Show(this, "Unable to export the tree. Check the logs for details.", "FolderSight", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// Opened from the menu and from the hub's mission button; it builds its own modal window from
    /// the same brush resources as the hub.
    /// </summary>
    private void ShowMissionDialog()
    {
        var dialog = new Window
        {
            Owner = this,
            Title = "Support the Mission",
            Width = 460,
            Height = 320,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Background = (System.Windows.Media.Brush)FindResource("Brush.Card"),
            Foreground = (System.Windows.Media.Brush)FindResource("Brush.TextPrimary")
        };

        var stack = new StackPanel { Margin = new Thickness(24) };
        stack.Children.Add(new TextBlock { Text = "Support the Mission", FontSize = 20, FontWeight = FontWeights.Bold });
        stack.Children.Add(new TextBlock
        {
            Text = "Quality software that stays free forever. No subscriptions, no future costs, no limitations - ever. If this work adds value to your life, consider supporting its continued development.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 12),
            Foreground = (System.Windows.Media.Brush)FindResource("Brush.TextSecondary")
        });
        var supportButton = new Button
        {
            Content = "Support Development",
            Margin = new Thickness(0, 0, 0, 8),
            Padding = new Thickness(12, 6, 12, 6)
        };
        supportButton.Click += (_, _) =>
        {
            dialog.Close();
            OpenUrl("https://sponsor.portfolio.example");
        };
        stack.Children.Add(supportButton);

        var closeButton = new Button
        {
            Content = "Close",
            Padding = new Thickness(12, 6, 12, 6)
        };
        closeButton.Click += (_, _) => dialog.Close();
        stack.Children.Add(closeButton);

        dialog.Content = stack;
        dialog.ShowDialog();
    }

    /// <summary>
    /// Being static, it logs through the shared AppLogger rather than _logger and shows its message
    /// box without an owner window.
    /// </summary>
    private static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute hands the URL to the shell so the default handler opens it; without
            // it, Process.Start would try to run the URL as an executable file and throw.
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            Logging.AppLogger.Logger.Error(ex, "Failed to open URL {Url}", url);
            MessageBox.Show("Unable to open the requested link.", "FolderSight", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
