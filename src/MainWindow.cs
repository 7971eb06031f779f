/*
 * Drives the window that both receives and sends files, handing the network work to a
 * TransferCoordinator and showing its progress. The coordinator reports back through callbacks
 * built here: status text for each side, yes/no prompts for pairing codes and file offers, and a
 * recipient picker. Those callbacks can run off the UI thread, so each one queues its work on the
 * window's DispatcherQueue and, where an answer is needed, returns it through a
 * TaskCompletionSource. Settings are loaded once and shared by the coordinator and the dialogs,
 * and each change is saved at once. Before any receive or send, a device name must exist.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace SendFileOverWiFi;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Built in the constructor with the shared settings and the UI callbacks; it owns the
    /// receiver, the outgoing transfer and any paused transfer state.
    /// </summary>
    private readonly TransferCoordinator transfer;
    /// <summary>
    /// Full paths of the files queued to send; PickFilesAsync keeps them free of duplicates.
    /// </summary>
    private readonly List<string> selectedFiles = new();
    private readonly AppSettings settings = AppSettings.Load();
    /// <summary>
    /// Tracks whether the Receive button currently means Stop; each path that starts, stops, pauses
    /// or finishes the receiver must set it.
    /// </summary>
    private bool receiverRunning;
    /// <summary>
    /// Null until the first size change, so the first SizeChanged always builds the grid.
    /// </summary>
    private bool? horizontalLayout;
    /// <summary>
    /// Short technical error text that the copy-error buttons put on the clipboard; null when there
    /// is nothing to copy.
    /// </summary>
    private string? lastReceiveError;
    private string? lastSendError;
    /// <summary>
    /// True while the send status shows a success message, so adding new files can clear the old
    /// result.
    /// </summary>
    private bool hasSuccessfulSendResult;

    /// <summary>
    /// Field initializers run first, so settings are already loaded when the coordinator is built
    /// here.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        // Localization must be set up before any text is applied or any coordinator callback
        // fires.
        AppLocalization.Configure(settings.Language);
        transfer = new TransferCoordinator(settings, UpdateReceive, UpdateSend, ShowPairingAsync, ShowOfferAsync, ChooseRecipientAsync);
        // Stops listening when the window closes.
        Closed += (_, _) => transfer.StopReceiver();
        ApplyTheme();
        ApplyLocalization();
        // A transfer left pending or paused by an earlier run is shown at once, so the user can
        // resume or discard it.
        if (transfer.HasPendingOutgoing) ShowPendingOutgoing();
        if (transfer.PausedIncomingInfo is { } pausedIncoming) ShowPausedIncoming(pausedIncoming);
    }

    /// <summary>
    /// Maps the theme setting to the root element; any value other than "dark" or "light" follows
    /// the system.
    /// </summary>
    private void ApplyTheme() => Root.RequestedTheme = settings.Theme switch
    {
        "dark" => ElementTheme.Dark,
        "light" => ElementTheme.Light,
        _ => ElementTheme.Default
    };

    /// <summary>
    /// Reapplies every localized label, both at startup and after settings are saved.
    /// </summary>
    private void ApplyLocalization()
    {
        VersionLabel.Text = "v" + (typeof(MainWindow).Assembly.GetName().Version?.ToString(2) ?? "1.0");
        ((TextBlock)((StackPanel)SettingsButton.Content).Children[1]).Text = AppLocalization.T("settings");
        ReceiveTitle.Text = AppLocalization.T("receive");
        SendTitle.Text = AppLocalization.T("send");
        ReceiveButton.Content = AppLocalization.T("receiveButton");
        FindButton.Content = AppLocalization.T("findRecipient");
        FilesButton.Content = AppLocalization.T("chooseFiles");
        ViewFilesButton.Content = AppLocalization.T("view");
        ClearReceiveButton.Content = AppLocalization.T("clear");
        CopyReceiveErrorButton.Content = CopySendErrorButton.Content = AppLocalization.T("copyError");
        ResumeButton.Content = AppLocalization.T("resume");
        CancelOutgoingButton.Content = AppLocalization.T("cancel");
        // Each status is replaced only while it still equals its exact literal, so a progress or
        // result message survives a language change.
        if (ReceiveStatus.Text == "Готово") ReceiveStatus.Text = AppLocalization.T("ready");
        if (SendStatus.Text == "Выберите файлы для отправки") SendStatus.Text = AppLocalization.T("selectFiles");
    }

    /// <summary>
    /// Acts as a toggle: while running it stops the receiver, otherwise it starts one, resuming a
    /// paused incoming transfer if there is one.
    /// </summary>
    private async void Receive_Click(object sender, RoutedEventArgs e)
    {
        if (receiverRunning)
        {
            transfer.StopReceiver();
            // Stopping can leave a paused incoming transfer; showing it keeps the Clear button
            // available instead of resetting to ready.
            if (transfer.PausedIncomingInfo is { } paused) ShowPausedIncoming(paused);
            else SetReceiver(false, AppLocalization.T("ready"));
            return;
        }
        // Receiving needs a device name; if the prompt is cancelled or left blank, nothing starts.
        if (!await EnsureDisplayNameAsync()) return;
        // Captured before starting, because the status text depends on whether a paused transfer
        // was being resumed.
        var pausedInfo = transfer.PausedIncomingInfo;
        var resumable = pausedInfo is not null;
        // A previous finished result is cleared only on a fresh start, not when resuming.
        if (!resumable) ClearCompletedReceiveResult();
        try
        {
            await transfer.StartReceiverAsync();
            // Clear stays hidden while the receiver runs, so a transfer being resumed is not discarded.
            ClearReceiveButton.Visibility = Visibility.Collapsed;
            SetReceiver(true, resumable
                ? PausedStatus(pausedInfo!) + "\n" + AppLocalization.T("wifiAvailable")
                : AppLocalization.T("wifiAvailable") + "\n" + AppLocalization.T("waitingSender"));
        }
        catch (Exception error)
        {
            // The technical text is stored for Copy error, while the status shows only a generic
            // error.
            SetReceiveError(error);
            SetReceiver(false, AppLocalization.T("error"));
        }
    }

    /// <summary>
    /// Resets the receive card to ready: default color, all result buttons hidden and the stored
    /// error dropped.
    /// </summary>
    private void ClearCompletedReceiveResult()
    {
        ReceiveStatus.Text = AppLocalization.T("ready");
        ReceiveStatus.ClearValue(TextBlock.ForegroundProperty);
        ViewFilesButton.Visibility = Visibility.Collapsed;
        ClearReceiveButton.Visibility = Visibility.Collapsed;
        ReceiveCleanupInfoButton.Visibility = Visibility.Collapsed;
        CopyReceiveErrorButton.Visibility = Visibility.Collapsed;
        lastReceiveError = null;
    }

    /// <summary>
    /// Sets receiverRunning, the radar and the button caption together so they cannot drift apart.
    /// </summary>
    private void SetReceiver(bool active, string status)
    {
        receiverRunning = active;
        ReceiveRadar.IsActive = active;
        ReceiveRadar.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        ReceiveButton.Content = active ? AppLocalization.T("stop") : AppLocalization.T("receiveButton");
        ReceiveStatus.ClearValue(TextBlock.ForegroundProperty);
        ReceiveStatus.Text = status;
    }

    /// <summary>
    /// The "*" filter lets the picker show files of any type.
    /// </summary>
    private async void Files_Click(object sender, RoutedEventArgs e) => await PickFilesAsync(["*"]);

    /// <summary>
    /// Adds picked files to the selection without removing earlier ones; a cancelled picker yields
    /// no files and changes nothing.
    /// </summary>
    private async Task PickFilesAsync(IEnumerable<string> fileTypes)
    {
        var picker = new FileOpenPicker();
        // A desktop WinUI window has to hand its window handle to the picker before the picker can
        // be shown.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        foreach (var fileType in fileTypes)
            picker.FileTypeFilter.Add(fileType);
        var files = await picker.PickMultipleFilesAsync();
        // Example: 2 files selected, 3 picked with 1 already present, gives 4; because the count
        // grew, an old success result is dropped.
        var previous = selectedFiles.Count;
        foreach (var file in files)
            if (!selectedFiles.Contains(file.Path))
                selectedFiles.Add(file.Path);
        if (selectedFiles.Count > previous && hasSuccessfulSendResult)
        {
            hasSuccessfulSendResult = false;
            CopySendErrorButton.Visibility = Visibility.Collapsed;
            lastSendError = null;
        }
        RefreshSendSelection();
    }

    private void ClearSelected_Click(object sender, RoutedEventArgs e)
    {
        selectedFiles.Clear();
        RefreshSendSelection();
    }

    /// <summary>
    /// Shows the picker buttons when nothing is selected and the selection actions otherwise;
    /// updateStatus false leaves SendStatus unchanged.
    /// </summary>
    private void RefreshSendSelection(bool updateStatus = true)
    {
        var hasFiles = selectedFiles.Count > 0;
        FindButton.IsEnabled = hasFiles;
        PickerButtons.Visibility = hasFiles ? Visibility.Collapsed : Visibility.Visible;
        SelectedActions.Visibility = hasFiles ? Visibility.Visible : Visibility.Collapsed;
        ClearSelectedButton.Visibility = hasFiles ? Visibility.Visible : Visibility.Collapsed;
        if (updateStatus)
        {
            SendStatus.ClearValue(TextBlock.ForegroundProperty);
            SendStatus.Text = hasFiles ? AppLocalization.Format("selectedFiles", selectedFiles.Count) : AppLocalization.T("selectFiles");
        }
    }

    /// <summary>
    /// Sends the selected files; the coordinator finds and asks for a recipient through
    /// ChooseRecipientAsync and reports progress through UpdateSend.
    /// </summary>
    private async void Find_Click(object sender, RoutedEventArgs e)
    {
        if (!await EnsureDisplayNameAsync()) return;
        SendRadar.Visibility = Visibility.Visible;
        SendRadar.IsActive = true;
        SendStatus.ClearValue(TextBlock.ForegroundProperty);
        SendStatus.Text = AppLocalization.T("searchRecipient");
        try
        {
            // On success the coordinator's final message is already in SendStatus, so the refresh
            // below leaves the status text alone.
            await transfer.SendAsync(selectedFiles);
            selectedFiles.Clear();
            RefreshSendSelection(updateStatus: false);
        }
        catch (Exception error)
        {
            SetSendError(error);
            // A failure that leaves an outgoing transfer pending shows Resume and Cancel instead
            // of an error line.
            if (transfer.HasPendingOutgoing)
            {
                ShowPendingOutgoing();
            }
            else
            {
                // ProtocolException messages are shown as they are; any other exception gets the
                // generic transfer error text.
                SendStatus.Text = error is ProtocolException ? error.Message : AppLocalization.T("transferError");
            }
        }
        finally
        {
            // The radar is hidden whether the send succeeded or failed.
            SendRadar.IsActive = false;
            SendRadar.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Builds the settings dialog in code and applies every field only when Save is pressed; Cancel
    /// leaves settings untouched, except that trusted-device deletions are saved at once.
    /// </summary>
    private async void Settings_Click(object sender, RoutedEventArgs e)
    {
        var name = new TextBox { Text = settings.DisplayName, Header = AppLocalization.T("settingsDisplayName") };
        var receiveDir = new TextBox { Text = settings.ReceiveDirectory, Header = AppLocalization.T("downloadFolder") };
        var theme = new ComboBox { Header = AppLocalization.T("theme"), ItemsSource = new[] { AppLocalization.T("systemTheme"), AppLocalization.T("darkTheme"), AppLocalization.T("lightTheme") }, SelectedIndex = settings.Theme == "dark" ? 1 : settings.Theme == "light" ? 2 : 0 };
        var language = new ComboBox { Header = AppLocalization.T("language"), ItemsSource = new[] { "en", "ru", "it", "es", "pt", "cn" }.Select(code => new KeyValuePair<string, string>(code, AppLocalization.LanguageName(code))).ToList(), DisplayMemberPath = "Value", SelectedValuePath = "Key", SelectedValue = settings.Language };
        var preserveDates = new ToggleSwitch { Header = AppLocalization.T("saveDates"), IsOn = settings.PreserveDates };
        var trustedTitle = new TextBlock { Text = AppLocalization.T("trustedDevicesTitle"), FontSize = 18 };
        // The list shows only names, so this snapshot maps the selected row index back to the
        // device key to remove.
        var trustedEntries = settings.TrustedDevices.ToList();
        var trustedList = new ListView { SelectionMode = ListViewSelectionMode.Single, MinHeight = 96, MaxHeight = 220 };
        trustedList.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
        var deleteTrusted = new Button { Content = AppLocalization.T("delete"), IsEnabled = false };
        // Rebuilds the snapshot and the list; with no devices a single placeholder row is shown
        // instead.
        void RefreshTrusted()
        {
            trustedEntries = settings.TrustedDevices.ToList();
            trustedList.ItemsSource = trustedEntries.Count == 0 ? new[] { AppLocalization.T("trustedDevicesEmpty") } : trustedEntries.Select(entry => entry.Value).ToList();
        }
        // The placeholder row can be selected, so Delete stays disabled unless real entries exist.
        trustedList.SelectionChanged += (_, _) => deleteTrusted.IsEnabled = trustedEntries.Count > 0 && trustedList.SelectedIndex >= 0;
        deleteTrusted.Click += (_, _) =>
        {
            // Guards against a stale or out-of-range index before removing by key.
            if (trustedList.SelectedIndex < 0 || trustedList.SelectedIndex >= trustedEntries.Count) return;
            settings.TrustedDevices.Remove(trustedEntries[trustedList.SelectedIndex].Key);
            settings.Save();
            RefreshTrusted();
            deleteTrusted.IsEnabled = false;
        };
        RefreshTrusted();
        var trustedPanel = new StackPanel { Spacing = 8, Children = { trustedTitle, trustedList, deleteTrusted } };
        var panel = new StackPanel { Spacing = 12, Children = { name, receiveDir, theme, language, preserveDates, trustedPanel } };
        // Example: a 600-pixel-high window gives the scroller 420; anything below 440 high is held
        // at the 260 minimum.
        var dialog = new ContentDialog { XamlRoot = Content.XamlRoot, Title = AppLocalization.T("settings"), Content = new ScrollViewer
        {
            Content = panel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            MaxHeight = Math.Max(260, Content.XamlRoot.Size.Height - 180)
        }, PrimaryButtonText = AppLocalization.T("save"), CloseButtonText = AppLocalization.T("cancel") };
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            // The trimmed name is stored even when blank, and then EnsureDisplayNameAsync asks
            // again before the next transfer.
            settings.DisplayName = name.Text.Trim();
            // An emptied folder field keeps the current download folder.
            if (!string.IsNullOrWhiteSpace(receiveDir.Text)) settings.ReceiveDirectory = receiveDir.Text.Trim();
            // Index 0 and any other value become "system", which ApplyTheme and DialogTheme treat
            // as the default theme.
            settings.Theme = theme.SelectedIndex switch { 1 => "dark", 2 => "light", _ => "system" };
            // A missing selection is stored as an empty language string.
            settings.Language = language.SelectedValue?.ToString() ?? "";
            settings.PreserveDates = preserveDates.IsOn;
            settings.Save();
            // Reconfigures localization before relabeling, so the new language is applied right
            // away.
            AppLocalization.Configure(settings.Language);
            ApplyTheme();
            ApplyLocalization();
        }
    }

    /// <summary>
    /// Returns true at once when a name exists; otherwise asks for one and saves it trimmed,
    /// returning false on cancel or a blank entry.
    /// </summary>
    private async Task<bool> EnsureDisplayNameAsync()
    {
        if (!string.IsNullOrWhiteSpace(settings.DisplayName)) return true;
        var name = new TextBox { Header = AppLocalization.T("settingsDisplayName"), MinWidth = 280 };
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = AppLocalization.T("deviceNameRequired"),
            Content = new StackPanel { Spacing = 12, Children = { new TextBlock { Text = AppLocalization.T("deviceNamePrompt"), TextWrapping = TextWrapping.Wrap }, name } },
            PrimaryButtonText = AppLocalization.T("continue"),
            CloseButtonText = AppLocalization.T("cancel"),
            RequestedTheme = DialogTheme()
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || string.IsNullOrWhiteSpace(name.Text)) return false;
        settings.DisplayName = name.Text.Trim();
        settings.Save();
        return true;
    }

    private void YourFiles_Click(object sender, RoutedEventArgs e)
    {
        // Creates the download folder first so Explorer has something to open.
        System.IO.Directory.CreateDirectory(settings.ReceiveDirectory);
        // The path is wrapped in quotes with any inner quote doubled, so spaces stay within one
        // argument.
        Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = "\"" + settings.ReceiveDirectory.Replace("\"", "\"\"") + "\"", UseShellExecute = true });
    }

    /// <summary>
    /// Lists trusted devices with a Delete button; after a deletion it calls itself again to show
    /// the shortened list, and it returns when the list is empty or Done is pressed.
    /// </summary>
    private async Task ShowTrustedDevicesAsync()
    {
        while (true)
        {
            var entries = settings.TrustedDevices.ToList();
            if (entries.Count == 0)
            {
                var emptyDialog = new ContentDialog { XamlRoot = Content.XamlRoot, Title = AppLocalization.T("trustedDevicesTitle"), Content = AppLocalization.T("trustedDevicesEmpty"), CloseButtonText = AppLocalization.T("done"), RequestedTheme = DialogTheme() };
                await emptyDialog.ShowAsync();
                return;
            }
            var list = new ListView { SelectionMode = ListViewSelectionMode.Single, ItemsSource = entries.Select(entry => entry.Value).ToList(), MinWidth = 280 };
            var dialog = new ContentDialog { XamlRoot = Content.XamlRoot, Title = AppLocalization.T("trustedDevicesTitle"), Content = list, PrimaryButtonText = AppLocalization.T("delete"), CloseButtonText = AppLocalization.T("done"), IsPrimaryButtonEnabled = false, RequestedTheme = DialogTheme() };
            list.SelectionChanged += (_, _) => dialog.IsPrimaryButtonEnabled = list.SelectedIndex >= 0;
            if (await dialog.ShowAsync() == ContentDialogResult.Primary && list.SelectedIndex >= 0)
            {
                settings.TrustedDevices.Remove(entries[list.SelectedIndex].Key);
                settings.Save();
                // Each deletion reopens the dialog through a new call rather than another loop
                // pass, because the body always returns.
                await ShowTrustedDevicesAsync();
            }
            return;
        }
    }

    private void ClearReceive_Click(object sender, RoutedEventArgs e)
    {
        // Discards the paused incoming transfer in the coordinator before the card is reset.
        transfer.ClearPausedTransfer();
        ClearCompletedReceiveResult();
    }

    private async void ReceiveCleanupInfo_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = AppLocalization.T("cleanupTitle"),
            Content = AppLocalization.T("cleanupInfo"),
            CloseButtonText = AppLocalization.T("understood"),
            RequestedTheme = DialogTheme()
        };
        await dialog.ShowAsync();
    }

    /// <summary>
    /// Hides Resume and Cancel while retrying; if the retry fails and the transfer is still
    /// pending, they are shown again.
    /// </summary>
    private async void Resume_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            PendingSendActions.Visibility = Visibility.Collapsed;
            SendStatus.Text = AppLocalization.T("resume") + ": " + AppLocalization.T("searchRecipient");
            await transfer.ResumeAsync();
        }
        catch (Exception error)
        {
            SetSendError(error);
            // Shows the paused text while a resumable transfer remains, and otherwise the raw
            // exception message.
            SendStatus.Text = transfer.HasPendingOutgoing ? AppLocalization.T("paused") + "\n" + AppLocalization.T("connectionLost") : error.Message;
            if (transfer.HasPendingOutgoing) ShowPendingOutgoing();
        }
    }

    /// <summary>
    /// The UI is reset only after the coordinator finishes cancelling; on failure the pending
    /// actions come back if there is still something pending.
    /// </summary>
    private async void CancelOutgoing_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await transfer.CancelOutgoingAsync();
            PendingSendActions.Visibility = Visibility.Collapsed;
            SendStatus.Text = AppLocalization.T("cancel");
        }
        catch (Exception error)
        {
            SetSendError(error);
            SendStatus.Text = AppLocalization.T("transferError");
            if (transfer.HasPendingOutgoing) ShowPendingOutgoing();
        }
    }

    private void ShowPendingOutgoing()
    {
        PendingSendActions.Visibility = Visibility.Visible;
        SendStatus.Text = AppLocalization.T("paused") + "\n" + AppLocalization.T("connectionLost");
    }

    /// <summary>
    /// Combines the paused label with the current file, file count and confirmed and total bytes
    /// into one resume-progress line.
    /// </summary>
    private static string PausedStatus(PausedIncomingTransferInfo info)
        => AppLocalization.T("paused") + "\n" + AppLocalization.Format("resumeProgress", info.CurrentFile, info.FileCount, info.ConfirmedBytes, info.TotalBytes);

    /// <summary>
    /// Puts the receive card into its stopped, paused state, offering Clear and the cleanup info
    /// button.
    /// </summary>
    private void ShowPausedIncoming(PausedIncomingTransferInfo info)
    {
        receiverRunning = false;
        ReceiveRadar.IsActive = false;
        ReceiveRadar.Visibility = Visibility.Collapsed;
        ReceiveButton.Content = AppLocalization.T("receiveButton");
        ReceiveStatus.ClearValue(TextBlock.ForegroundProperty);
        ReceiveStatus.Text = PausedStatus(info);
        ClearReceiveButton.Visibility = Visibility.Visible;
        ReceiveCleanupInfoButton.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Coordinator callback for receive status; the work is queued to the UI thread because the
    /// caller may be on a background thread.
    /// </summary>
    private void UpdateReceive(string text) => DispatcherQueue.TryEnqueue(() =>
    {
        ReceiveStatus.Text = text;
        // Success is recognized by the text starting with the localized success word, compared
        // ordinally.
        var isSuccess = text.StartsWith(AppLocalization.T("success"), StringComparison.Ordinal);
        if (isSuccess) ReceiveStatus.Foreground = new SolidColorBrush(Microsoft.UI.Colors.ForestGreen);
        else ReceiveStatus.ClearValue(TextBlock.ForegroundProperty);
        // A paused message is replaced by the full paused view only when the coordinator still
        // holds paused state.
        if (text.StartsWith(AppLocalization.T("paused"), StringComparison.Ordinal) && transfer.PausedIncomingInfo is { } paused) ShowPausedIncoming(paused);
        // On success the receiver is treated as stopped and the button offers to receive again.
        if (isSuccess)
        {
            receiverRunning = false;
            ReceiveRadar.IsActive = false;
            ReceiveRadar.Visibility = Visibility.Collapsed;
            ReceiveButton.Content = AppLocalization.T("receiveAgain");
            ViewFilesButton.Visibility = Visibility.Visible;
        }
    });

    /// <summary>
    /// Coordinator callback for send status; any message that does not start with the success word
    /// clears the success flag and color.
    /// </summary>
    private void UpdateSend(string text) => DispatcherQueue.TryEnqueue(() =>
    {
        hasSuccessfulSendResult = text.StartsWith(AppLocalization.T("success"), StringComparison.Ordinal);
        SendStatus.Text = text;
        if (hasSuccessfulSendResult) SendStatus.Foreground = new SolidColorBrush(Microsoft.UI.Colors.ForestGreen);
        else SendStatus.ClearValue(TextBlock.ForegroundProperty);
    });

    /// <summary>
    /// Asks the user to confirm the pairing code shown on both devices; the task yields true only
    /// when Yes is pressed.
    /// </summary>
    private Task<bool> ShowPairingAsync(string code) => PromptAsync(AppLocalization.T("pairingCode"), code + "\n\n" + AppLocalization.T("compareCode"), AppLocalization.T("yes"), AppLocalization.T("no"));
    /// <summary>
    /// Asks whether to accept an incoming offer described by detail; closing without choosing
    /// counts as decline.
    /// </summary>
    private Task<bool> ShowOfferAsync(string detail) => PromptAsync(AppLocalization.T("acceptFiles"), detail, AppLocalization.T("accept"), AppLocalization.T("decline"));

    /// <summary>
    /// Shows found devices by name and returns the chosen one, or null.
    /// </summary>
    private Task<DiscoveredRecipient?> ChooseRecipientAsync(IReadOnlyList<DiscoveredRecipient> recipients)
    {
        var completion = new TaskCompletionSource<DiscoveredRecipient?>();
        // The coordinator can call this from a background thread, so the dialog is built on the UI
        // thread. The task completes from there with the chosen recipient, or null on cancel or no
        // selection. As in PromptAsync, a dispatcher that refuses the work faults the task.
        if (!DispatcherQueue.TryEnqueue(async () =>
        {
            var list = new ListView { SelectionMode = ListViewSelectionMode.Single, ItemsSource = recipients.Select(item => item.Name).ToList(), MinWidth = 260 };
            var dialog = new ContentDialog { XamlRoot = Content.XamlRoot, Title = AppLocalization.T("foundDevices"), Content = list, PrimaryButtonText = AppLocalization.T("choose"), CloseButtonText = AppLocalization.T("cancel"), IsPrimaryButtonEnabled = false, RequestedTheme = DialogTheme() };
            list.SelectionChanged += (_, _) => dialog.IsPrimaryButtonEnabled = list.SelectedIndex >= 0;
            // Only the primary button with a selected row yields a recipient; the index maps
            // straight into the same recipients list.
            try { completion.TrySetResult(await dialog.ShowAsync() == ContentDialogResult.Primary && list.SelectedIndex >= 0 ? recipients[list.SelectedIndex] : null); }
            catch (Exception error) { completion.TrySetException(error); }
        }))
            completion.TrySetException(new InvalidOperationException("Окно выбора получателя недоступно"));
        // The caller awaits this task while the dialog stays open on the UI thread.
        return completion.Task;
    }

    private Task<bool> PromptAsync(string title, string detail, string yes, string no)
    {
        // Continuations run asynchronously, so the awaiting coordinator does not resume inside the
        // UI thread's TrySetResult call.
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // If the dispatcher refuses the work, the task faults instead of waiting forever.
        if (!DispatcherQueue.TryEnqueue(() => ShowPromptOnUiAsync(title, detail, yes, no, completion)))
            completion.TrySetException(new InvalidOperationException("Окно подтверждения недоступно"));
        return completion.Task;
    }

    /// <summary>
    /// Builds a yes/no dialog with custom colored buttons in place of the dialog's own buttons, and
    /// completes the task when the dialog closes.
    /// </summary>
    private async void ShowPromptOnUiAsync(string title, string detail, string yes, string no, TaskCompletionSource<bool> completion)
    {
        try
        {
            // Stays false when No is pressed or the dialog is dismissed any other way, so only the
            // Yes button accepts.
            var accepted = false;
            var dialog = new ContentDialog { XamlRoot = Content.XamlRoot, Title = title, RequestedTheme = DialogTheme() };
            var noButton = new Button { Content = no, MinHeight = 48, MinWidth = 120, Background = new SolidColorBrush(Microsoft.UI.Colors.IndianRed), Foreground = new SolidColorBrush(Microsoft.UI.Colors.White) };
            var yesButton = new Button { Content = yes, MinHeight = 48, MinWidth = 120, Background = new SolidColorBrush(Microsoft.UI.Colors.ForestGreen), Foreground = new SolidColorBrush(Microsoft.UI.Colors.White) };
            noButton.Click += (_, _) => dialog.Hide();
            yesButton.Click += (_, _) => { accepted = true; dialog.Hide(); };
            dialog.Content = new StackPanel { Spacing = 20, Children = { new TextBlock { Text = detail, TextWrapping = TextWrapping.Wrap }, new Grid { ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } }, Children = { noButton, yesButton } } } };
            // No stays in column 0 and Yes goes to column 1, each pushed to its outer edge.
            Grid.SetColumn(yesButton, 1);
            noButton.HorizontalAlignment = HorizontalAlignment.Left;
            yesButton.HorizontalAlignment = HorizontalAlignment.Right;
            // Any exception from showing the dialog faults the task instead of being lost in this
            // async void method.
            await dialog.ShowAsync();
            completion.TrySetResult(accepted);
        }
        catch (Exception error) { completion.TrySetException(error); }
    }

    /// <summary>
    /// Same mapping as ApplyTheme, set on each dialog so it follows the chosen theme.
    /// </summary>
    private ElementTheme DialogTheme() => settings.Theme switch { "dark" => ElementTheme.Dark, "light" => ElementTheme.Light, _ => ElementTheme.Default };

    /// <summary>
    /// Places the receive and send cards side by side when the root is wider than tall, and stacks
    /// them otherwise, rebuilding the grid only when the orientation changes.
    /// </summary>
    private void Root_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // A square size counts as tall; for example 1200x700 is wide and gets two star columns.
        var wide = e.NewSize.Width > e.NewSize.Height;
        // Skips the rebuild when the orientation is unchanged; the null start value never matches,
        // so the first call always lays out.
        if (horizontalLayout == wide) return;
        horizontalLayout = wide;
        WorkLayout.RowDefinitions.Clear();
        WorkLayout.ColumnDefinitions.Clear();
        if (wide)
        {
            WorkLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            WorkLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            WorkLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(ReceiveCard, 0); Grid.SetColumn(ReceiveCard, 0);
            Grid.SetRow(SendCard, 0); Grid.SetColumn(SendCard, 1);
            WorkScroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            WorkScroller.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        }
        else
        {
            WorkLayout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            WorkLayout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            WorkLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(ReceiveCard, 0); Grid.SetColumn(ReceiveCard, 0);
            Grid.SetRow(SendCard, 1); Grid.SetColumn(SendCard, 0);
            WorkScroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            WorkScroller.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }
    }

    /// <summary>
    /// Keeps only the technical text for Copy error and makes that button visible; the status text
    /// is set by the caller.
    /// </summary>
    private void SetReceiveError(Exception error)
    {
        lastReceiveError = TechnicalError(error);
        CopyReceiveErrorButton.Visibility = Visibility.Visible;
    }

    private void SetSendError(Exception error)
    {
        lastSendError = TechnicalError(error);
        CopySendErrorButton.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Example: an IOException with HResult -2147467259 becomes "IOException; HRESULT=0x80004005",
    /// since X8 prints the 32-bit value in hex.
    /// </summary>
    private static string TechnicalError(Exception error) => $"{error.GetType().Name}; HRESULT=0x{error.HResult:X8}";

    private void CopyReceiveError_Click(object sender, RoutedEventArgs e) => CopyToClipboard(lastReceiveError);
    private void CopySendError_Click(object sender, RoutedEventArgs e) => CopyToClipboard(lastSendError);

    /// <summary>
    /// Puts plain text on the clipboard; a null or blank value copies nothing.
    /// </summary>
    private static void CopyToClipboard(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        var package = new DataPackage();
        package.SetText(text);
        Clipboard.SetContent(package);
    }
}
