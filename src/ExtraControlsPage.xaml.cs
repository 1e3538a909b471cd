/*
 * Binds camera settings held by UvcLib to page controls and adds a raw ISP control editor. Each
 * Loaded handler copies the current UvcLib value into its control under AreCameraControlsLocked,
 * so the change handler this triggers returns early; later user edits write back to UvcLib.
 * SystemStatusChanged events, handled only while the page is loaded, run on the UI thread and
 * drive the recording indicator, SD readiness, the browse combo and the record button. The ISP
 * editor checks an ID and value against a table read once from a JSON asset, gets or sets it
 * through UvcLib, mirrors mapped IDs onto the toggles and shows a result icon that a timer hides.
 */
namespace Gui
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using Microsoft.UI.Dispatching;
    using Microsoft.UI.Xaml;
    using Microsoft.UI.Xaml.Controls;
    using Microsoft.UI.Xaml.Media;
    using static Gui.UvcLib;

    public sealed partial class ExtraControlsPage : Page
    {


        // const
        private const ulong MinimumMatchingDriveSizeBytes = 1024UL * 1024UL;

        /* UI ASSIGNMENT - PROP */
        ComboBox BrowseStorageCombo => FindName("browseStorageCombo") as ComboBox;

        /* BOOL */
        private bool AreCameraControlsLocked = false;
        /// <summary>
        /// Last recording state reported by a status event. The record button click requests the
        /// opposite of this value, and while it is true an SD browse selection is refused.
        /// </summary>
        private bool _isRecording = false;
        /// <summary>
        /// Set when the user picks a browse option, and cleared once a Success or Failed result has
        /// been shown. It limits the progress and result indicators to operations started from this
        /// combo.
        /// </summary>
        private bool _isBrowseStorageStateActive = false;
        /// <summary>
        /// Recomputed on every status event: the card must not be Absent and must report at least
        /// MinimumMatchingDriveSizeBytes (1024 * 1024 = 1,048,576 bytes).
        /// </summary>
        private bool _isSdReady;
        /// <summary>
        /// Visibility the user chose with the info toggle. UpdateInfoPanel forces it false when the
        /// ID is unknown, so the panel starts hidden again for the next valid ID.
        /// </summary>
        private bool _isInfoPanelVisible = false;
        /// <summary>
        /// Whether the ID text was a known control on the previous TextChanged. It lets the status
        /// be cleared only on the change from invalid to valid.
        /// </summary>
        private bool _isPreviousValid = false;
        /// <summary>
        /// Hides the ISP result icon 2 seconds after the last Success or Error status.
        /// </summary>
        private readonly DispatcherTimer _ispIconTimer;
        /// <summary>
        /// Hides the browse result icon SdOpsDuration seconds after a Success or Failed browse
        /// result.
        /// </summary>
        private readonly DispatcherTimer _browseResultTimer;

        /* INT */
        private readonly int SdOpsDuration = 3; // 3s timeout

        /* USHORT */
        private readonly ushort BWModeEnabled = 2;

        /* PAGE LOAD - CONSTRUCTOR */
        public ExtraControlsPage()
        {
            App.Log(Constants.App.Method.Invocation(Constants.ExtraControlsPage.FormattedIdentity, Constants.MethodNames.Ctor), Constants.MethodNames.Ctor);

            InitializeComponent();

            /* SUBSCRIPTIONS - ONLY ACTIVE WHEN PAGE IS VISIBLE */
            Loaded += (_, _) =>
            {
                // The subscription is added on Loaded and removed on Unloaded, so navigating back
                // and forth never leaves more than one handler attached.
                UvcLib.SystemStatusChanged += OnSystemStatus;
            };
            Unloaded += (_, _) =>
            {
                UvcLib.SystemStatusChanged -= OnSystemStatus;
                // Stops any pending hide countdowns while the page is off screen.
                _ispIconTimer?.Stop();
                _browseResultTimer?.Stop();
            };

            _ispIconTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(2)
            };
            _ispIconTimer.Tick += (_, _) =>
            {
                _ispIconTimer.Stop();
                IspResultIcon.Visibility = Visibility.Collapsed;
            };

            _browseResultTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(SdOpsDuration)
            };
            // Both timers must exist before any status event or button click can reach
            // SetIspStatus or ShowBrowseResultIcon, which restart them.
            _browseResultTimer.Tick += BrowseResultTimer_Tick;
        }

        /// <summary>
        /// Applies a status snapshot to the page. The record label and indicator follow the
        /// reported recording flag. Combo and button availability are recalculated from SD
        /// readiness, and the browse visuals follow the SD operation state.
        /// </summary>
        private void OnSystemStatus(object sender, UvcLib.SystemStatus s)
        {
            // Ensure UI updates occur on the UI thread
            this.DispatcherQueue.TryEnqueue(() =>
            {
                _isRecording = s.IsRecording;

                RecordButton.Content = _isRecording ? "Stop" : "Start";

                if (_isRecording)
                {
                    RecordingIndicator.Visibility = Visibility.Visible;
                    PulseStoryboard.Begin();
                }
                else
                {
                    RecordingIndicator.Visibility = Visibility.Collapsed;
                    PulseStoryboard.Stop();
                }

                // Example: a present card reporting 512 KiB gives false, so the SD combo item is
                // disabled and the record button stays off.
                _isSdReady = s.SdStatus != SdState.Absent && s.TotalSizeBytes >= MinimumMatchingDriveSizeBytes;

                if (BrowseStorageCombo is ComboBox browseCombo)
                {
                    // The whole combo is locked only while an SD operation is Running. The SD item
                    // is also disabled during recording or when no usable card is present.
                    browseCombo.IsEnabled = s.SdOperationState != OpsState.Running;
                    if (SdCardComboItem is not null)
                    {
                        SdCardComboItem.IsEnabled = !_isRecording && _isSdReady;
                    }
                }

                // If the card stops being usable while SD browsing is active, browsing is switched
                // off and the combo is set back to its first item.
                if (!_isSdReady && UvcLib.StorageBrowseOperation == UvcLib.StorageOps.BrowseSD)
                {
                    ResetBrowseToNone(BrowseStorageCombo);
                }

                // Runs after the readiness update so the record button sees the new _isSdReady
                // value.
                UpdateRecordButtonState();
                UpdateBrowseVisualState(s.SdOperationState);
            });
        }
        /* MIRROR IMAGE BUTTON */
        private void MirrorButton_Loaded(object sender, RoutedEventArgs e)
        {
            // The lock makes the Toggled event raised by setting IsOn return early, so loading the
            // page does not write the same value back to UvcLib. The Flip, HDR and BW handlers
            // below use the same pattern.
            this.AreCameraControlsLocked = true;

            (sender as ToggleSwitch).IsOn = UvcLib.IsMirrored;

            App.Log(Constants.App.Method.ParamResult(Constants.ExtraControlsPage.ValueName.MirrorButtonLoaded, Constants.ExtraControlsPage.ValueName.IsOnResultText, (sender as ToggleSwitch).IsOn), Constants.ExtraControlsPage.ValueName.MirrorButtonLoaded);

            this.AreCameraControlsLocked = false;
        }

        private void MirrorButton_Toggled(object sender, RoutedEventArgs e)
        {
            // Returns early for changes made by code under the lock, so only user toggles reach
            // UvcLib.
            if (this.AreCameraControlsLocked)
            {
                return;
            }

            UvcLib.IsMirrored = (sender as ToggleSwitch).IsOn;

            App.Log(Constants.App.Method.ParamResult(Constants.ExtraControlsPage.ValueName.MirrorButtonToggled, Constants.ExtraControlsPage.ValueName.IsOnResultText, (sender as ToggleSwitch).IsOn), Constants.ExtraControlsPage.ValueName.MirrorButtonToggled);
        }


        /* FLIP IMAGE BUTTON */
        private void FlipButton_Loaded(object sender, RoutedEventArgs e)
        {
            this.AreCameraControlsLocked = true;

            (sender as ToggleSwitch).IsOn = UvcLib.IsFlipped;

            this.AreCameraControlsLocked = false;
        }

        private void FlipButton_Toggled(object sender, RoutedEventArgs e)
        {
            if (this.AreCameraControlsLocked)
            {
                return;
            }

            UvcLib.IsFlipped = (sender as ToggleSwitch).IsOn;
        }


        /* HDR BUTTON */
        private void HDRButton_Loaded(object sender, RoutedEventArgs e)
        {
            this.AreCameraControlsLocked = true;

            (sender as ToggleSwitch).IsOn = UvcLib.IsHDROn;

            this.AreCameraControlsLocked = false;
        }

        private void HDRButton_Toggled(object sender, RoutedEventArgs e)
        {
            if (this.AreCameraControlsLocked)
            {
                return;
            }

            UvcLib.IsHDROn = (sender as ToggleSwitch).IsOn;
        }


        /* B&W BUTTON */
        private void BWButton_Loaded(object sender, RoutedEventArgs e)
        {
            this.AreCameraControlsLocked = true;

            (sender as ToggleSwitch).IsOn = UvcLib.IsBWOn;

            this.AreCameraControlsLocked = false;
        }

        private void BWButton_Toggled(object sender, RoutedEventArgs e)
        {
            if (this.AreCameraControlsLocked)
            {
                return;
            }

            UvcLib.IsBWOn = (sender as ToggleSwitch).IsOn;
        }


        /* RECORD BUTTON */
        private void RecordButton_Click(object sender, RoutedEventArgs e) => UvcLib.IsRecordOn = !this._isRecording;


        /* BROWSE STORAGE COMBO */
        private void BrowseStorageCombo_Loaded(object sender, RoutedEventArgs e)
        {
            App.Log(Constants.App.Method.Invocation(Constants.ExtraControlsPage.FormattedIdentity, Constants.ExtraControlsPage.ValueName.BrowseStorageComboLoaded), Constants.ExtraControlsPage.ValueName.BrowseStorageComboLoaded);

            // Locked so that setting SelectedIndex does not send a browse request from
            // SelectionChanged.
            this.AreCameraControlsLocked = true;

            // Determine the selected index from the camera's browse operation
            var combo = sender as ComboBox;
            // Combo items are ordered none, SD, snapshot: BrowseSD maps to 1, BrowseSnapshot to 2,
            // and any other value to 0.
            int index = UvcLib.StorageBrowseOperation switch
            {
                UvcLib.StorageOps.BrowseSD => 1,
                UvcLib.StorageOps.BrowseSnapshot => 2,
                _ => 0
            };
            combo.SelectedIndex = index;

            this.AreCameraControlsLocked = false;
        }

        private void BrowseStorageCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            App.Log(Constants.App.Method.Invocation(Constants.ExtraControlsPage.FormattedIdentity, Constants.ExtraControlsPage.ValueName.BrowseStorageComboSelectionChanged), Constants.ExtraControlsPage.ValueName.BrowseStorageComboSelectionChanged);

            // The log entry is written before this check, so changes made by code under the lock
            // are logged too.
            if (this.AreCameraControlsLocked)
                return;

            var combo = sender as ComboBox;
            // A null sender falls back to index 0. An index of -1 (nothing selected) also falls
            // through to BrowseOff below.
            var selectedIndex = combo?.SelectedIndex ?? 0;

            var nextOperation = selectedIndex switch
            {
                1 => UvcLib.StorageOps.BrowseSD,
                2 => UvcLib.StorageOps.BrowseSnapshot,
                _ => UvcLib.StorageOps.BrowseOff,
            };

            // SD browsing is refused during recording. The combo goes back to item 0 under the
            // lock, and BrowseOff is sent to the camera instead of the request.
            if (this._isRecording && selectedIndex == 1)
            {
                this.AreCameraControlsLocked = true;
                combo.SelectedIndex = 0;
                this.AreCameraControlsLocked = false;

                UvcLib.StorageBrowseOperation = UvcLib.StorageOps.BrowseOff;
            }
            else
            {
                // The flag is raised before the request is sent, so the status events it causes
                // already show the progress indicator.
                this._isBrowseStorageStateActive = true;
                UvcLib.StorageBrowseOperation = nextOperation;
            }

            // The record button is disabled whenever the combo rests on the SD item (index 1).
            this.UpdateRecordButtonState();
        }

        /// <summary>
        /// Turns camera browsing off and moves the combo to its first item without raising another
        /// browse request. A null combo only skips the UI reset.
        /// </summary>
        private void ResetBrowseToNone(ComboBox browseCombo)
        {
            UvcLib.StorageBrowseOperation = UvcLib.StorageOps.BrowseOff;

            if (browseCombo is not null)
            {
                this.AreCameraControlsLocked = true;
                browseCombo.SelectedIndex = 0;
                this.AreCameraControlsLocked = false;
            }
        }

        /// <summary>
        /// Running shows the spinner, and Success or Failed shows one result icon, all only for a
        /// browse started here. The result clears the flag, so repeated Success statuses do not
        /// show the icon again. For any other state with the flag clear, the indicators are hidden,
        /// which can hide a result icon before its timer runs out.
        /// </summary>
        private void UpdateBrowseVisualState(UvcLib.OpsState state)
        {
            switch (state)
            {
                case OpsState.Running:
                    if (this._isBrowseStorageStateActive) this.ShowBrowseRunningIndicator();
                    break;
                case OpsState.Success:
                    if (this._isBrowseStorageStateActive)
                    {
                        this.ShowBrowseResultIcon("\uE73E", "SystemFillColorSuccessBrush");
                        this._isBrowseStorageStateActive = false; // Reset after showing success
                    }
                    break;
                case OpsState.Failed:
                    if (this._isBrowseStorageStateActive)
                    {
                        this.ShowBrowseResultIcon("\uE711", "SystemFillColorCriticalBrush");
                        this._isBrowseStorageStateActive = false; // Reset after showing failure
                    }
                    break;
                default:
                    if (!this._isBrowseStorageStateActive)
                    {
                        this.HideBrowseIndicators();
                    }
                    break;
            }
        }

        private void ShowBrowseRunningIndicator()
        {
            browseResultIcon.Visibility = Visibility.Collapsed;
            browseProgress.Visibility = Visibility.Visible;
            browseProgress.IsActive = true;
        }

        /// <summary>
        /// Swaps the spinner for the given glyph. The foreground changes only if the resource key
        /// resolves to a SolidColorBrush; otherwise the previous colour stays.
        /// </summary>
        private void ShowBrowseResultIcon(string glyph, string brushKey)
        {
            browseProgress.IsActive = false;
            browseProgress.Visibility = Visibility.Collapsed;

            browseResultIcon.Glyph = glyph;
            browseResultIcon.Visibility = Visibility.Visible;
            if (Application.Current.Resources.TryGetValue(brushKey, out var brushObj) &&
                brushObj is SolidColorBrush brush)
            {
                browseResultIcon.Foreground = brush;
            }

            // Stop then Start restarts the countdown, so each new result stays visible for the
            // full interval.
            _browseResultTimer.Stop();
            _browseResultTimer.Start();
        }

        private void HideBrowseIndicators()
        {
            browseProgress.IsActive = false;
            browseProgress.Visibility = Visibility.Collapsed;
            browseResultIcon.Visibility = Visibility.Collapsed;
            _browseResultTimer.Stop();
        }

        private void BrowseResultTimer_Tick(object sender, object e)
        {
            _browseResultTimer.Stop();
            browseResultIcon.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Example: a ready card with the combo on the snapshot item (2) enables recording, while
        /// the SD item (1) disables it. The update is skipped if either control is not yet
        /// available.
        /// </summary>
        private void UpdateRecordButtonState()
        {
            var browseCombo = BrowseStorageCombo;
            if (RecordButton is not null && browseCombo is not null)
            {
                RecordButton.IsEnabled = browseCombo.SelectedIndex != 1 && _isSdReady;
            }
        }
        private void IspInfoToggleButton_Click(object sender, RoutedEventArgs e)
        {
            _isInfoPanelVisible = !_isInfoPanelVisible;
            IspInfoPanel.Visibility = _isInfoPanelVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Updates suggestions only for typed input. It then checks the normalized ID against the
        /// loaded table and refreshes the info panel. Text set by code still updates the validity
        /// state.
        /// </summary>
        private void IspIdBox_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
        {
            string id = NormalizeControlId(sender.Text);
            if (args.Reason == AutoSuggestionBoxTextChangeReason.UserInput)
            {
                // Suggestions start at two characters. For example, typed "wd" becomes "WD" and
                // lists every loaded ID starting with WD, compared case-insensitively.
                if (id.Length >= 2)
                {
                    var suggestions = IspControls
                        .Where(c => c.Id.StartsWith(id, StringComparison.OrdinalIgnoreCase))
                        .Select(c => c.Id ?? "")
                        .ToList();
                    sender.ItemsSource = suggestions;
                }
                else
                {
                    sender.ItemsSource = null;
                }
            }

            bool isValidControl = IspControlLookup.ContainsKey(id);

            if (isValidControl)
            {
                IspInfoToggleButton.Visibility = Visibility.Visible;
                // Clearing only on the change from invalid to valid keeps a GET or SET message
                // visible while later edits leave the ID valid.
                if (!_isPreviousValid)
                {
                    SetIspStatus(string.Empty, IspStatusKind.Info);
                }
            }
            else
            {
                // An unknown ID hides the info toggle and any result icon, and clears the status
                // text.
                IspInfoToggleButton.Visibility = Visibility.Collapsed;
                IspResultIcon.Visibility = Visibility.Collapsed;
                SetIspStatus(string.Empty, IspStatusKind.Info);
            }

            UpdateInfoPanel(id);
            _isPreviousValid = isValidControl;
        }

        private void IspIdBox_SuggestionChosen(AutoSuggestBox sender, AutoSuggestBoxSuggestionChosenEventArgs args)
        {
            if (args.SelectedItem is string selected)
            {
                // Keeps the text before the first " - " separator. Suggestions here are bare IDs,
                // so the whole string is used; "IMMR - Mirror" would give "IMMR".
                string chosenId = selected.Split(" - ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).FirstOrDefault() ?? string.Empty;
                sender.Text = chosenId;
                UpdateInfoPanel(chosenId);
            }
        }

        /// <summary>
        /// Checks length first, then that the ID is in the table. Only then does it ask UvcLib for
        /// the value. Any exception from the camera calls is shown as a GET failure instead of
        /// being thrown.
        /// </summary>
        private void IspGetButton_Click(object sender, RoutedEventArgs e)
        {
            string id = NormalizeControlId(IspIdBox.Text);
            if (id.Length != IspIdLength)
            {
                SetIspStatus($"Control ID must be exactly 4 characters.", IspStatusKind.Error);
                return;
            }

            if (!IspControlLookup.ContainsKey(id))
            {
                SetIspStatus($"Unknown control ID: {id}.", IspStatusKind.Warning);
                return;
            }

            try
            {
                // PrepareIspGet receives the ID before DirectISP is read. The value shown comes
                // from the payload returned by that read.
                UvcLib.PrepareIspGet(id);
                UvcLib.IspPayload payload = UvcLib.DirectISP;
                IspValueBox.Text = payload.Value.ToString(CultureInfo.InvariantCulture);
                UpdateInfoPanel(id);
                // Moves a matching toggle to the value read from the camera without writing it
                // back.
                SyncMappedUiControl(id, payload.Value);
                SetIspStatus("Success", IspStatusKind.Success);
                App.Log($"ISP GET: id={payload.Id}, value={payload.Value}, op={UvcLib.IspOp.Get}", nameof(IspGetButton_Click));
            }
            catch (Exception ex)
            {
                SetIspStatus($"GET failed: {ex.Message}", IspStatusKind.Error);
                App.Log($"ISP GET failed: {ex.Message}", nameof(IspGetButton_Click));
            }
        }

        /// <summary>
        /// Checks run in order: ID length, numeric parse, known ID, read-only, then range. The
        /// first failure sets the message and stops, so nothing is sent to the camera.
        /// </summary>
        private void IspSetButton_Click(object sender, RoutedEventArgs e)
        {
            string id = NormalizeControlId(IspIdBox.Text);
            if (id.Length != IspIdLength)
            {
                SetIspStatus($"Control ID must be exactly 4 characters.", IspStatusKind.Error);
                return;
            }

            // ushort parsing rejects negatives, values above 65535 and non-numbers. For example,
            // "-1" and "70000" both get the numeric error.
            if (!ushort.TryParse(IspValueBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out ushort value))
            {
                SetIspStatus("Value must be numeric (0-65535).", IspStatusKind.Error);
                return;
            }

            if (!IspControlLookup.TryGetValue(id, out var meta))
            {
                SetIspStatus($"Unknown control ID: {id}.", IspStatusKind.Warning);
                return;
            }

            if (meta.ReadOnly)
            {
                SetIspStatus($"{meta.Id} is read-only and cannot be set.", IspStatusKind.Warning);
                return;
            }

            // && binds tighter than ||, so a bound is tested only when it exists. With Min 0 and
            // Max 100, a value of 150 is rejected.
            if (meta.Min.HasValue && value < meta.Min.Value ||
                meta.Max.HasValue && value > meta.Max.Value)
            {
                SetIspStatus($"Value out of range for {meta.Id}: {meta.Min}-{meta.Max}.", IspStatusKind.Error);
                return;
            }

            try
            {
                // Sending happens by assigning a payload with the Set operation code to DirectISP.
                // The toggles are synced only if that assignment does not throw.
                UvcLib.DirectISP = new UvcLib.IspPayload(id, value, (byte)UvcLib.IspOp.Set);
                SyncMappedUiControl(id, value);
                SetIspStatus($"Success: {id} = {value}", IspStatusKind.Success);
                App.Log($"ISP SET: id={id}, value={value}, op={UvcLib.IspOp.Set}", nameof(IspSetButton_Click));
            }
            catch (Exception ex)
            {
                SetIspStatus($"SET failed: {ex.Message}", IspStatusKind.Error);
                App.Log($"ISP SET failed: {ex.Message}", nameof(IspSetButton_Click));
            }
        }

        /// <summary>
        /// JSON shape of one control entry. The lower-case property names match the file's keys,
        /// and the options also ignore case.
        /// </summary>
        private sealed class IspControlMetaConfig
        {
            public string? id { get; set; }
            public string? name { get; set; }
            public string? description { get; set; }
            public int? min { get; set; }
            public int? max { get; set; }

            /// <summary>
            /// "default" is a C# keyword, so the JSON key is mapped onto this name.
            /// </summary>
            [JsonPropertyName("default")]
            public int? defaultValue { get; set; }

            public bool read_only { get; set; }
        }

        /// <summary>
        /// Normalized control description. A null Min or Max means no bound on that side, and a
        /// missing default becomes 0.
        /// </summary>
        private readonly record struct IspControlMeta(string Id, string Name, string Description, ushort? Min, ushort? Max, ushort DefaultValue, bool ReadOnly);

        /// <summary>
        /// Static initializers run in textual order, so the list is loaded before the lookup below
        /// is built from it. Both are shared by every page instance.
        /// </summary>
        private static readonly IReadOnlyList<IspControlMeta> IspControls = LoadIspControls();
        /// <summary>
        /// ToDictionary throws if two entries share an ID after normalization. That error would
        /// arise while this type is being initialized.
        /// </summary>
        private static readonly Dictionary<string, IspControlMeta> IspControlLookup = IspControls.ToDictionary(c => c.Id, StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Fills the info panel for a known ID and returns true. It shows the panel only if the
        /// user has it toggled on. An unknown ID hides the panel, resets the toggle state and
        /// returns false.
        /// </summary>
        private bool UpdateInfoPanel(string id)
        {
            if (!IspControlLookup.TryGetValue(id, out var meta))
            {
                IspInfoPanel.Visibility = Visibility.Collapsed;
                _isInfoPanelVisible = false;
                return false;
            }

            IspInfoTitle.Text = $"{meta.Id} — {meta.Name}";
            IspInfoDescription.Text = meta.Description;

            // A missing bound prints N/A. For example, Min 10 with no Max gives "Range: 10-N/A",
            // and no bounds at all give "Range: N/A".
            string range = meta.Min.HasValue || meta.Max.HasValue
                ? $"Range: {meta.Min?.ToString(CultureInfo.InvariantCulture) ?? "N/A"}-{meta.Max?.ToString(CultureInfo.InvariantCulture) ?? "N/A"}"
                : "Range: N/A";
            IspInfoRange.Text = $"{range}\nDefault: {meta.DefaultValue}";

            if (_isInfoPanelVisible)
            {
                IspInfoPanel.Visibility = Visibility.Visible;
            }

            return true;
        }

        private enum IspStatusKind
        {
            Info,
            Success,
            Warning,
            Error
        }

        /// <summary>
        /// Success and Error show a coloured icon that the timer hides after 2 seconds; Warning and
        /// Info hide the icon. Success clears the text. The other kinds show the message in
        /// caution, critical or secondary colour.
        /// </summary>
        private void SetIspStatus(string message, IspStatusKind kind)
        {
            if (kind == IspStatusKind.Success || kind == IspStatusKind.Error)
            {
                IspResultIcon.Glyph = kind == IspStatusKind.Success ? "\uE73E" : "\uE711";
                IspResultIcon.Visibility = Visibility.Visible;
                var resourceKey = kind == IspStatusKind.Success ? "SystemFillColorSuccessBrush" : "SystemFillColorCriticalBrush";
                if (Application.Current.Resources.TryGetValue(resourceKey, out var brushObj) && brushObj is SolidColorBrush brush)
                {
                    IspResultIcon.Foreground = brush;
                }

                // Restarting the timer gives each new result a full 2 seconds on screen.
                _ispIconTimer.Stop();
                _ispIconTimer.Start();
            }
            else
            {
                IspResultIcon.Visibility = Visibility.Collapsed;
            }

            if (kind == IspStatusKind.Success)
            {
                IspStatusText.Text = string.Empty;
                return;
            }

            IspStatusText.Text = message;

            var brushKey = kind switch
            {
                IspStatusKind.Warning => "SystemFillColorCautionBrush",
                IspStatusKind.Error => "SystemFillColorCriticalBrush",
                _ => "TextFillColorSecondaryBrush"
            };

            if (Application.Current.Resources.TryGetValue(brushKey, out var textBrushObj) && textBrushObj is SolidColorBrush textBrush)
            {
                IspStatusText.Foreground = textBrush;
            }
        }

        /// <summary>
        /// Reads the table from Assets under the app base directory. A missing file, a
        /// deserialization error, or a JSON null all give an empty list, so the editor rejects
        /// every ID. Entries with a blank ID are dropped; the rest are normalized and kept only if
        /// their length equals IspIdLength.
        /// </summary>
        private static IReadOnlyList<IspControlMeta> LoadIspControls()
        {
            try
            {
                string configPath = Path.Combine(AppContext.BaseDirectory, "Assets", "isp-sw-param.json");
                if (!File.Exists(configPath))
                {
                    App.Log($"ISP config not found: {configPath}", nameof(LoadIspControls));
                    return Array.Empty<IspControlMeta>();
                }

                string json = File.ReadAllText(configPath);
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var list = JsonSerializer.Deserialize<List<IspControlMetaConfig>>(json, options) ?? new List<IspControlMetaConfig>();
                var controls = list
                    .Where(c => !string.IsNullOrWhiteSpace(c.id))
                    .Select(c => new IspControlMeta(
                        NormalizeControlId(c.id),
                        c.name ?? string.Empty,
                        c.description ?? string.Empty,
                        ToUshortNullable(c.min),
                        ToUshortNullable(c.max),
                        ToUshortNullable(c.defaultValue) ?? 0,
                        c.read_only))
                    .Where(c => c.Id.Length == IspIdLength)
                    .ToList();

                App.Log($"ISP config loaded: {controls.Count} controls", nameof(LoadIspControls));
                return controls;
            }
            catch (Exception ex)
            {
                App.Log($"Failed to load ISP config: {ex.Message}", nameof(LoadIspControls));
                return Array.Empty<IspControlMeta>();
            }
        }

        // Map ISP control IDs to UI toggle sync actions
        private Dictionary<string, Action<ushort>> IspToUiSyncActions =>
            new Dictionary<string, Action<ushort>>(StringComparer.OrdinalIgnoreCase)
            {
                ["IMMR"] = value => SyncToggleSwitch(MirrorToggle, value != 0),
                ["IMFP"] = value => SyncToggleSwitch(FlipToggle, value != 0),
                ["WDON"] = value => SyncToggleSwitch(HDRToggle, value != 0),
                ["TNMD"] = value => SyncToggleSwitch(BWToggle, value == BWModeEnabled),
            };

        /// <summary>
        /// Sets a toggle under the lock so its Toggled handler returns early and the camera value
        /// just read or sent is not written again. A null toggle is ignored.
        /// </summary>
        private void SyncToggleSwitch(ToggleSwitch toggle, bool isOn)
        {
            if (toggle is null)
            {
                return;
            }

            this.AreCameraControlsLocked = true;
            toggle.IsOn = isOn;
            this.AreCameraControlsLocked = false;
        }

        /// <summary>
        /// IDs without a mapped toggle are ignored. IMMR, IMFP and WDON turn their toggle on for
        /// any nonzero value. TNMD turns BW on only when the value equals BWModeEnabled (2), so a
        /// value of 1 turns it off. The mapping is rebuilt on each read of IspToUiSyncActions.
        /// </summary>
        private void SyncMappedUiControl(string id, ushort value)
        {
            if (IspToUiSyncActions.TryGetValue(id, out var syncAction))
            {
                syncAction(value);
            }
        }

        /// <summary>
        /// Clamps config numbers into ushort range: -5 becomes 0, 70000 becomes 65535, and null
        /// stays null.
        /// </summary>
        private static ushort? ToUshortNullable(int? value)
        {
            if (!value.HasValue) return null;
            if (value.Value < 0) return 0;
            if (value.Value > ushort.MaxValue) return ushort.MaxValue;
            return (ushort)value.Value;
        }

        /// <summary>
        /// Null becomes empty. Otherwise the text is trimmed and upper-cased with invariant rules,
        /// so " immr " becomes "IMMR", matching the normalized table keys.
        /// </summary>
        private static string NormalizeControlId(string text) => (text ?? string.Empty).Trim().ToUpperInvariant();
    }
}
