/*
 * Draws the camera connection and recording state and the SD card state from two sources: the
 * static Camera connection flag and a UvcLib status snapshot. On load it subscribes to the camera
 * event and the theme change, paints once and starts the timer. Unload undoes all three, so the
 * handlers don't outlive the control. Connection events carry only the connected flag. Each timer
 * tick reads the full snapshot, passes it to UvcLib.RaiseSystemStatus, and repaints both the
 * camera text, including recording, and one of three SD views.
 */
namespace Gui;

// ─────────────────────────────────────────────────────────────────
//  Status bar showing camera connection / recording state and
//  SD card state with storage usage.
//
//  Updates every 2 s (SD state) and live (camera state via event).
// ─────────────────────────────────────────────────────────────────


public sealed partial class StatusBarControl : UserControl
{
    private const int StatusTimerIntervalSeconds = 2;
    /// <summary>
    /// A DispatcherTimer ticks on the UI thread, so its Tick handler can touch controls directly,
    /// unlike the camera event.
    /// </summary>
    private readonly DispatcherTimer _statusTimer = new( ) { Interval = TimeSpan.FromSeconds( StatusTimerIntervalSeconds ) };

    public StatusBarControl( ) {
        this.InitializeComponent( );
        this.Loaded += this.OnLoaded;
        this.Unloaded += this.OnUnloaded;

        // Subscribed once in the constructor rather than in OnLoaded, so repeated loads don't
        // stack duplicate Tick handlers. Only Start and Stop follow the lifecycle.
        this._statusTimer.Tick += ( _, _ ) => this.RefreshSystemStatus( );
    }

    // ── Lifecycle ─────────────────────────────────────────────────

    private void OnLoaded( object sender, RoutedEventArgs e ) {
        Camera.CameraConnectionStateChanged += this.OnCameraConnectionStateChanged;

        // Initial paint from current status snapshot.
        this.RefreshCameraStatus( Camera.IsCameraConnected, false );
        // Recording was painted as false just above. This call supplies the real recording flag
        // from the snapshot.
        this.RefreshSystemStatus( );

        // Start 2-second poll for SD card and storage info.
        this._statusTimer.Start( );

        this.ActualThemeChanged += this.OnThemeChanged;
    }

    private void OnUnloaded( object sender, RoutedEventArgs e ) {
        Camera.CameraConnectionStateChanged -= this.OnCameraConnectionStateChanged;
        this._statusTimer.Stop( );
        this.ActualThemeChanged -= this.OnThemeChanged;
    }

    // ── Live camera state (fires immediately on connect/disconnect) ─

    private void OnCameraConnectionStateChanged( object? sender, bool isConnected ) {
        // The event carries no recording flag, so recording is shown as false until the next poll
        // (up to 2 s later) restores it.
        App.Log($"StatusBar camera state event: {(isConnected ? "Connected" : "Disconnected")}", nameof( OnCameraConnectionStateChanged ) );
        // Must dispatch back to the UI thread — may arrive on a background thread.
        this.DispatcherQueue.TryEnqueue( () => this.RefreshCameraStatus( isConnected, false ) );
    }

    // ── Camera display ────────────────────────────────────────────

    private void OnThemeChanged( FrameworkElement sender, object args ) {
        this.RefreshCameraStatus( Camera.IsCameraConnected, false );
        this.RefreshSystemStatus( );
    }

    private void RefreshCameraStatus( bool isConnected, bool isRecording ) {
        if ( isConnected ) {
            this.CameraIcon.Opacity = 1.0;
            // Only recording runs the pulse storyboard. Every non-recording path stops it and sets
            // the text opacity back to 1.0 explicitly.
            this.CameraStatusText.Text = isRecording ? "Recording" : "Connected";
            if ( isRecording ) {
                this.RecordingTextPulseStoryboard.Begin( );
            }
            else {
                this.RecordingTextPulseStoryboard.Stop( );
                this.CameraStatusText.Opacity = 1.0;
            }
        }
        else {
            this.CameraIcon.Opacity = 0.35;
            this.CameraStatusText.Text = "Disconnected";
            this.RecordingTextPulseStoryboard.Stop( );
            this.CameraStatusText.Opacity = 1.0;
        }
    }

