/*
 * Drives a settings page that shows camera firmware details, installs firmware from a .tar.gz file
 * and formats the camera's SD card. A firmware update runs as one async sequence. An UploadFW
 * command switches the camera to mass storage, a WMI search finds the new removable volume, and
 * the file is copied onto it. An UpgradeFW command then starts installation, and FWUpgradeState is
 * polled until it reports success or failure. SD formatting is started by setting
 * UvcLib.IsSDFormatOn and finished by SystemStatusChanged events, which UpdateSdActionAvailability
 * turns into button state and progress or result icons; firmware details sit in a static cache
 * that is cleared on reconnect.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using WinRT.Interop;
using Windows.Storage;
using Windows.Storage.Pickers;
using System.Management;
using System.Linq;

namespace Gui
{
    /// <summary>
    /// Settings page for firmware update and other device settings
    /// </summary>
    public sealed partial class SettingsPage : Page
    {
        /// <summary>
        /// Threshold of 1 MiB (1,048,576 bytes). It is the least TotalSize a candidate firmware
        /// volume must have and the least SD card size that counts as ready for formatting.
        /// </summary>
        private const ulong MinimumMatchingDriveSizeBytes = 1048576UL;
        /// <summary>
        /// Static cache of the firmware version and build ID, shared across page instances; null
        /// means the next GetFirmwareInfo call queries the camera again.
        /// </summary>
        private static (string Version, string BuildId)? _firmwareInfo;
        /// <summary>
        /// Recomputed on every status update; FormatSdButton_Clicked refuses to start a format
        /// while it is false.
        /// </summary>
        private bool _isSdReady;
        /// <summary>
        /// True from the moment the user confirms a format until a Success or Failed state arrives,
        /// so result icons are shown only for formats started from this page.
        /// </summary>
        private bool _isFormatStateActive;
        private bool _isFirmwareUpdateActive;
        private StorageFile? _selectedFirmwareFile;
        /// <summary>
        /// Created for each update run and disposed in its finally block; while set, its token is
        /// passed to the delays and the file copy, where cancellation surfaces as
        /// OperationCanceledException.
        /// </summary>
        private System.Threading.CancellationTokenSource? _firmwareUpdateCts;
        /// <summary>
        /// One-shot timer that hides the SD format result icon three seconds after it appears.
        /// </summary>
        private readonly DispatcherTimer _formatSdResultTimer;

        public SettingsPage()
        {
            this.InitializeComponent();

            // Hides the shared camera view while this page is shown; SettingsPage_Unloaded makes
            // it visible again.
            Camera.Singleton.Visibility = Visibility.Collapsed;

            _formatSdResultTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _formatSdResultTimer.Tick += FormatSdResultTimer_Tick;
            Camera.CameraConnectionStateChanged += OnCameraConnectionStateChanged;
            UvcLib.SystemStatusChanged += OnSystemStatusChanged;
            // Applies the current status immediately so the format button starts in the right
            // state before the first SystemStatusChanged event.
            UpdateSdActionAvailability(UvcLib.CameraStatus);

            Loaded += SettingsPage_Loaded;
            Unloaded += SettingsPage_Unloaded;
        }

        private void SettingsPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Clears the cache and queries again, so the page shows fresh values each time it is
            // loaded.
            RefreshFirmwareInfo();
        }

        private void SettingsPage_Unloaded(object sender, RoutedEventArgs e)
        {
            // Stops the timer and detaches from the static events so status and connection changes
            // are no longer handled by this page after it unloads.
            _formatSdResultTimer?.Stop();
            Camera.CameraConnectionStateChanged -= OnCameraConnectionStateChanged;
            UvcLib.SystemStatusChanged -= OnSystemStatusChanged;
            Camera.Singleton.Visibility = Visibility.Visible;
        }

        private void OnCameraConnectionStateChanged(object? sender, bool isConnected)
        {
            App.Log($"SettingsPage camera state event: {(isConnected ? "Connected" : "Disconnected")}", nameof(OnCameraConnectionStateChanged));

            // Marshals onto the page's UI thread before touching controls; a disconnection is only
            // logged and leaves the displayed values as they were.
            DispatcherQueue.TryEnqueue(() =>
            {
                if (isConnected)
                {
                    RefreshFirmwareInfo();
                    RefreshCameraModel();
                }
            });
        }

        private void RefreshFirmwareInfo()
        {
            // Clearing the cache forces GetFirmwareInfo to query the camera rather than return
            // values from an earlier connection.
            _firmwareInfo = null;
            var firmwareInfo = GetFirmwareInfo();
            version.Text = firmwareInfo.Version;
            buildId.Text = firmwareInfo.BuildId;
        }

        private void RefreshCameraModel()
        {
            cameraModel.Text = GetCameraProductString();
        }

        private void CameraModelText_Loaded(object sender, RoutedEventArgs e)
        {
            cameraModel.Text = GetCameraProductString();
        }

        private void VersionText_Loaded(object sender, RoutedEventArgs e)
        {
            // Served from the static cache when it is filled, so these Loaded handlers reuse one
            // query instead of each asking the camera.
            var firmwareInfo = GetFirmwareInfo();
            version.Text = firmwareInfo.Version;
        }

        private void BuildIdText_Loaded(object sender, RoutedEventArgs e)
        {
            var firmwareInfo = GetFirmwareInfo();
            buildId.Text = firmwareInfo.BuildId;
        }

        private static (string Version, string BuildId) GetFirmwareInfo()
        {
            if (_firmwareInfo is { } cachedInfo)
            {
                return cachedInfo;
            }

            // Each request is assigned to UvcLib.GetInfo and the property is read back straight
            // away; the version must be read before the second assignment replaces the payload.
            UvcLib.GetInfo = new UvcLib.GetInfoPayload(UvcLib.InfoID.VersionFW, string.Empty);
            var versionInfo = UvcLib.GetInfo;

            UvcLib.GetInfo = new UvcLib.GetInfoPayload(UvcLib.InfoID.BuildIDFW, string.Empty);
            var buildIdInfo = UvcLib.GetInfo;

            // Blank or whitespace results become "N/A"; e.g. an empty version with build ID "abc"
            // caches ("N/A", "abc").
            _firmwareInfo = (
                string.IsNullOrWhiteSpace(versionInfo.Value) ? "N/A" : versionInfo.Value,
                string.IsNullOrWhiteSpace(buildIdInfo.Value) ? "N/A" : buildIdInfo.Value);

            return _firmwareInfo.Value;
        }

        private static string GetCameraProductString()
        {
            return Camera.GetActiveCameraProductString();
        }

        private async void SelectFirmwareFile_Clicked(object sender, RoutedEventArgs e)
        {
            var openPicker = new FileOpenPicker
            {
                ViewMode = PickerViewMode.List
            };

            // Add supported firmware file extensions
            openPicker.FileTypeFilter.Add(".gz");
            // The picker filters on the last extension only, so "fw.tar" and "fw.gz" are listed
            // too. The check below accepts only names ending in ".tar.gz", and "fw.TAR.GZ" passes
            // because the comparison ignores case.
            openPicker.FileTypeFilter.Add(".tar");

            // Get the current window's HWND by using WinRT.Interop.WindowNative
            var hwnd = WindowNative.GetWindowHandle((Application.Current as App)?.Window as MainWindow);

            // Initialize picker with window handle
            InitializeWithWindow.Initialize(openPicker, hwnd);

            // Null when the user dismisses the picker, in which case the earlier selection stays
            // in place.
            StorageFile? file = await openPicker.PickSingleFileAsync();

            if (file != null)
            {
                // Verify file extension
                if (!file.Name.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase))
                {
                    await ShowDialogAsync("Invalid File", "Please select a .tar.gz firmware file.");
                    return;
                }

                _selectedFirmwareFile = file;
                selectedFirmwareFile.Text = file.Name;
                // Switches the label to the primary text brush; the as-cast gives null if that
                // resource is not a SolidColorBrush.
                selectedFirmwareFile.Foreground = Application.Current.Resources["TextFillColorPrimaryBrush"] as SolidColorBrush;
                // The update button stays disabled until a valid file has been chosen;
                // ResetFirmwareUpdateUI later re-enables it from the same field.
                startUpdateButton.IsEnabled = true;

                App.Log($"Firmware file selected: {file.Path}", nameof(SelectFirmwareFile_Clicked));
            }
        }

        private async void StartFirmwareUpdate_Clicked(object sender, RoutedEventArgs e)
        {
            if (_selectedFirmwareFile == null)
            {
                await ShowDialogAsync("Firmware Update", "Please select a firmware file first.");
                return;
            }

            // Close is the default button, so pressing Enter cancels rather than starting the
            // update.
            var confirmDialog = new ContentDialog
            {
                Title = "Firmware Update",
                Content = $"This will update the camera firmware with:\n{_selectedFirmwareFile.Name}\n\nThe camera will restart during this process. Do not disconnect the camera.\n\nContinue?",
                PrimaryButtonText = "Update",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = this.XamlRoot
            };

            var result = await confirmDialog.ShowAsync();
            if (result != ContentDialogResult.Primary)
            {
                return;
            }

            await PerformFirmwareUpdate();
        }

        private async Task PerformFirmwareUpdate()
        {
            _isFirmwareUpdateActive = true;
            // A fresh token source for each run; the finally block disposes it and clears the
            // field.
            _firmwareUpdateCts = new System.Threading.CancellationTokenSource();

            // Disable UI while updating
            selectFileButton.IsEnabled = false;
            // The success branch and both catch blocks re-enable these buttons through
            // ResetFirmwareUpdateUI.
            startUpdateButton.IsEnabled = false;

            ShowFirmwareUpdateRunningIndicator("Entering mass storage mode...");

            try
            {
                App.Log("Starting firmware update process", nameof(PerformFirmwareUpdate));

                // Step 1: Send command to enter mass storage mode
                App.Log("Sending UploadFW command to enter mass storage mode", nameof(PerformFirmwareUpdate));
                // After this command the camera is expected to switch to mass storage; the 2 s
                // delay gives the volume time to appear before the first search.
                UvcLib.SetFWUpgradeOp(UvcLib.FwOps.UploadFW);

                await Task.Delay(2000, _firmwareUpdateCts.Token); // Wait for camera to switch mode

                UpdateFirmwareUpdateStatusText("Waiting for mass storage volume...");
                App.Log("Waiting for camera mass storage volume to appear", nameof(PerformFirmwareUpdate));

                // Step 2: Find the mass storage volume created by the camera
                DriveInfo? targetDrive = null;

                // Up to 30 searches one second apart, so after the initial 2 s the wait for the
                // volume lasts roughly 30 more seconds plus search time.
                for (int attempt = 0; attempt < 30; attempt++)
                {
                    // Checked here as well as through the delay token, so a cancellation between
                    // attempts exits without another WMI query.
                    if (_firmwareUpdateCts.Token.IsCancellationRequested)
                    {
                        App.Log("Firmware update cancelled by user", nameof(PerformFirmwareUpdate));
                        return;
                    }

                    targetDrive = await FindFirmwareUpdateDrive();
                    if (targetDrive != null)
                    {
                        break;
                    }

                    await Task.Delay(1000, _firmwareUpdateCts.Token);
                }

                // Reaching here without a drive goes to the general catch, which shows the error
                // dialog.
                if (targetDrive == null)
                {
                    throw new Exception("Camera mass storage volume not found. The camera may not have entered mass storage mode.");
                }

                UpdateFirmwareUpdateStatusText("Copying firmware file...");
                App.Log($"Copying firmware file to {targetDrive.Name}", nameof(PerformFirmwareUpdate));

                // Step 3: Copy firmware file to the volume
                string destinationPath = Path.Combine(targetDrive.RootDirectory.FullName, _selectedFirmwareFile!.Name);

                using (var sourceStream = await _selectedFirmwareFile.OpenStreamForReadAsync())
                using (var destStream = File.Create(destinationPath))
                {
                    // Both streams are disposed at the end of the using block, so the destination
                    // is closed before the UpgradeFW command is sent.
                    await sourceStream.CopyToAsync(destStream, _firmwareUpdateCts.Token);
                }

                App.Log("Firmware file copied successfully", nameof(PerformFirmwareUpdate));

                // Step 4: Wait before triggering upgrade
                await Task.Delay(1000, _firmwareUpdateCts.Token);

                UpdateFirmwareUpdateStatusText("Starting firmware upgrade...");
                App.Log("Sending UpgradeFW command to start firmware upgrade", nameof(PerformFirmwareUpdate));

                // Step 5: Send UpgradeFW command
                UvcLib.SetFWUpgradeOp(UvcLib.FwOps.UpgradeFW);

                UpdateFirmwareUpdateStatusText("Installing firmware. Camera is restarting...");
                App.Log("Firmware update initiated. Polling upgrade state...", nameof(PerformFirmwareUpdate));

                // Step 6: Poll FWUpgradeState until completion or failure
                bool upgradeSucceeded = false;
                // Polls once a second for up to 60 seconds; any state other than Success or
                // Failed, such as Running, keeps the loop going.
                for (int pollCount = 0; pollCount < 60; pollCount++)
                {
                    if (_firmwareUpdateCts.Token.IsCancellationRequested)
                    {
                        App.Log("Firmware update cancelled by user", nameof(PerformFirmwareUpdate));
                        return;
                    }

                    await Task.Delay(1000, _firmwareUpdateCts.Token);

                    var upgradeState = UvcLib.FWUpgradeState;
                    App.Log($"FWUpgradeState poll #{pollCount + 1}: {upgradeState}", nameof(PerformFirmwareUpdate));

                    if (upgradeState == UvcLib.OpsState.Success)
                    {
                        App.Log("Firmware upgrade completed successfully", nameof(PerformFirmwareUpdate));
                        upgradeSucceeded = true;
                        break;
                    }
                    else if (upgradeState == UvcLib.OpsState.Failed)
                    {
                        // Sends ClearFW to the camera before throwing; the general catch then logs
                        // the error and shows it in a dialog.
                        UvcLib.SetFWUpgradeOp(UvcLib.FwOps.ClearFW);
                        throw new Exception("Camera reported firmware upgrade failure");
                    }
                }

                // Hit when all 60 polls pass without Success or Failed.
                if (!upgradeSucceeded)
                {
                    // Like a missing volume, this is handled by the general catch below.
                    throw new Exception("Camera did not report a completed firmware upgrade in time.");
                }

                // Shows the result for 3 s before restoring the idle UI; this delay still takes
                // the token, so a cancellation during it lands in the cancellation catch.
                ShowFirmwareUpdateResultIcon("\uE73E", "SystemFillColorSuccessBrush", "Update complete. Camera is restarting.");

                await Task.Delay(3000, _firmwareUpdateCts.Token);
                ResetFirmwareUpdateUI();
            }
            catch (OperationCanceledException)
            {
                App.Log("Firmware update was cancelled", nameof(PerformFirmwareUpdate));
                ShowFirmwareUpdateResultIcon("\uE711", "SystemFillColorCriticalBrush", "Update cancelled");
                // Delays in the catch blocks take no token, so the result stays visible for the
                // full 3 s even though the run was cancelled.
                await Task.Delay(3000);
                ResetFirmwareUpdateUI();
            }
            catch (Exception ex)
            {
                App.Log($"Firmware update failed: {ex.Message}", nameof(PerformFirmwareUpdate));
                ShowFirmwareUpdateResultIcon("\uE711", "SystemFillColorCriticalBrush", $"Update failed: {ex.Message}");

                // The dialog is awaited, so the 3 s delay before the reset starts only after the
                // user closes it.
                await ShowDialogAsync("Firmware Update Failed",
                    $"An error occurred during the firmware update:\n\n{ex.Message}");

                await Task.Delay(3000);
                ResetFirmwareUpdateUI();
            }
            finally
            {
                // Runs after either catch block finishes its delays, so the token source stays
                // alive until the UI has been reset.
                _isFirmwareUpdateActive = false;
                _firmwareUpdateCts?.Dispose();
                _firmwareUpdateCts = null;
            }
        }

        /// <summary>
        /// Find the firmware update drive created by the camera in mass storage mode
        /// </summary>
        private static Task<DriveInfo?> FindFirmwareUpdateDrive()
        {
            App.Log("Searching for camera firmware update drive...", nameof(FindFirmwareUpdateDrive));
            try
            {
                // Win32_Volume with DriveType 2 lists removable volumes; the search runs
                // synchronously and the returned Task only wraps the result.
                using var searcher = new ManagementObjectSearcher(
                    "SELECT Name, DeviceID, DriveLetter, Label, Capacity FROM Win32_Volume WHERE DriveType=2");

                foreach (ManagementObject volume in searcher.Get())
                {
                    var driveLetter = volume["DriveLetter"]?.ToString();
                    var label = volume["Label"]?.ToString() ?? "";
                    var capacityStr = volume["Capacity"]?.ToString();

                    // Volumes without a drive letter or with an unparsable capacity cannot be
                    // matched to a DriveInfo and are skipped.
                    if (string.IsNullOrEmpty(driveLetter) || !long.TryParse(capacityStr, out long capacity))
                        continue;

                    App.Log($"Checking removable volume: {driveLetter}, Label='{label}', Capacity={capacity} bytes",
                        nameof(FindFirmwareUpdateDrive));

                    bool labelMatches = label.Contains("UVC UPDATE", StringComparison.OrdinalIgnoreCase);
                    // A volume qualifies by label or by size. Label "BACKUP" with capacity
                    // 64,000,000 bytes matches on size alone, while a 32 GB volume labelled "UVC
                    // UPDATE" matches on label.
                    bool sizeMatches = capacity < 100_000_000;

                    if (labelMatches || sizeMatches)
                    {
                        App.Log($"  -> Potential camera volume (Label match: {labelMatches}, Size match: {sizeMatches})",
                            nameof(FindFirmwareUpdateDrive));

                        // DriveInfo names end in a backslash ("E:\"), which is trimmed so they
                        // compare with the WMI DriveLetter form ("E:"); only ready drives count.
                        var drive = DriveInfo.GetDrives()
                            .FirstOrDefault(d => d.IsReady &&
                                d.Name.TrimEnd('\\').Equals(driveLetter, StringComparison.OrdinalIgnoreCase));

                        // A candidate under 1 MiB is passed over and the search continues; the
                        // first volume in WMI order that passes every check is returned.
                        if (drive != null && drive.TotalSize >= (long)MinimumMatchingDriveSizeBytes)
                        {
                            App.Log($"  -> Matched firmware update drive: {drive.Name}", nameof(FindFirmwareUpdateDrive));
                            return Task.FromResult<DriveInfo?>(drive);
                        }
                    }
                }

                App.Log("No matching camera mass storage device found", nameof(FindFirmwareUpdateDrive));
                return Task.FromResult<DriveInfo?>(null);
            }
            catch (Exception ex)
            {
                // Any WMI or drive error is logged and treated as not found, so the retry loop in
                // PerformFirmwareUpdate tries again on its next attempt.
                App.Log($"Failed: {ex.Message}", nameof(FindFirmwareUpdateDrive));
                return Task.FromResult<DriveInfo?>(null);
            }
        }

        #region Firmware Update Indicators

        /// <summary>
        /// Resets the area to its running look: any earlier result icon is hidden and the spinner
        /// and status text are shown.
        /// </summary>
        private void ShowFirmwareUpdateRunningIndicator(string statusText)
        {
            firmwareUpdateResultIcon.Visibility = Visibility.Collapsed;
            firmwareUpdateStatusText.Visibility = Visibility.Visible;
            firmwareUpdateStatusText.Text = statusText;
            firmwareUpdateProgress.Visibility = Visibility.Visible;
            firmwareUpdateProgress.IsActive = true;
        }

        private void UpdateFirmwareUpdateStatusText(string statusText)
        {
            firmwareUpdateStatusText.Text = statusText;
        }

        private void ShowFirmwareUpdateResultIcon(string glyph, string brushKey, string statusText)
        {
            firmwareUpdateProgress.IsActive = false;
            firmwareUpdateProgress.Visibility = Visibility.Collapsed;
            firmwareUpdateResultIcon.Glyph = glyph;
            firmwareUpdateResultIcon.Visibility = Visibility.Visible;

            // If the key is missing or is not a SolidColorBrush, the icon keeps whatever
            // foreground it had before.
            if (Application.Current.Resources.TryGetValue(brushKey, out var brushObj) && brushObj is SolidColorBrush brush)
            {
                firmwareUpdateResultIcon.Foreground = brush;
            }

            firmwareUpdateStatusText.Text = statusText;
            firmwareUpdateStatusText.Visibility = Visibility.Visible;
        }

        private void HideFirmwareUpdateIndicators()
        {
            firmwareUpdateProgress.IsActive = false;
            firmwareUpdateProgress.Visibility = Visibility.Collapsed;
            firmwareUpdateResultIcon.Visibility = Visibility.Collapsed;
            firmwareUpdateStatusText.Visibility = Visibility.Collapsed;
        }

        private void ResetFirmwareUpdateUI()
        {
            HideFirmwareUpdateIndicators();
            selectFileButton.IsEnabled = true;
            // Re-enables the update button only while a file is still selected; the selection
            // survives across runs, so the same file can be retried.
            startUpdateButton.IsEnabled = _selectedFirmwareFile != null;
        }

        #endregion

        private async void FormatSdButton_Clicked(object sender, RoutedEventArgs e)
        {
            if (!_isSdReady)
            {
                await ShowDialogAsync("Format SD card", "An SD card must be ready before it can be formatted.");
                return;
            }

            var confirmDialog = new ContentDialog
            {
                Title = "Format SD card",
                Content = "This will erase all data on the SD card. Continue?",
                PrimaryButtonText = "Format",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = this.XamlRoot
            };

            var result = await confirmDialog.ShowAsync();
            if (result == ContentDialogResult.Primary)
            {
                // Marks the page as waiting before the command goes out, so the Running, Success
                // or Failed state that follows is treated as this format's outcome.
                _isFormatStateActive = true;
                ShowFormatRunningIndicator();
                // Only requests the format; progress and the outcome arrive later through
                // SystemStatusChanged and are handled in UpdateSdActionAvailability.
                UvcLib.IsSDFormatOn = true;
            }
        }

        private async Task ShowDialogAsync(string title, string content)
        {
            var dialog = new ContentDialog
            {
                Title = title,
                Content = content,
                CloseButtonText = "OK",
                XamlRoot = this.XamlRoot
            };
            await dialog.ShowAsync();
        }

        private void OnSystemStatusChanged(object? sender, UvcLib.SystemStatus status)
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                UpdateSdActionAvailability(status);
            });
        }

        private void UpdateSdActionAvailability(UvcLib.SystemStatus status)
        {
            // Ready means a card is present and reports at least 1 MiB; e.g. a present card
            // reporting 0 bytes leaves the format button disabled.
            _isSdReady = status.SdStatus != UvcLib.SdState.Absent &&
                         status.TotalSizeBytes >= MinimumMatchingDriveSizeBytes;
            // Formatting is also blocked while recording or while any SD operation is Running, so
            // a second format cannot be requested mid-operation.
            formatSdButton.IsEnabled = _isSdReady &&
                                       !status.IsRecording &&
                                       status.SdOperationState != UvcLib.OpsState.Running;

            // Running, Success and Failed change the indicators only while a format from this page
            // is pending; other operations affect just the button state.
            switch (status.SdOperationState)
            {
                case UvcLib.OpsState.Running:
                    if (_isFormatStateActive)
                    {
                        ShowFormatRunningIndicator();
                    }
                    break;

                case UvcLib.OpsState.Success:
                    if (_isFormatStateActive)
                    {
                        ShowFormatResultIcon("\uE73E", "SystemFillColorSuccessBrush");
                        _isFormatStateActive = false;
                    }
                    break;

                case UvcLib.OpsState.Failed:
                    if (_isFormatStateActive)
                    {
                        ShowFormatResultIcon("\uE711", "SystemFillColorCriticalBrush");
                        _isFormatStateActive = false;
                    }
                    break;

                // Any other state clears the indicators unless a format is pending, so an idle
                // status can hide a result icon before its timer fires.
                default:
                    if (!_isFormatStateActive)
                    {
                        HideFormatIndicators();
                    }
                    break;
            }
        }

        private void ShowFormatRunningIndicator()
        {
            formatSdResultIcon.Visibility = Visibility.Collapsed;
            formatSdProgress.Visibility = Visibility.Visible;
            formatSdProgress.IsActive = true;
        }

        private void ShowFormatResultIcon(string glyph, string brushKey)
        {
            formatSdProgress.IsActive = false;
            formatSdProgress.Visibility = Visibility.Collapsed;
            formatSdResultIcon.Glyph = glyph;
            formatSdResultIcon.Visibility = Visibility.Visible;

            if (Application.Current.Resources.TryGetValue(brushKey, out var brushObj) && brushObj is SolidColorBrush brush)
            {
                formatSdResultIcon.Foreground = brush;
            }

            // Stop before Start restarts the three-second countdown, so a new result shown during
            // an earlier countdown still gets its full three seconds.
            _formatSdResultTimer.Stop();
            _formatSdResultTimer.Start();
        }

        private void HideFormatIndicators()
        {
            formatSdProgress.IsActive = false;
            formatSdProgress.Visibility = Visibility.Collapsed;
            formatSdResultIcon.Visibility = Visibility.Collapsed;
            _formatSdResultTimer.Stop();
        }

        private void FormatSdResultTimer_Tick(object? sender, object? e)
        {
            // Stopping first makes the timer one-shot; it starts again only when the next result
            // icon is shown.
            _formatSdResultTimer.Stop();
            formatSdResultIcon.Visibility = Visibility.Collapsed;
        }
    }
}