    // ── SD card display (3-state) ─────────────────────────────────

    private void RefreshSystemStatus( ) {
        // Any exception while reading or raising the status is swallowed and shown as no SD card.
        // The camera text then keeps whatever it last showed.
        try {
            UvcLib.SystemStatus status = UvcLib.CameraStatus;
            // The snapshot is handed to UvcLib.RaiseSystemStatus on every tick, before this
            // control uses it.
            UvcLib.RaiseSystemStatus( status );
            this.RefreshCameraStatus( Camera.IsCameraConnected, status.IsRecording );

            switch ( status.SdStatus ) {
                case UvcLib.SdState.Absent:
                    this.ShowSdAbsent( );
                    break;

                case UvcLib.SdState.Present:
                    this.ShowSdPresent( );
                    break;

                case UvcLib.SdState.Mounted:
                    this.ShowSdReady( status.TotalSizeBytes, status.AvailableSizeBytes );
                    break;

                // SdState values other than the three handled are shown as no card.
                default:
                    this.ShowSdAbsent( );
                    break;
            }
        } catch {
            this.ShowSdAbsent( );
        }
    }

    /// <summary>State 1 — no SD card.</summary>
    private void ShowSdAbsent( ) {
        this.SdIcon.Opacity = 0.30;
        this.SdStatusText.Text = "No SD card";
        this.SdSubText.Visibility = Visibility.Collapsed;
        this.StorageBar.Visibility = Visibility.Collapsed;
    }

    /// <summary>State 2 — SD card detected but not yet ready.</summary>
    private void ShowSdPresent( ) {
        this.SdIcon.Opacity = 0.50;
        this.SdStatusText.Text = "Present";
        // The sub-text reads "Browsing…" while the storage browse operation is BrowseSD, and
        // "Initialising…" otherwise.
        string op = UvcLib.StorageBrowseOperation == UvcLib.StorageOps.BrowseSD ? "Browsing" : "Initialising";
        this.SdSubText.Text = $"{op}…";
        this.SdSubText.Visibility = Visibility.Visible;

        // The bar is shown empty and dimmed while usage isn't known yet.
        this.StorageBar.Value = 0;
        this.StorageBar.Opacity = 0.30;
        this.StorageBar.Visibility = Visibility.Visible;
    }

    /// <summary>State 3 — SD card mounted.</summary>
    private void ShowSdReady( ulong totalBytes, ulong availBytes ) {
        // Totals under 0x100000 bytes (1 MiB), including 0, fall back to the Present view. This
        // also keeps the percentage below from dividing by zero.
        if ( totalBytes < 0x100000UL ) {
            this.ShowSdPresent( );
            return;
        }

        // If available exceeds total, the unsigned subtraction would wrap, so used counts as 0
        // instead.
        ulong usedBytes = totalBytes > availBytes ? totalBytes - availBytes : 0UL;
        // Example: with 32 GiB total and 8 GiB available, used is 24 GiB and usedPct is 75. The
        // text then reads "24.0 GB / 32.0 GB · 75%".
        double usedPct = (double)usedBytes / totalBytes * 100.0;

        this.SdIcon.Opacity = 1.0;
        this.SdStatusText.Text = "Ready";
        this.SdSubText.Text = $"{FormatGb( usedBytes )} / {FormatGb( totalBytes )} · {Math.Round( usedPct )}%";
        this.SdSubText.Visibility = Visibility.Visible;

        this.StorageBar.Value = usedPct;
        this.StorageBar.Opacity = 1.0;
        this.StorageBar.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Divides by 1024³, so "GB" here means binary gigabytes; for example, 1610612736 bytes formats
    /// as "1.5 GB".
    /// </summary>
    private static string FormatGb( ulong bytes )
        => $"{bytes / ( 1024.0 * 1024.0 * 1024.0 ):0.0} GB";
}
