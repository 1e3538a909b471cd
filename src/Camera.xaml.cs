/*
 * Shows a live camera preview and lets the user pick the USB camera and capture format. A chosen
 * device is opened through MediaCapture with a CPU frame reader or, for H.264, through UvcLib's
 * native decoder polled on a background task. Both paths put their newest BGRA bitmap into one
 * shared slot and queue at most one RenderFrame, which draws it letterboxed onto a Win2D swap
 * chain on the UI thread. Loading starts a hot-plug watcher and a retry loop. Failures, camera
 * switches and format changes tear the session down and initialize again, while unloading sets a
 * shutdown flag that every loop checks.
 */
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;

namespace Gui
{
    /// <summary>
    /// Camera display and capture control with color format support, optional H.264 software decode, and dynamic rebuild on resize / device-lost.
    /// </summary>
    public sealed partial class Camera : UserControl
    {
        /// <summary>
        /// Static, so listeners need no instance. It fires through SetCameraConnectionState only
        /// when the shared flag actually changes, with a null sender and the new state as the
        /// argument.
        /// </summary>
        public static event EventHandler<bool>? CameraConnectionStateChanged;
        /// <summary>
        /// Raised once, from RenderFrame, after the first frame is drawn while the panel has a
        /// nonzero width. _isFirstTime guards it, and unloading does not reset that flag, so a
        /// control that is loaded again does not raise it a second time.
        /// </summary>
        public event EventHandler? Loaded;
        /// <summary>
        /// Raised from RenderFrame on the first frame drawn after _isConnected was cleared. On the
        /// very first frame it comes right after Loaded.
        /// </summary>
        public event EventHandler? Connected;
        /// <summary>
        /// Raised by HandleCameraFailureAsync and SwitchCameraAsync after the connection flag is
        /// cleared. Camera_Unloaded clears the flag without raising it.
        /// </summary>
        public event EventHandler? Disconnected;

        /// <summary>
        /// Each constructor sets this to the newest instance, so with several controls the static
        /// accessors report the last one created.
        /// </summary>
        public static Camera? Singleton;

        // ---------- USBDEVICE CAMERA INFO PROPERTY ----------
        /// <summary>
        /// Returns the product string of the currently active camera device, or "N/A" if none.
        /// </summary>
        public static string GetActiveCameraProductString()
        {
            if (Singleton == null) return "N/A";
            return Singleton.GetCurrentCameraProductString();
        }

        /// <summary>
        /// Matches the selected instance ID against the current device list, ignoring case. It
        /// yields "N/A" when nothing has been selected yet. It also yields "N/A" after a refresh
        /// that found no devices, because that refresh empties the list but keeps the old
        /// selection.
        /// </summary>
        private string GetCurrentCameraProductString()
        {
            if (string.IsNullOrEmpty(_selectedCameraInstanceId))
                return "N/A";

            var device = _cameraDevices.FirstOrDefault(d => 
                string.Equals(d.InstanceId, _selectedCameraInstanceId, StringComparison.OrdinalIgnoreCase));
            
            return device?.ProductString ?? "N/A";
        }

        // ---------- MEDIA FRAME CAPTURE FIELDS ----------
        public MediaFrameSourceGroup? MediaFrameSourceGroup;
        /// <summary>
        /// Replaced by each successful InitializeCameraCore call. The H.264 format path disposes it
        /// and leaves it null, because that path captures through UvcLib instead.
        /// </summary>
        public MediaCapture? MediaCapture;
        private MediaFrameReader? _frameReader;
        /// <summary>
        /// The color source whose frame reader last started. PopulateFormatComboBox reads its
        /// CurrentFormat to highlight the active entry, and SetFormatComboBox uses it to fill a
        /// combo box that is supplied after initialization.
        /// </summary>
        private MediaFrameSource? _lastSource;

        // ---------- COMPOSITION SWAPCHAIN FIELDS ----------
        private CanvasDevice? _canvasDevice;
        /// <summary>
        /// Reassigned under _swapChainLock by RebuildSwapChain, HandleDeviceLost, ClearLastFrame's
        /// queued work and unloading, all of which run on the UI thread.
        /// </summary>
        private CanvasSwapChain? _swapChain;
        /// <summary>
        /// Single-slot handoff between frame producers and the renderer. A producer exchanges in
        /// its new bitmap and disposes whatever it replaced, so a frame not yet drawn is dropped
        /// rather than queued. The renderer exchanges in null and owns what it took. Example: three
        /// frames that arrive before one render leave only the third to be drawn.
        /// </summary>
        private SoftwareBitmap? _backBuffer;
        /// <summary>
        /// Holds 0 or 1. Producers queue RenderFrame only when they flip it from 0 to 1, so a burst
        /// of frames queues a single render, and RenderFrame sets it back to 0 first.
        /// </summary>
        private int _renderPending;
        /// <summary>
        /// Guards only the swap-chain reference. Readers copy it under the lock and draw outside
        /// it, while rebuild, resize, clear and teardown swap or dispose it inside the lock.
        /// </summary>
        private readonly object _swapChainLock = new();

        private bool _isFirstTime = true;
        /// <summary>
        /// Written by RenderFrame and by the failure and switch paths. It decides whether the next
        /// drawn frame raises Connected.
        /// </summary>
        private bool _isConnected;
        /// <summary>
        /// Volatile because thread-pool loops (the UvcLib poll and the H.264 reader) and
        /// frame-reader callbacks read it while the UI thread sets it.
        /// </summary>
        private volatile bool _isShuttingDown;

        // Swap chain resize threshold (prevent micro-resizes)
        private float _lastSwapChainWidth;
        private float _lastSwapChainHeight;
        /// <summary>
        /// A change of at most this many DIPs in both dimensions skips a resize, and sizes below it
        /// are ignored altogether. Example: going from 800x600 to 800.6x600.4 does nothing, while
        /// going to 802x600 resizes the buffers.
        /// </summary>
        private const float SizeEpsilon = 1f;

        // ---------- COLOR FORMAT COMBO BOX ----------
        private ComboBox? _formatComboBox;
        /// <summary>
        /// Both combo boxes are supplied from outside through SetCameraComboBox and
        /// SetFormatComboBox. Until then, the population steps return early.
        /// </summary>
        private ComboBox? _cameraComboBox;

        /// <summary>
        /// Only devices whose uppercased VID equals this value survive the filter in
        /// RefreshCameraDeviceList.
        /// </summary>
        private const string CompanyVid = "1BBD";

        // ---------- CAMERA DEVICE SELECTION ----------
        private List<CameraDeviceItem> _cameraDevices = new();
        /// <summary>
        /// Instance ID of the chosen camera, compared without regard to case everywhere. It stays
        /// empty until a refresh finds a device. RefreshCameraDeviceList and PopulateCameraComboBox
        /// fall back to the first listed device when this ID is not in the list.
        /// </summary>
        private string _selectedCameraInstanceId = string.Empty;

        /// <summary>
        /// Set while a camera switch runs, so selection changes raised in the meantime are ignored
        /// instead of starting a second switch.
        /// </summary>
        private bool _isSwitchingCamera;

        // H264 session background task in memory
        private CancellationTokenSource? _h264Cts;
        /// <summary>
        /// A non-null _h264Cts marks an active H.264 session. The failure, switch and format paths
        /// test it to decide whether UvcLib's decode pipeline has to be released.
        /// </summary>
        private Task? _h264Task;

        // Concurrency guard: prevent parallel initialization attempts
        private volatile bool _isInitializing;

        // ---------- DEVICE WATCHER (HOT-PLUG DETECTION) ----------
        private DeviceWatcher? _deviceWatcher;
        /// <summary>
        /// The lock serializes stopping and disposing this timer between hot-plug callbacks and
        /// StopDeviceWatcher, which run on different threads.
        /// </summary>
        private System.Timers.Timer? _debounceTimer;
        private readonly object _debounceTimerLock = new();

        // ======================= LIFECYCLE =======================

        public Camera()
        {
            App.Log("Camera::Camera()", ".ctor");
            InitializeComponent();
            Singleton = this;
        }

        private void Camera_Loaded(object sender, RoutedEventArgs e)
        {
            App.Log("Camera::Camera_Loaded", "Camera_Loaded");

            // Cleared again so a control loaded after an unload searches and refreshes anew.
            _isShuttingDown = false;

            swapChainPanel.SizeChanged += SwapChainPanel_SizeChanged;

            // The device has to exist before initialization succeeds, because the queued
            // RebuildSwapChain passes it to the CanvasSwapChain constructor.
            _canvasDevice = CanvasDevice.GetSharedDevice();

            // ---------- START DEVICE WATCHER FOR HOT-PLUG DETECTION ----------
            StartDeviceWatcher();

            // ---------- TRY TO INITIALIZE CAMERA WITH RETRY ----------
            _ = InitializeWithLoadingStateAsync();
        }

        /// <summary>
        /// Wraps the retry loop with the status overlay and turns its exceptions into UI feedback,
        /// since the caller discards the task. A DllNotFoundException hides the overlay and shows
        /// its message in a dialog. Any other exception leaves the overlay up with a failure
        /// message.
        /// </summary>
        private async Task InitializeWithLoadingStateAsync()
        {
            try
            {
                UpdateStatusUI("Searching for camera...", true);
                await TryInitializeCameraWithRetryAsync();
            }
            catch (DllNotFoundException ex)
            {
                App.Log($"EXCEPTION: {ex.Message}; {ex.StackTrace}", "InitializeWithLoadingStateAsync");
                // The dialog is created inside the queued callback because it needs the control's
                // XamlRoot and has to run on the UI thread.
                swapChainPanel.DispatcherQueue.TryEnqueue(async () =>
                {
                    UpdateStatusUI("", false);
                    var dialog = new ContentDialog
                    {
                        XamlRoot = XamlRoot,
                        Title = "Dll not found",
                        Content = ex.Message,
                        CloseButtonText = "Ok"
                    };
                    await dialog.ShowAsync();
                });
            }
            catch (Exception ex)
            {
                App.Log($"Initialization failed: {ex.Message}\n{ex.StackTrace}", "InitializeWithLoadingStateAsync");
                UpdateStatusUI("Failed to initialize camera", true);
            }
        }

        /// <summary>
        /// Teardown order matters. The shutdown flag and the watcher go first, so loops and
        /// hot-plug refreshes stop starting new work. The H.264 loop is stopped, waiting up to two
        /// seconds, before the capture objects are released. The frame reader is detached before
        /// disposal so no callback reaches a disposed reader. The back buffer is emptied last, by
        /// exchange, because a producer may still store one frame.
        /// </summary>
        private void Camera_Unloaded(object sender, RoutedEventArgs e)
        {
            App.Log("Camera::Camera_Unloaded", "Camera_Unloaded");

            // Cleared so the first frame after loading again raises Connected.
            _isConnected = false;
            // Raises CameraConnectionStateChanged(false) only if the static flag was true.
            SetCameraConnectionState(false);
            _isShuttingDown = true;

            // ---------- STOP DEVICE WATCHER ----------
            StopDeviceWatcher();

            swapChainPanel.SizeChanged -= SwapChainPanel_SizeChanged;
            if (_formatComboBox != null)
            {
                _formatComboBox.SelectionChanged -= FormatComboBox_SelectionChanged;
            }

            if (_cameraComboBox != null)
            {
                _cameraComboBox.SelectionChanged -= CameraComboBox_SelectionChanged;
            }

            // Stop H264 background task if running
            StopH264Loop();

            if (_frameReader != null)
            {
                _frameReader.FrameArrived -= FrameReader_FrameArrived;
                _frameReader.StopAsync();
                _frameReader.Dispose();
                _frameReader = null;
            }

            MediaCapture?.Dispose();
            MediaCapture = null;

            lock (_swapChainLock)
            {
                _swapChain?.Dispose();
                _swapChain = null;
            }

            _canvasDevice?.Dispose();
            _canvasDevice = null;

            // The exchange hands this code sole ownership of whatever bitmap was in the slot, so
            // only it disposes that bitmap.
            var buffer = Interlocked.Exchange(ref _backBuffer, null);
            buffer?.Dispose();
        }

        // ======================= CAMERA CONNECTION STATE =======================
        public static bool IsCameraConnected { get; private set; }

        /// <summary>
        /// Makes the static event fire only on a change. Repeated calls with the same value do
        /// nothing, so two failures in a row raise false once.
        /// </summary>
        private static void SetCameraConnectionState(bool isConnected)
        {
            if (IsCameraConnected == isConnected) return;
            IsCameraConnected = isConnected;
            CameraConnectionStateChanged?.Invoke(null, isConnected);
        }

        // ======================= CAMERA INITIALIZATION RETRY =======================

        private async Task TryInitializeCameraWithRetryAsync()
        {
            // Loops until a camera initializes, the control is shutting down, or 120 seconds pass.
            // Shutdown is checked between attempts and while UvcLib is polled, so a running
            // capture attempt completes first.
            int attempt = 0;
            // Each pass refreshes the device list and then tries a full capture initialization.
            // The time limit is measured from the first attempt, so slow attempts count toward the
            // 120 seconds just like the one-second waits.
            DateTime startTime = DateTime.UtcNow;

            while (!_isShuttingDown)
            {
                attempt++;
                
                // Update status UI to show which attempt we're on
                if (attempt > 1)
                {
                    // Skipped on the first pass, where InitializeWithLoadingStateAsync has just
                    // shown the same message.
                    UpdateStatusUI("Searching for camera...", true);
                }

                // ---------- REFRESH CAMERA DROPDOWN BEFORE EACH ATTEMPT ----------
                RefreshCameraDeviceList();

                // Success here means MediaCapture started a frame reader. UvcLib still has to
                // initialize before the host time can be sent and the combo boxes filled.
                if (await InitializeCameraAsync())
                {
                    App.Log("Camera initialized successfully", "TryInitializeCameraWithRetryAsync");
                    // Polled on the thread pool every 100 ms with no upper limit, so the UI thread
                    // stays free. It returns once UvcLib.Initialize succeeds or shutdown begins.
                    await Task.Run(() =>
                    {
                        while (!_isShuttingDown && !UvcLib.Initialize()) // Retries until it returns true
                        {
                            Thread.Sleep(100);
                        }
                    });

                    // A shutdown during the poll leaves the loop without building a swap chain or
                    // calling UvcLib further.
                    if (_isShuttingDown)
                        break;

                    App.Log("UvcLib initialized successfully", "TryInitializeCameraWithRetryAsync");

                    // ---------- BUILD SWAPCHAIN NOW THAT FORMAT IS KNOWN ----------
                    swapChainPanel.DispatcherQueue.TryEnqueue(() =>
                    {
                        // Queued to the UI thread because it reads the panel's actual size and
                        // assigns SwapChainPanel.SwapChain. Until it runs,
                        // FrameReader_FrameArrived drops frames because _swapChain is null.
                        RebuildSwapChain();
                        App.Log("SwapChain built after successful camera initialization", "TryInitializeCameraWithRetryAsync");
                    });

                    // ---------- SEND INITIAL HOST TIME ----------
                    // Must be after UvcLib.Initialize() completes.
                    SendInitialHostTime();

                    UpdateStatusUI("", false);   // ← Hide overlay here

                    // InitializeCameraCore already filled the format list once. It is filled again
                    // here, now that UvcLib.Initialize has returned true, because the entries come
                    // from UvcLib.GetSupportedFormats.
                    PopulateCameraComboBox();
                    PopulateFormatComboBox(_lastSource);

                    return;
                }

                TimeSpan elapsed = DateTime.UtcNow - startTime;

                // After 120 seconds the user is told, and the application exits once the dialog
                // closes. This method returns right away without waiting for the dialog.
                if (elapsed.TotalSeconds >= 120)
                {
                    App.Log($"Camera not found after {attempt} attempts.", "TryInitializeCameraWithRetryAsync");
                    swapChainPanel.DispatcherQueue.TryEnqueue(async () =>
                    {
                        UpdateStatusUI("", false);
                        var dialog = new ContentDialog
                        {
                            XamlRoot = XamlRoot,
                            Title = "Camera Not Found",
                            Content = "Camera not found. Please check the connection and restart the application.",
                            CloseButtonText = "OK"
                        };
                        await dialog.ShowAsync();
                        Application.Current.Exit();
                    });
                    return;
                }

                // One second passes between attempts, and the while condition then checks for
                // shutdown again.
                await Task.Delay(1000);
            }

            App.Log("Camera initialization stopped (shutting down).", "TryInitializeCameraWithRetryAsync");
        }

        /// <summary>
        /// Initial path. A null format makes InitializeCameraCore pick the highest MJPEG mode and
        /// fill the format combo box.
        /// </summary>
        private async Task<bool> InitializeCameraAsync()
        {
            return await InitializeCameraCore(formatToApply: null);
        }

        /// <summary>
        /// Format-change path. It applies the chosen item and leaves the combo box contents alone,
        /// so the user's selection stays.
        /// </summary>
        private async Task<bool> ReinitializeCaptureForFormat(FormatItem selected)
        {
            return await InitializeCameraCore(selected);
        }

        /// <summary>
        /// Builds a fresh managed capture session. It stops any reader, disposes any MediaCapture,
        /// finds the source group for the selected device, opens it exclusively, applies a format
        /// and starts a frame reader. It returns true only when the reader starts with Success, and
        /// every failure, including exceptions, yields false. _isInitializing makes a call that
        /// overlaps another one return false at once.
        /// </summary>
        private async Task<bool> InitializeCameraCore(FormatItem? formatToApply)
        {
            // Prevent concurrent initialization attempts
            if (_isInitializing)
            {
                App.Log("InitializeCameraCore already in progress, skipping", "InitializeCameraCore");
                return false;
            }
            _isInitializing = true;
            
            try
            {
                // ---------- STOP EXISTING CAPTURE ----------
                if (_frameReader != null)
                {
                    try
                    {
                        _frameReader.FrameArrived -= FrameReader_FrameArrived;
                        await _frameReader.StopAsync();
                    }
                    catch (Exception ex)
                    {
                        App.Log($"Error stopping FrameReader: {ex.Message}", "InitializeCameraCore");
                    }
                    finally
                    {
                        _frameReader?.Dispose();
                        _frameReader = null;
                    }
                }

                // The field is cleared before Dispose, so a failure inside Dispose still leaves no
                // stale reference behind.
                if (MediaCapture != null)
                {
                    var oldCapture = MediaCapture;
                    MediaCapture = null;
                    try
                    {
                        oldCapture.Dispose();
                    }
                    catch (Exception ex)
                    {
                        App.Log($"Error disposing MediaCapture: {ex.Message}", "InitializeCameraCore");
                    }
                }

                // Groups are enumerated again on every call, so a replugged device shows up with
                // its current IDs.
                IReadOnlyList<MediaFrameSourceGroup> groups = await MediaFrameSourceGroup.FindAllAsync();
                var selectedCamera = _cameraDevices.FirstOrDefault(d => 
                    string.Equals(d.InstanceId, _selectedCameraInstanceId, StringComparison.OrdinalIgnoreCase));

                if (selectedCamera != null)
                {
                    App.Log($"Attempting to initialize camera: {selectedCamera.DisplayName} (VID:{selectedCamera.Vid} PID:{selectedCamera.Pid} Instance:{selectedCamera.InstanceId})", "InitializeCameraCore");
                }
                else
                {
                    App.Log($"No specific camera selected (InstanceId: {_selectedCameraInstanceId}), attempting default UVC Camera", "InitializeCameraCore");
                }

                // The first choice is a group with a color source that IsMatchingGroup ties to the
                // selected device. The fallback is any group named "UVC Camera" with a color
                // source. With no device selected, both searches look for that name, so the
                // fallback only matters when a selected device matches no group.
                var group =
                    groups.FirstOrDefault(g =>
                        g.SourceInfos.Any(s =>
                            s.SourceKind == MediaFrameSourceKind.Color) &&
                        IsMatchingGroup(g, selectedCamera)) ??
                    groups.FirstOrDefault(g =>
                        g.DisplayName == "UVC Camera" &&
                        g.SourceInfos.Any(s =>
                            s.SourceKind == MediaFrameSourceKind.Color));

                if (group == null)
                {
                    App.Log("UVC Camera not found.", "InitializeCameraCore");
                    return false;
                }

                App.Log($"Selected MediaFrameSourceGroup: {group.DisplayName} (ID: {group.Id})", "InitializeCameraCore");
                MediaFrameSourceGroup = group;

                MediaCapture = new MediaCapture();
                // A capture failure leads into HandleCameraFailureAsync, which runs the whole
                // retry loop again.
                MediaCapture.Failed += OnMediaCaptureFailed;

                // Exclusive control is what allows the SetFormatAsync calls below. CPU memory
                // preference makes VideoMediaFrame.SoftwareBitmap available, which
                // FrameReader_FrameArrived depends on.
                await MediaCapture.InitializeAsync(new MediaCaptureInitializationSettings
                {
                    SourceGroup = group,
                    SharingMode = MediaCaptureSharingMode.ExclusiveControl,
                    StreamingCaptureMode = StreamingCaptureMode.Video,
                    MemoryPreference = MediaCaptureMemoryPreference.Cpu
                });

                // First cannot fail here, because the group was chosen for having a color source.
                MediaFrameSourceInfo colorInfo =
                    group.SourceInfos.First(s =>
                        s.SourceKind == MediaFrameSourceKind.Color);

                MediaFrameSource source =
                    MediaCapture.FrameSources[colorInfo.Id];

                // Apply format
                if (formatToApply == null)
                {
                    await SetInitialFormatAsync(source);
                }
                else
                {
                    // ---------- APPLY SELECTED FORMAT ON SOURCE ----------
                    var targetFormat =
                        formatToApply.Format ??
                        source.SupportedFormats.FirstOrDefault(f =>
                            f.VideoFormat?.Width == formatToApply.Width &&
                            f.VideoFormat?.Height == formatToApply.Height &&
                            (int)Math.Round(Fps(f)) == formatToApply.FpsInt &&
                            string.Equals(f.Subtype, formatToApply.Subtype, StringComparison.OrdinalIgnoreCase));

                    // A stored managed format is used directly. Otherwise the source's formats are
                    // searched by width, height, subtype and frame rate rounded to whole fps, so
                    // 29.97 matches an item listed as 30. When nothing matches, the source keeps
                    // its current format and a reader still starts.
                    if (targetFormat != null)
                    {
                        App.Log($"SetFormatAsync {formatToApply.Width}x{formatToApply.Height} {formatToApply.Subtype}", "InitializeCameraCore");
                        await source.SetFormatAsync(targetFormat);

                        var cur = source.CurrentFormat;
                        App.Log($"confirmed {cur.VideoFormat?.Width}x{cur.VideoFormat?.Height} {cur.Subtype}", "InitializeCameraCore");
                    }
                    else
                    {
                        App.Log($"WARNING no matching format found for {formatToApply}, using current.", "InitializeCameraCore");
                    }
                }

                // Create frame reader
                _frameReader = await MediaCapture.CreateFrameReaderAsync(source);
                _frameReader.FrameArrived += FrameReader_FrameArrived;

                MediaFrameReaderStartStatus status =
                    await _frameReader.StartAsync();

                App.Log($"FrameReader StartAsync: {status}", "InitializeCameraCore");

                // On failure the new MediaCapture and reader stay assigned, and the next call
                // stops and disposes them at its start.
                if (status != MediaFrameReaderStartStatus.Success)
                {
                    App.Log($"FrameReader failed to start: {status}", "InitializeCameraCore");
                    return false;
                }

                // Set only after a successful start, so it names the source of the last reader
                // that actually started.
                _lastSource = source;

                if (formatToApply == null)
                {
                    PopulateFormatComboBox(source);
                }

                return true;
            }
            catch (Exception ex)
            {
                App.Log($"Fail to initialize: {ex.Message}\n{ex.StackTrace}", "InitializeCameraCore");
                return false;
            }
            finally
            {
                // Cleared on every exit, including exceptions and early returns, so later attempts
                // are not locked out.
                _isInitializing = false;
            }
        }

        /// <summary>
        /// Declared async void because it is an event handler. It hands off to the same recovery
        /// that the H.264 loop's error path uses.
        /// </summary>
        private async void OnMediaCaptureFailed(MediaCapture sender, MediaCaptureFailedEventArgs e)
        {
            await HandleCameraFailureAsync();
        }

        /// <summary>
        /// Recovers from a lost camera. An active H.264 session is stopped first and its native
        /// reader released. Then the connection state is cleared, listeners are told, the screen is
        /// blanked and the swap chain dropped. Finally the retry loop runs again until a camera
        /// comes back, 120 seconds pass or shutdown begins.
        /// </summary>
        private async Task HandleCameraFailureAsync()
        {
            App.Log($"HandleCameraFailureAsync called", "HandleCameraFailureAsync");
            
            // H.264 session in memory, perform H.264 capture cleanup
            if (_h264Cts != null)
            {
                App.Log($"HandleCameraFailureAsync: H.264 mode detected, performing H.264 cleanup...", "HandleCameraFailureAsync");
                StopH264Loop();
                
                // Also release the native source reader and decode pipeline.
                App.Log($"HandleCameraFailureAsync: Releasing source reader to teardown decode pipeline...", "HandleCameraFailureAsync");
                UvcLib.ReleaseSourceReader();
                
                // Brief settle so the decode pipeline finishes tearing down
                await Task.Delay(150);
            }

            _isConnected = false;
            SetCameraConnectionState(false);
            Disconnected?.Invoke(this, EventArgs.Empty);

            // This also disposes the swap chain, and a new one is built only after the next
            // successful initialization.
            ClearLastFrame();

            await TryInitializeCameraWithRetryAsync();
        }

        // ======================= INITIAL HOST TIME =======================

        private void SendInitialHostTime()
        {
            // Sends the current UTC time as Unix seconds together with the local UTC offset in
            // minutes, trying up to three times with 50 ms between attempts. Example: at UTC+05:30
            // the offset is 330, and at UTC-08:00 it is -480. The calling thread blocks while
            // sleeping, and a final failure is only logged.
            const int MaxAttempts = 3;
            const int RetryDelayMs = 50;

            for (int attempt = 1; attempt <= MaxAttempts; attempt++)
            {
                try
                {
                    long unixSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    int offsetMinutes = (int)DateTimeOffset.Now.Offset.TotalMinutes;

                    UvcLib.SendHostTime(unixSeconds, offsetMinutes);
                    App.Log($"HostTime sent: unix={unixSeconds}, offset={offsetMinutes}", "SendInitialHostTime");
                    return; // success — exit immediately
                }
                catch (Exception ex)
                {
                    App.Log($"SendInitialHostTime attempt {attempt}/{MaxAttempts} failed: {ex.Message}", "SendInitialHostTime");

                    if (attempt < MaxAttempts)
                        Thread.Sleep(RetryDelayMs);
                    else
                        App.Log($"Failed to send initial host time after {MaxAttempts} attempts", "SendInitialHostTime");
                }
            }
        }

        // ======================= INITIAL FORMAT =======================

        private static async Task SetInitialFormatAsync(MediaFrameSource source)
        {
            // Chooses the MJPEG mode with the most pixels and breaks ties by the higher frame
            // rate. Example: 1920x1080 at 30 fps (2,073,600 pixels) beats 1280x720 at 60 fps, and
            // between two 1920x1080 modes the 60 fps one wins.
            var highest =
                source.SupportedFormats
                    .Where(f =>
                        f.VideoFormat != null &&
                        IsMjpg(f.Subtype))
                    .OrderByDescending(f =>
                        f.VideoFormat.Width * f.VideoFormat.Height)
                    .ThenByDescending(f =>
                        Fps(f))
                    .FirstOrDefault();

            if (highest != null)
            {
                App.Log($"SetFormatAsync: {highest.VideoFormat.Width}x{highest.VideoFormat.Height} {highest.Subtype}", "SetInitialFormatAsync");
                await source.SetFormatAsync(highest);
                var cur = source.CurrentFormat;
                App.Log($"Confirmed: {cur.VideoFormat?.Width}x{cur.VideoFormat?.Height} {cur.Subtype}", "SetInitialFormatAsync");
            }
            else
            {
                // Without an MJPEG mode, the source keeps whatever format the driver reports.
                App.Log("No MJPEG format found, using driver default.", "SetInitialFormatAsync");
            }
        }

        // ======================= DEVICE WATCHER (HOT-PLUG) =======================

        private void StartDeviceWatcher()
        {
            // Watches devices that match the frame-source-group selector, and the added, removed
            // and updated events each trigger a device-list refresh. A failure to start is logged,
            // and the control keeps working without hot-plug updates.
            try
            {
                string selector = MediaFrameSourceGroup.GetDeviceSelector();
                _deviceWatcher = DeviceInformation.CreateWatcher(selector);
                
                _deviceWatcher.Added += OnDeviceAdded;
                _deviceWatcher.Removed += OnDeviceRemoved;
                _deviceWatcher.Updated += OnDeviceUpdated;
                _deviceWatcher.EnumerationCompleted += OnEnumerationCompleted;

                _deviceWatcher.Start();
                App.Log("DeviceWatcher started for camera hot-plug detection", "StartDeviceWatcher");
            }
            catch (Exception ex)
            {
                App.Log($"Failed to start DeviceWatcher: {ex.Message}", "StartDeviceWatcher");
            }
        }

        /// <summary>
        /// Handlers are detached before Stop, so no further refresh starts during shutdown. Stop is
        /// called only in the two states that permit it, and any error is logged rather than thrown
        /// into the unload path.
        /// </summary>
        private void StopDeviceWatcher()
        {
            try
            {
                if (_deviceWatcher != null)
                {
                    _deviceWatcher.Added -= OnDeviceAdded;
                    _deviceWatcher.Removed -= OnDeviceRemoved;
                    _deviceWatcher.Updated -= OnDeviceUpdated;
                    _deviceWatcher.EnumerationCompleted -= OnEnumerationCompleted;

                    if (_deviceWatcher.Status == DeviceWatcherStatus.Started ||
                        _deviceWatcher.Status == DeviceWatcherStatus.EnumerationCompleted)
                    {
                        _deviceWatcher.Stop();
                    }

                    _deviceWatcher = null;
                    App.Log("DeviceWatcher stopped", "StopDeviceWatcher");
                }

                lock (_debounceTimerLock)
                {
                    _debounceTimer?.Stop();
                    _debounceTimer?.Dispose();
                    _debounceTimer = null;
                }
            }
            catch (Exception ex)
            {
                App.Log($"Error stopping DeviceWatcher: {ex.Message}", "StopDeviceWatcher");
            }
        }

        /// <summary>
        /// Watcher events arrive on a background thread, so this handler and its siblings only log
        /// and trigger refreshes.
        /// </summary>
        private void OnDeviceAdded(DeviceWatcher sender, DeviceInformation device)
        {
            App.Log($"USB camera device added: {device.Name} (ID: {device.Id})", "OnDeviceAdded");
            TriggerDebouncedRefresh();
        }

        private void OnDeviceRemoved(DeviceWatcher sender, DeviceInformationUpdate device)
        {
            App.Log($"USB camera device removed: {device.Id}", "OnDeviceRemoved");
            
            TriggerDebouncedRefresh();
            
            // Only logs; the device list itself is updated by the refresh triggered above.
            if (!string.IsNullOrEmpty(_selectedCameraInstanceId) && 
                device.Id.Contains(_selectedCameraInstanceId, StringComparison.OrdinalIgnoreCase))
            {
                App.Log("Active camera was disconnected!", "OnDeviceRemoved");
            }
        }

        private void OnDeviceUpdated(DeviceWatcher sender, DeviceInformationUpdate device)
        {
            App.Log($"USB camera device updated: {device.Id}", "OnDeviceUpdated");
            TriggerDebouncedRefresh();
        }

        /// <summary>
        /// The initial enumeration raises Added for each device already present, so refreshes are
        /// under way by the time this fires.
        /// </summary>
        private void OnEnumerationCompleted(DeviceWatcher sender, object args)
        {
            App.Log("Initial USB camera device enumeration completed", "OnEnumerationCompleted");
        }

        /// <summary>
        /// Triggers a refresh of the camera device list.
        /// Called when DeviceWatcher detects a hot-plug event.
        /// </summary>
        private void TriggerDebouncedRefresh()
        {
            // Each event stops and disposes any existing timer and then starts its own
            // RetryRefreshDeviceListAsync at once. A burst of events therefore starts several
            // refresh tasks that run side by side.
            lock (_debounceTimerLock)
            {
                _debounceTimer?.Stop();
                _debounceTimer?.Dispose();
                _ = RetryRefreshDeviceListAsync();
            }
        }

        /// <summary>
        /// Retries refreshing the camera device list with fixed delays.
        /// Handles device removal immediately, and retries up to 5 times if no device changes are detected.
        /// </summary>
        private async Task RetryRefreshDeviceListAsync()
        {
            // Compares the device count before and after a forced refresh to decide when to update
            // the camera combo box. If the count changes on the first check, the box is updated at
            // once. Otherwise the count is checked again every 3 seconds, up to five times (about
            // 15 seconds), which covers a device whose enumeration lags its plug-in event. After
            // five unchanged checks, the box is rebuilt anyway.
            if (_isShuttingDown)
                return;

            // The baseline is read on the watcher thread before this call refreshes anything.
            int initialDeviceCount = _cameraDevices.Count;
            
            // FIRST: Immediate check for device changes
            // Run on DispatcherQueue to avoid threading issues
            var tcsImmediate = new System.Threading.Tasks.TaskCompletionSource<int>();
            // The refresh runs on the UI thread, so _cameraDevices is replaced there, and the
            // TaskCompletionSource carries the new count back to this continuation. An exception
            // reports the baseline count, which reads as no change.
            swapChainPanel.DispatcherQueue.TryEnqueue(() =>
            {
                try
                {
                    RefreshCameraDeviceList(forceRefresh: true);
                    tcsImmediate.SetResult(_cameraDevices.Count);
                }
                catch (Exception ex)
                {
                    App.Log($"RetryRefreshDeviceListAsync: Error in immediate check: {ex.Message}", "RetryRefreshDeviceListAsync");
                    tcsImmediate.SetResult(initialDeviceCount);
                }
            });
            
            int immediateDeviceCount = await tcsImmediate.Task;
            
            // Fewer devices means the combo box is rebuilt at once and no retries follow.
            if (immediateDeviceCount < initialDeviceCount)
            {
                App.Log($"RetryRefreshDeviceListAsync: Device removal detected! Count: {initialDeviceCount} -> {immediateDeviceCount}", "RetryRefreshDeviceListAsync");
                // Update ComboBox immediately for device removal (on UI thread)
                swapChainPanel.DispatcherQueue.TryEnqueue(() =>
                {
                    PopulateCameraComboBox();
                });
                return;
            }
            
            // Also check for immediate device addition
            if (immediateDeviceCount > initialDeviceCount)
            {
                App.Log($"RetryRefreshDeviceListAsync: Device addition detected immediately! Count: {initialDeviceCount} -> {immediateDeviceCount}", "RetryRefreshDeviceListAsync");
                // Update ComboBox immediately for device addition (on UI thread)
                swapChainPanel.DispatcherQueue.TryEnqueue(() =>
                {
                    PopulateCameraComboBox();
                });
                return;
            }
            
            App.Log($"RetryRefreshDeviceListAsync: No immediate change detected, starting retry loop for device addition", "RetryRefreshDeviceListAsync");

            // No immediate change, retry for device addition over ~15 seconds
            for (int attempt = 1; attempt <= 5; attempt++)
            {
                if (_isShuttingDown)
                {
                    App.Log("RetryRefreshDeviceListAsync: Aborted due to shutdown", "RetryRefreshDeviceListAsync");
                    return;
                }

                // The delay comes before each check, so the five checks happen at roughly 3, 6, 9,
                // 12 and 15 seconds.
                await Task.Delay(3000); // Wait 3 seconds between retries

                // Refresh the device list on the UI thread
                var tcs = new System.Threading.Tasks.TaskCompletionSource<bool>();
                swapChainPanel.DispatcherQueue.TryEnqueue(() =>
                {
                    try
                    {
                        // Counts are compared with the baseline taken at the start of this call,
                        // not with the previous check.
                        RefreshCameraDeviceList(forceRefresh: true);
                        // Check if list actually changed (device added or removed)
                        if (_cameraDevices.Count > initialDeviceCount)
                        {
                            App.Log($"RetryRefreshDeviceListAsync: Found new device(s)! Count: {initialDeviceCount} -> {_cameraDevices.Count}", "RetryRefreshDeviceListAsync");
                            // Found new device(s), update ComboBox and stop retrying
                            PopulateCameraComboBox();
                            tcs.SetResult(true);
                        }
                        else if (_cameraDevices.Count < initialDeviceCount)
                        {
                            App.Log($"RetryRefreshDeviceListAsync: Device removal detected during retry! Count: {initialDeviceCount} -> {_cameraDevices.Count}", "RetryRefreshDeviceListAsync");
                            // Device(s) were removed, update ComboBox and stop retrying
                            PopulateCameraComboBox();
                            tcs.SetResult(true);
                        }
                        else
                        {
                            tcs.SetResult(false); // Still same count, keep retrying
                        }
                    }
                    catch (Exception ex)
                    {
                        App.Log($"RetryRefreshDeviceListAsync: Error in attempt {attempt}: {ex.Message}", "RetryRefreshDeviceListAsync");
                        tcs.SetResult(false);
                    }
                });
                
                // True ends the retries. False means the count still matches or the refresh threw.
                var shouldStop = await tcs.Task;
                if (shouldStop)
                {
                    App.Log($"RetryRefreshDeviceListAsync: Device list changed after {attempt} attempt(s)", "RetryRefreshDeviceListAsync");
                    return;
                }
            }

            // After all retries, update ComboBox so user knows
            swapChainPanel.DispatcherQueue.TryEnqueue(() =>
            {
                // Reached after five unchanged checks. The box is rebuilt so it shows any change
                // of device identity that kept the count equal.
                PopulateCameraComboBox();
            });
        }

        // ======================= COLOR FORMAT SELECTION =======================

        public void SetCameraComboBox(ComboBox comboBox)
        {
            // Detaches the old box's handler, then loads the device list and fills the new box.
            // The handler is attached to the new box inside the queued update of
            // PopulateCameraComboBox.
            if (_cameraComboBox != null)
            {
                _cameraComboBox.SelectionChanged -= CameraComboBox_SelectionChanged;
            }

            _cameraComboBox = comboBox;
            RefreshCameraDeviceList();
            PopulateCameraComboBox();
        }

        /// <summary>
        /// Parses UvcLib's device lines. Each line is split on '|' into at least four fields:
        /// "VID:PID", product string, instance ID and friendly name. Lines with fewer fields, a
        /// first field without exactly one colon, or a blank instance ID are skipped. forceRefresh
        /// selects the forced enumeration call, which the hot-plug path uses.
        /// </summary>
        private void RefreshCameraDeviceList(bool forceRefresh = false)
        {
            try
            {
                var rawItems = new List<CameraDeviceItem>();

                var rawLines = forceRefresh 
                    ? UvcLib.EnumerateUsbDevicesForced() 
                    : UvcLib.EnumerateUsbDevices();
                var lines = rawLines ?? Enumerable.Empty<string>();

                foreach (var rawLine in lines)
                {
                    var entryParts = rawLine.Split('|');
                    if (entryParts.Length < 4)
                        continue;

                    var deviceParts = entryParts[0].Split(':');
                    if (deviceParts.Length != 2)
                        continue;

                    // VID and PID are uppercased, so the CompanyVid filter and the VID_/PID_
                    // search in IsMatchingGroup work on uppercase text.
                    var vid = deviceParts[0].Trim().ToUpperInvariant();
                    var pid = deviceParts[1].Trim().ToUpperInvariant();
                    var productString = entryParts[1].Trim();
                    var instanceId = entryParts[2].Trim();
                    var friendlyName = entryParts[3].Trim();

                    var item = new CameraDeviceItem(vid, pid, productString, instanceId, friendlyName);
                    if (!string.IsNullOrWhiteSpace(item.InstanceId))
                    {
                        rawItems.Add(item);
                    }
                }

                // Keeps only devices with the CompanyVid VID and one entry per instance ID, the
                // first one seen. Instance IDs that differ only in case count as one.
                var distinct = rawItems
                    .Where(d => string.Equals(d.Vid, CompanyVid, StringComparison.OrdinalIgnoreCase))
                    .GroupBy(d => d.InstanceId, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .ToList();

                // Always log the device count on every refresh, regardless of force
                App.Log($"RefreshCameraDeviceList: Found {distinct.Count} camera(s) (VID {CompanyVid}){(forceRefresh ? " [FORCED]" : "")}", "RefreshCameraDeviceList");

                // With no devices the list is emptied but the selected instance ID is kept, so the
                // same camera is selected again if it comes back.
                if (distinct.Count == 0)
                {
                    _cameraDevices = new List<CameraDeviceItem>();
                    return;
                }

                // Devices that share a VID and PID get numbered names in list order. Example: two
                // entries with the product string "Cam" become "Cam (1)" and "Cam (2)", while a
                // lone device keeps "Cam". A blank product string falls back to the friendly name.
                foreach (var group in distinct.GroupBy(d => d.Vid + ":" + d.Pid))
                {
                    int index = 1;
                    bool multiple = group.Count() > 1;

                    foreach (var device in group)
                    {
                        var baseName =
                            string.IsNullOrWhiteSpace(device.ProductString)
                                ? device.FriendlyName
                                : device.ProductString;

                        device.DisplayName =
                            multiple
                                ? $"{baseName} ({index++})"
                                : baseName;
                    }
                }

                _cameraDevices = distinct;

                // A selection that is empty or no longer present moves to the first device, so a
                // non-empty list always has a valid selection after this point.
                if (_cameraDevices.All(d =>
                    !string.Equals(d.InstanceId, _selectedCameraInstanceId, StringComparison.OrdinalIgnoreCase)))
                {
                    _selectedCameraInstanceId = _cameraDevices[0].InstanceId;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and leave the previous list and selection in place.
                App.Log($"RefreshCameraDeviceList failed: {ex.Message}", "RefreshCameraDeviceList");
            }
        }

        /// <summary>
        /// Rebuilds the items on the UI thread with SelectionChanged detached, so setting
        /// SelectedItem here does not start a camera switch. The list is read when the queued
        /// update runs, not when it is queued. The current selection is kept if it is present;
        /// otherwise the first device is chosen, and an empty list disables the box.
        /// </summary>
        private void PopulateCameraComboBox()
        {
            if (_cameraComboBox == null)
                return;

            // Run the whole update on the UI thread for thread safety
            _cameraComboBox.DispatcherQueue.TryEnqueue(() =>
            {
                _cameraComboBox.SelectionChanged -= CameraComboBox_SelectionChanged;

                _cameraComboBox.Items.Clear();

                foreach (var device in _cameraDevices)
                {
                    _cameraComboBox.Items.Add(device);
                }

                if (_cameraDevices.Count > 0)
                {
                    var selectedDevice =
                        _cameraDevices.FirstOrDefault(d =>
                            string.Equals(d.InstanceId, _selectedCameraInstanceId, StringComparison.OrdinalIgnoreCase))
                        ?? _cameraDevices[0];

                    _selectedCameraInstanceId = selectedDevice.InstanceId;
                    _cameraComboBox.SelectedItem = selectedDevice;
                    _cameraComboBox.IsEnabled = true;
                    
                    App.Log($"Camera dropdown updated: {_cameraDevices.Count} device(s), selected: {selectedDevice.DisplayName}", "PopulateCameraComboBox");
                }
                else
                {
                    _cameraComboBox.IsEnabled = false;
                    App.Log("Camera dropdown updated: No devices available", "PopulateCameraComboBox");
                }

                _cameraComboBox.SelectionChanged += CameraComboBox_SelectionChanged;
            });
        }

        /// <summary>
        /// Ignores null selections, selections made during a switch, and reselection of the active
        /// camera. Otherwise it records the new ID and runs SwitchCameraAsync, and errors are only
        /// logged.
        /// </summary>
        private async void CameraComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selected = _cameraComboBox?.SelectedItem as CameraDeviceItem;

            if (selected is null)
                return;

            if (_isSwitchingCamera)
                return;

            if (string.Equals(selected.InstanceId, _selectedCameraInstanceId, StringComparison.OrdinalIgnoreCase))
                return;

            _isSwitchingCamera = true;

            try
            {
                App.Log($"Camera switch requested from {_selectedCameraInstanceId} to {selected.InstanceId}", "CameraComboBox_SelectionChanged");
                // Stored before switching because SwitchCameraAsync passes this field to UvcLib,
                // and the retry loop's refresh uses it to keep the selection.
                _selectedCameraInstanceId = selected.InstanceId;
                await SwitchCameraAsync();
            }
            catch (Exception ex)
            {
                App.Log($"Camera switch failed: {ex.Message}", "CameraComboBox_SelectionChanged");
            }
            finally
            {
                _isSwitchingCamera = false;
            }
        }

        /// <summary>
        /// Closes the current camera completely before opening another. It stops the H.264 loop and
        /// native reader, then the managed reader and MediaCapture, then UvcLib itself, with short
        /// waits so the device is released. It then clears the connection state, blanks the display
        /// and tells UvcLib the preferred instance. Last, it runs the retry loop, which also polls
        /// UvcLib.Initialize again.
        /// </summary>
        private async Task SwitchCameraAsync()
        {
            App.Log("SwitchCameraAsync: Starting camera switch", "SwitchCameraAsync");

            // ---------- STOP H.264 SESSION IF ACTIVE ----------
            if (_h264Cts != null)
            {
                App.Log("SwitchCameraAsync: H.264 mode detected, stopping loop", "SwitchCameraAsync");
                StopH264Loop();
                UvcLib.ReleaseSourceReader();
                await Task.Delay(150);
            }

            // ---------- STOP CURRENT CAPTURE SESSION ----------
            if (_frameReader != null)
            {
                App.Log("SwitchCameraAsync: Stopping FrameReader", "SwitchCameraAsync");
                _frameReader.FrameArrived -= FrameReader_FrameArrived;
                await _frameReader.StopAsync();
                _frameReader.Dispose();
                _frameReader = null;
            }

            if (MediaCapture != null)
            {
                App.Log("SwitchCameraAsync: Disposing MediaCapture", "SwitchCameraAsync");
                MediaCapture.Failed -= OnMediaCaptureFailed;
                MediaCapture.Dispose();
                MediaCapture = null;
            }

            // ---------- DEINITIALIZE USB CAMERA ----------
            App.Log("SwitchCameraAsync: Deinitializing UvcLib", "SwitchCameraAsync");
            UvcLib.Deinitialize();
            
            // Give the USB device time to fully release
            await Task.Delay(200);

            _isConnected = false;
            SetCameraConnectionState(false);
            Disconnected?.Invoke(this, EventArgs.Empty);

            ClearLastFrame();

            // ---------- REINITIALIZE WITH NEW CAMERA ----------
            // Set the preferred camera BEFORE initializing so UvcLib.Initialize
            // will select the correct device
            App.Log($"SwitchCameraAsync: Setting preferred camera to {_selectedCameraInstanceId}", "SwitchCameraAsync");
            UvcLib.SetPreferredCameraInstanceId(_selectedCameraInstanceId);
            
            await TryInitializeCameraWithRetryAsync();
        }

        /// <summary>
        /// Decides whether a source group belongs to a listed device by looking for its VID and PID
        /// in the group ID, the display name or any source ID, after NormalizeSignature has turned
        /// slashes into '#' and uppercased the text. A candidate that has both must also contain
        /// the normalized instance ID or its last backslash segment. Example:
        /// "USB\VID_1111&amp;PID_2222\ABC" normalizes to "USB#VID_1111&amp;PID_2222#ABC". A
        /// candidate that contains that string matches outright, and one with VID_1111, PID_2222
        /// and "ABC" matches on the suffix.
        /// </summary>
        private static bool IsMatchingGroup(MediaFrameSourceGroup group, CameraDeviceItem? device)
        {
            if (group == null)
                return false;

            if (device == null)
                return string.Equals(group.DisplayName, "UVC Camera", StringComparison.OrdinalIgnoreCase);

            var vid = device.Vid?.ToUpperInvariant() ?? string.Empty;
            var pid = device.Pid?.ToUpperInvariant() ?? string.Empty;

            var candidates = new List<string>
            {
                group.Id ?? string.Empty,
                group.DisplayName ?? string.Empty
            };

            // Every source ID in the group is tried as well, so a match on any one of them accepts
            // the group.
            candidates.AddRange(group.SourceInfos.Select(s => s.Id ?? string.Empty));

            var instanceSig = NormalizeSignature(device.InstanceId);

            foreach (var candidate in candidates)
            {
                var sig = NormalizeSignature(candidate);
                if (!sig.Contains($"VID_{vid}", StringComparison.OrdinalIgnoreCase) || !sig.Contains($"PID_{pid}", StringComparison.OrdinalIgnoreCase))
                    continue;

                // A blank instance ID makes the VID and PID enough.
                if (string.IsNullOrEmpty(instanceSig))
                    return true;

                if (sig.Contains(instanceSig, StringComparison.OrdinalIgnoreCase))
                    return true;

                var instanceSuffix = device.InstanceId?.Split('\\').LastOrDefault();
                if (!string.IsNullOrWhiteSpace(instanceSuffix) && sig.Contains(instanceSuffix, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Blank input gives an empty string. Example: "usb\vid_1/x" becomes "USB#VID_1#X".
        /// </summary>
        private static string NormalizeSignature(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            return value
                .Replace('\\', '#')
                .Replace('/', '#')
                .ToUpperInvariant();
        }

        /// <summary>
        /// Swaps in a new format combo box. Entries are loaded now only if a source is already
        /// running; otherwise initialization fills the box later.
        /// </summary>
        public void SetFormatComboBox(ComboBox comboBox)
        {
            if (_formatComboBox != null)
            {
                _formatComboBox.SelectionChanged -= FormatComboBox_SelectionChanged;
            }

            _formatComboBox = comboBox;

            if (_lastSource != null)
            {
                PopulateFormatComboBox(_lastSource);
            }
        }

        /// <summary>
        /// Builds the format list from UvcLib.GetSupportedFormats lines of the form
        /// "subtype|WxH|fps", for example "MJPG|1280x720|30". H.264 entries are kept without a
        /// managed format, because that path does not use MediaCapture. Other entries are kept only
        /// when the running source offers a format with the same size, subtype and rounded frame
        /// rate. If the call throws, the entries parsed so far are still shown.
        /// </summary>
        private void PopulateFormatComboBox(MediaFrameSource source)
        {
            if (_formatComboBox == null) return;

            var items = new List<FormatItem>();

            try
            {
                var rawFormats = UvcLib.GetSupportedFormats();
                foreach (var rawFormat in rawFormats ?? Enumerable.Empty<string>())
                {
                    var entryParts = rawFormat.Split('|');
                    if (entryParts.Length != 3) continue;

                    var resolutionParts = entryParts[1].Split('x');
                    if (resolutionParts.Length != 2) continue;
                    // Lines without three fields, without a WxH pair or with non-integer values
                    // are skipped. For example, "MJPG|1280x720|29.97" fails the integer parse.
                    if (!int.TryParse(resolutionParts[0], out var width) ||
                        !int.TryParse(resolutionParts[1], out var height) ||
                        !int.TryParse(entryParts[2], out var fps))
                    {
                        continue;
                    }

                    var subtype = entryParts[0];

                    // For H.264, we don't have a managed MediaFrameFormat; use null format
                    if (IsH264(subtype))
                    {
                        items.Add(new FormatItem(null, subtype, width, height, fps));
                        continue;
                    }

                    // For MJPG and others, match a managed format
                    var matched = source.SupportedFormats
                        .FirstOrDefault(f =>
                            f.VideoFormat != null &&
                            (int)f.VideoFormat.Width == width &&
                            (int)f.VideoFormat.Height == height &&
                            (int)Math.Round(Fps(f)) == fps &&
                            string.Equals(f.Subtype, subtype, StringComparison.OrdinalIgnoreCase));

                    if (matched != null)
                    {
                        items.Add(new FormatItem(matched, subtype, width, height, fps));
                    }
                }
            }
            catch (Exception ex)
            {
                App.Log($"PopulateFormatComboBox failed: {ex.Message}", "PopulateFormatComboBox");
            }

            // Items are replaced on the UI thread with SelectionChanged detached, so selecting the
            // active entry here does not trigger a format switch.
            _formatComboBox.DispatcherQueue.TryEnqueue(() =>
            {
                _formatComboBox.SelectionChanged -= FormatComboBox_SelectionChanged;

                _formatComboBox.Items.Clear();

                foreach (var item in items)
                {
                    _formatComboBox.Items.Add(item);
                }

                // Highlight the currently active format
                var current = _lastSource?.CurrentFormat;
                // Index 0 is the fallback when no entry matches the source's current format, or
                // when that format has no video description.
                int selectedIndex = 0;
                if (current?.VideoFormat != null)
                {
                    for (int i = 0; i < _formatComboBox.Items.Count; i++)
                    {
                        if (_formatComboBox.Items[i] is FormatItem item &&
                            string.Equals(item.Subtype, current.Subtype, StringComparison.OrdinalIgnoreCase) &&
                            item.Width == (int)current.VideoFormat.Width &&
                            item.Height == (int)current.VideoFormat.Height &&
                            item.FpsInt == (int)Math.Round(Fps(current)))
                        {
                            selectedIndex = i;
                            break;
                        }
                    }
                }

                _formatComboBox.SelectedIndex = selectedIndex;
                _formatComboBox.SelectionChanged += FormatComboBox_SelectionChanged;
            });
        }

        /// <summary>
        /// Switches the capture format after stopping any H.264 loop and managed frame reader. For
        /// H.264 it disposes MediaCapture, asks UvcLib to capture and decode natively, and starts
        /// the polling loop. For any other subtype it reacquires the native reader if it is leaving
        /// H.264, then rebuilds managed capture with the chosen format. Failures are logged and
        /// leave capture stopped.
        /// </summary>
        private async void FormatComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selected = _formatComboBox?.SelectedItem as FormatItem;
            if (selected is null)
                return;

            App.Log($"Format switch requested: {selected}", "FormatComboBox_SelectionChanged");

            // Read before StopH264Loop, because StopH264Loop clears _h264Cts.
            bool wasH264 = _h264Cts != null;

            // Stop background frame loop if running
            StopH264Loop();

            // Stop the callback-based FrameReader (MJPG/Other path) if running
            if (_frameReader != null)
            {
                _frameReader.FrameArrived -= FrameReader_FrameArrived;
                await _frameReader.StopAsync();
                App.Log($"FrameReader stopped for format switch.", "FormatComboBox_SelectionChanged");
                _frameReader.Dispose();
                _frameReader = null;
            }

            await Task.Delay(80); // small settle between sessions

            try
            {
                if (IsH264(selected.Subtype))
                {
                    App.Log($"Switching to H264: {selected.Width}x{selected.Height} {selected.FpsInt}fps", "FormatComboBox_SelectionChanged");

                    // FULL TEARDOWN of WinRT MediaCapture before switching to native H264 (via UvcLib)
                    if (MediaCapture != null)
                    {
                        MediaCapture.Failed -= OnMediaCaptureFailed;
                        MediaCapture.Dispose();
                        MediaCapture = null;
                        App.Log($"MediaCapture disposed.", "FormatComboBox_SelectionChanged");
                    }

                    // Switch to native UvcLib H264 (decoded RGB32 path)
                    bool h264Success = await Task.Run(() =>
                        UvcLib.SetCaptureFormat(selected.Width, selected.Height, selected.FpsInt, "H264"));

                    // SetCaptureFormat ran on the thread pool, so the UI thread stayed free while
                    // UvcLib reconfigured the device.
                    if (!h264Success)
                    {
                        App.Log($"ERROR: SetCaptureFormat(H264) failed.", "FormatComboBox_SelectionChanged");
                        return;
                    }

                    // Start background loop
                    StartH264Loop(selected.Width, selected.Height);
                }
                else
                {
                    // Switching back to MJPG/NV12: release and recreate the native source reader first.
                    if (wasH264)
                    {
                        // When leaving H.264, the native reader is released and then reacquired on
                        // the thread pool before MediaCapture opens the device again.
                        UvcLib.ReleaseSourceReader();
                        bool reacquired = await Task.Run(() => UvcLib.ReacquireSourceReader());
                        if (!reacquired)
                        {
                            App.Log($"ERROR: failed to reacquire native video source.", "FormatComboBox_SelectionChanged");
                            return;
                        }
                    }

                    // Small settle after reacquire (helps Windows video stack)
                    await Task.Delay(150);

                    // Reinitialize managed capture with the selected format.
                    bool reinitSuccess = await ReinitializeCaptureForFormat(selected);
                    // The reader is already gone at this point; InitializeCameraCore still
                    // disposes the MediaCapture left over from before.
                    if (!reinitSuccess)
                    {
                        App.Log($"ERROR: ReinitializeCaptureForFormat failed.", "FormatComboBox_SelectionChanged");
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                App.Log($"Format switch failed: {ex.Message}\n{ex.StackTrace}", "FormatComboBox_SelectionChanged");
            }
        }

        // ======================= H264 BACKGROUND LOOP =======================

        private void StartH264Loop(int width, int height)
        {
            // The token is passed to Task.Run as well, so a cancel that comes before the task
            // starts keeps the loop from running at all.
            _h264Cts = new CancellationTokenSource();
            var token = _h264Cts.Token;

            _h264Task = Task.Run(() => H264FrameLoop(width, height, token), token);
            App.Log($"H264 frame loop started for {width}x{height}.", "StartH264Loop");
        }

        /// <summary>
        /// Cancels the loop and blocks the caller for up to two seconds while it exits. If the loop
        /// is still inside ReadDecodedFrame after that, the method moves on anyway. A task
        /// cancelled before it started surfaces as an AggregateException from Wait, which is
        /// swallowed.
        /// </summary>
        private void StopH264Loop()
        {
            if (_h264Cts == null) return;

            App.Log($"Stopping H264 frame loop...", "StopH264Loop");

            _h264Cts.Cancel();

            try
            {
                _h264Task?.Wait(TimeSpan.FromSeconds(2));
            }
            catch (AggregateException)
            {
                // Task was cancelled — expected
            }

            _h264Cts.Dispose();
            _h264Cts = null;
            _h264Task = null;

            App.Log($"H264 frame loop stopped.", "StopH264Loop");
        }

        /// <summary>
        /// Polls UvcLib for decoded BGRA frames until cancelled or shutting down. ReadDecodedFrame
        /// returns -1 on error and 0 when no frame is ready; any other value means a frame arrived,
        /// with its size in the out parameters. Ten errors in a row hand recovery to the UI thread
        /// and end the loop, and any read that is not an error resets the count.
        /// </summary>
        private void H264FrameLoop(int width, int height, CancellationToken ct)
        {
            // Buffer for BGRA32 frame data
            int bufSize = width * (height + 16) * 4;
            // The buffer holds 16 more rows than the requested height, at 4 bytes per pixel.
            // Example: 1920x1080 gives 1920 x 1096 x 4 = 8,417,280 bytes, allocated once and
            // reused for every read.
            byte[] buffer = new byte[bufSize];
            int errorCount = 0;

            App.Log($"H264FrameLoop: entering loop, bufSize={bufSize}", "H264FrameLoop");

            while (!ct.IsCancellationRequested && !_isShuttingDown)
            {
                int readResult = UvcLib.ReadDecodedFrame(buffer, bufSize, out var frameWidth, out var frameHeight);

                if (readResult == -1)
                {
                    errorCount++;
                    App.Log($"H264FrameLoop: ReadDecodedFrame error #{errorCount}", "H264FrameLoop");
                    if (errorCount >= 10)
                    {
                        App.Log($"H264FrameLoop: too many errors, aborting.", "H264FrameLoop");
                        // Recovery runs on the UI thread after this loop has broken out, so the
                        // StopH264Loop it calls finds the task ending instead of waiting on
                        // itself.
                        swapChainPanel?.DispatcherQueue?.TryEnqueue(async () =>
                        {
                            await HandleCameraFailureAsync();
                        });
                        break;
                    }
                    Thread.Sleep(10);
                    continue;
                }

                errorCount = 0;

                // Polls again immediately, without sleeping.
                if (readResult == 0)
                {
                    // No new frame available yet
                    continue;
                }

                // Build SoftwareBitmap from BGRA32 data
                var softwareBitmap = new SoftwareBitmap(
                    BitmapPixelFormat.Bgra8,
                    frameWidth,
                    frameHeight,
                    BitmapAlphaMode.Premultiplied);

                // The bitmap is filled from the whole reused buffer and then handed off through
                // the same slot and pending flag that FrameReader_FrameArrived uses.
                softwareBitmap.CopyFromBuffer(buffer.AsBuffer());

                // Atomic swap: put new frame, dispose old
                var oldBuffer = Interlocked.Exchange(ref _backBuffer, softwareBitmap);
                oldBuffer?.Dispose();

                if (Interlocked.CompareExchange(ref _renderPending, 1, 0) == 0)
                {
                    swapChainPanel?.DispatcherQueue?.TryEnqueue(RenderFrame);
                }
            }

            App.Log($"H264FrameLoop: exited.", "H264FrameLoop");
        }

        // ======================= FRAME ARRIVED =======================

        private void FrameReader_FrameArrived(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
        {
            // Runs on a frame-reader thread for each arriving frame. Frames are dropped until a
            // swap chain exists, during shutdown, and when no CPU bitmap is present. Other frames
            // are converted to premultiplied BGRA8 when needed and placed in the shared slot.
            if (_swapChain == null || swapChainPanel == null || _isShuttingDown)
                return;

            using var frameRef = sender.TryAcquireLatestFrame();
            var bitmap = frameRef?.VideoMediaFrame?.SoftwareBitmap;
            if (bitmap == null)
                return;

            if (bitmap.BitmapPixelFormat != BitmapPixelFormat.Bgra8 ||
                bitmap.BitmapAlphaMode != BitmapAlphaMode.Premultiplied)
            {
                var converted = SoftwareBitmap.Convert(
                    bitmap,
                    BitmapPixelFormat.Bgra8,
                    BitmapAlphaMode.Premultiplied);

                // The source bitmap is disposed once it has been converted, and only the converted
                // copy is passed on.
                bitmap.Dispose();
                bitmap = converted;
            }

            var oldBuffer = Interlocked.Exchange(ref _backBuffer, bitmap);
            oldBuffer?.Dispose();

            // Only the producer that flips the flag from 0 queues a render. Later frames just
            // replace the slot until RenderFrame clears the flag.
            if (Interlocked.CompareExchange(ref _renderPending, 1, 0) == 0)
            {
                swapChainPanel.DispatcherQueue.TryEnqueue(RenderFrame);
            }
        }

        // ======================= RENDER (UI THREAD) =======================

        private void RenderFrame()
        {
            // Reset pending flag, also when this render returns early, so the next frame queues
            // one again.
            Interlocked.Exchange(ref _renderPending, 0);

            // Runs on the UI thread. While shutting down, or before a swap chain and device exist,
            // it returns early and leaves any stored frame in the slot.
            if (_isShuttingDown)
            {
                return;
            }

            if (_swapChain == null || _canvasDevice == null || swapChainPanel == null)
            {
                return;
            }

            // Drain all pending frames — only render the latest
            SoftwareBitmap? bitmap;
            // The pending flag is cleared before this drain, not after it. A frame stored
            // while drawing then queues a fresh RenderFrame. Clearing afterwards could leave that
            // frame in the slot with no render queued.
            while ((bitmap = Interlocked.Exchange(ref _backBuffer, null)) != null)
            {
                // Usually there is one bitmap. More appear only if a producer stores another while
                // this one draws, and each bitmap taken is disposed here.
                DrawBitmapToSwapChain(bitmap);
                bitmap.Dispose();
            }

            if (_isShuttingDown)
            {
                return;
            }

            // ---------- FIRST-TIME / CONNECTED STATE ----------
            var panelWidth = swapChainPanel?.ActualWidth ?? 0;

            // On the first render with a laid-out panel, Loaded and then Connected fire. Later
            // reconnections raise only Connected.
            if (_isFirstTime && panelWidth > 0)
            {
                _isFirstTime = false;
                Loaded?.Invoke(this, EventArgs.Empty);
            }

            if (!_isFirstTime && !_isConnected && panelWidth > 0)
            {
                _isConnected = true;
                SetCameraConnectionState(true);
                Connected?.Invoke(this, EventArgs.Empty);
            }
        }

        // ======================= SWAPCHAIN RESIZE =======================

        private void SwapChainPanel_SizeChanged(
            object sender,
            SizeChangedEventArgs e)
        {
            // Ignores empty sizes and changes within SizeEpsilon, then resizes the swap-chain
            // buffers under the lock. The new size is stored before the null check, so it counts
            // as the last size even when no swap chain exists yet.
            float newWidth = (float)e.NewSize.Width;
            float newHeight = (float)e.NewSize.Height;

            if (newWidth < SizeEpsilon ||
                newHeight < SizeEpsilon)
                return;

            if (Math.Abs(newWidth - _lastSwapChainWidth) <= SizeEpsilon &&
                Math.Abs(newHeight - _lastSwapChainHeight) <= SizeEpsilon)
                return;

            _lastSwapChainWidth = newWidth;
            _lastSwapChainHeight = newHeight;

            lock (_swapChainLock)
            {
                if (_swapChain == null)
                    return;

                _swapChain.ResizeBuffers(newWidth, newHeight);
            }

            // Re-draw last frame into new buffer
            var oldBuffer = Interlocked.Exchange(ref _backBuffer, null);
            if (oldBuffer != null)
            {
                DrawBitmapToSwapChain(oldBuffer);
                oldBuffer.Dispose();
            }
        }

        // ======================= REBUILD SWAPCHAIN =======================

        private void RebuildSwapChain()
        {
            // Runs on the UI thread and uses the panel's current size, clamped to at least 1x1 at
            // a fixed 96 DPI, so buffer pixels equal DIPs. Example: a panel that is still 0x0 gets
            // a 1x1 chain, which SwapChainPanel_SizeChanged resizes later.
            float width = (float)swapChainPanel.ActualWidth;
            float height = (float)swapChainPanel.ActualHeight;

            const float dpi = 96f;

            if (width < 1) width = 1;
            if (height < 1) height = 1;

            lock (_swapChainLock)
            {
                _swapChain?.Dispose();

                _swapChain = new CanvasSwapChain(
                    _canvasDevice,
                    width,
                    height,
                    dpi);

                swapChainPanel.SwapChain = _swapChain;
            }

            App.Log($"SwapChain created {width}x{height}", "RebuildSwapChain");
        }

        // ======================= DIRECT DRAW =======================

        private void DrawBitmapToSwapChain(SoftwareBitmap softwareBitmap)
        {
            // Copies the swap-chain reference under the lock and draws outside it. Each call wraps
            // the bitmap in a new CanvasBitmap, clears the back buffer to transparent, draws
            // letterboxed and presents. A lost GPU device rebuilds the device and swap chain;
            // other errors are logged and the frame is skipped.
            CanvasSwapChain? swapChain;

            lock (_swapChainLock)
            {
                swapChain = _swapChain;
            }

            if (swapChain == null || _canvasDevice == null)
                return;

            try
            {
                using var canvasBitmap =
                    CanvasBitmap.CreateFromSoftwareBitmap(
                        _canvasDevice,
                        softwareBitmap);

                using var drawingSession =
                    swapChain.CreateDrawingSession(
                        Microsoft.UI.Colors.Transparent);
                
                // Preserve aspect ratio with letterboxing
                var sourceRect = new Windows.Foundation.Rect(0, 0, canvasBitmap.Size.Width, canvasBitmap.Size.Height);
                var destRect = GetLetterboxedDestRect(swapChain.Size, canvasBitmap.Size);
                drawingSession.DrawImage(canvasBitmap, destRect, sourceRect);
                
                swapChain.Present();
            }
            catch (Exception ex)
                when (_canvasDevice?.IsDeviceLost(ex.HResult) == true)
            {
                App.Log($"GPU device lost, rebuilding: {ex.Message}", "DrawBitmapToSwapChain");
                HandleDeviceLost();
            }
            catch (Exception ex)
            {
                App.Log($"DrawBitmapToSwapChain failed: {ex.Message}", "DrawBitmapToSwapChain");
            }
        }

        /// <summary>
        /// Scales the source to fit inside the target while keeping its aspect ratio, then centers
        /// it. Example: 640x480 into 1280x720 gives scale min(2, 1.5) = 1.5, a size of 960x720, and
        /// an offset of x = 160, y = 0. Any non-positive size falls back to filling the whole
        /// target.
        /// </summary>
        private static Windows.Foundation.Rect GetLetterboxedDestRect(Windows.Foundation.Size targetSize, Windows.Foundation.Size sourceSize)
        {
            if (sourceSize.Width <= 0 || sourceSize.Height <= 0 || targetSize.Width <= 0 || targetSize.Height <= 0)
            {
                // Fallback to naive stretch if sizes are invalid
                return new Windows.Foundation.Rect(0, 0, targetSize.Width, targetSize.Height);
            }

            // Calculate scale factor to fit width or height while preserving aspect ratio
            double scale = Math.Min(targetSize.Width / sourceSize.Width, targetSize.Height / sourceSize.Height);
            
            double scaledWidth = sourceSize.Width * scale;
            double scaledHeight = sourceSize.Height * scale;

            // Center in the target rectangle
            double x = (targetSize.Width - scaledWidth) / 2.0;
            double y = (targetSize.Height - scaledHeight) / 2.0;

            return new Windows.Foundation.Rect(x, y, scaledWidth, scaledHeight);
        }

        /// <summary>
        /// Releases the lost swap chain and device, fetches the shared device again and rebuilds
        /// the chain at the panel's size. The frame that failed is not redrawn.
        /// </summary>
        private void HandleDeviceLost()
        {
            lock (_swapChainLock)
            {
                _swapChain?.Dispose();
                _swapChain = null;
            }

            _canvasDevice?.Dispose();
            _canvasDevice = CanvasDevice.GetSharedDevice();

            RebuildSwapChain();
        }

        /// <summary>
        /// Drops any pending frame now, then on the UI thread presents one transparent frame,
        /// disposes the swap chain and detaches it from the panel. Until RebuildSwapChain runs
        /// after the next successful initialization, FrameReader_FrameArrived drops every frame
        /// because _swapChain is null.
        /// </summary>
        private void ClearLastFrame()
        {
            // Dispose pending frame buffer
            var buffer = Interlocked.Exchange(ref _backBuffer, null);
            buffer?.Dispose();

            // Dispatch to UI thread to clear swap chain safely
            swapChainPanel?.DispatcherQueue?.TryEnqueue(() =>
            {
                CanvasSwapChain? sc;
                lock (_swapChainLock)
                {
                    sc = _swapChain;
                }

                if (sc == null || _canvasDevice == null)
                    return;

                try
                {
                    // Draw empty (transparent) frame and present
                    using (sc.CreateDrawingSession(Microsoft.UI.Colors.Transparent))
                    {
                        // Sync interval 0 presents without waiting for the vertical blank.
                        sc.Present(0);
                    }
                }
                catch (Exception ex)
                {
                    App.Log($"ClearLastFrame failed: {ex.Message}", "ClearLastFrame");
                }

                lock (_swapChainLock)
                {
                    _swapChain?.Dispose();
                    _swapChain = null;
                }

                // Remove swap chain from panel so next format builds clean
                swapChainPanel.SwapChain = null;

                App.Log("SwapChain disposed and removed from panel", "ClearLastFrame");
            });

        }

        // ======================= UPDATE STATUS UI =======================

        private void UpdateStatusUI(string message, bool show)
        {
            // Callable from any thread, because the change is queued to the UI thread. show with a
            // non-empty message displays the message with a spinning ring; anything else hides the
            // panel and stops the ring.
            swapChainPanel?.DispatcherQueue?.TryEnqueue(() =>
            {
                if (show && !string.IsNullOrEmpty(message))
                {
                    cameraStatusText.Text = message;
                    cameraStatusPanel.Visibility = Visibility.Visible;
                    loadingRing.IsActive = true;        // start spinning
                }
                else
                {
                    cameraStatusPanel.Visibility = Visibility.Collapsed;
                    loadingRing.IsActive = false;       // stop spinning
                }
            });
        }

        // ======================= HELPERS =======================

        private static bool IsMjpg(string? subtype)
        {
            // Matches by substring, ignoring case, so subtypes such as "MJPG" or "mjpeg" count.
            // Null or empty gives false.
            return !string.IsNullOrEmpty(subtype) &&
                   (subtype.Contains("mjpg", StringComparison.OrdinalIgnoreCase) ||
                    subtype.Contains("mjpeg", StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsH264(string? subtype)
        {
            // Substring match that ignores case; null or empty gives false.
            return !string.IsNullOrEmpty(subtype) && subtype.Contains("h264", StringComparison.OrdinalIgnoreCase);
        }

        private static double Fps(MediaFrameFormat f)
        {
            // Frames per second from the frame-rate ratio. Example: 30000/1001 gives about 29.97,
            // which callers round to 30. A missing ratio or a zero denominator gives 0 instead of
            // dividing by zero.
            var ratio = f.FrameRate;
            if (ratio is null) return 0;
            if (ratio.Denominator == 0) return 0;
            return (double)ratio.Numerator / ratio.Denominator;
        }

        // ── inner classes ──────────────────────────────────────────────────────

        internal sealed class FormatItem
        {
            /// <summary>
            /// One entry in the format combo box. Format holds the managed format for MJPEG and
            /// other subtypes and is null for H.264. Width, Height and FpsInt come from UvcLib's
            /// strings, and InitializeCameraCore matches on them when Format is null. ToString
            /// supplies the item text, for example "MJPG • 1280x720 • 30fps".
            /// </summary>
            public MediaFrameFormat? Format { get; }      // null for H.264
            public string Subtype { get; }
            public int Width { get; }
            public int Height { get; }
            public int FpsInt { get; }

            public FormatItem(MediaFrameFormat? format, string subtype, int width, int height, int fps)
            {
                Format = format;
                Subtype = subtype ?? string.Empty;
                Width = width;
                Height = height;
                FpsInt = fps;
            }

            public override string ToString() => $"{Subtype} • {Width}x{Height} • {FpsInt}fps";
        }

        /// <summary>
        /// One listed camera. Every string becomes empty instead of null. DisplayName starts as the
        /// product string, or the friendly name if that is blank; RefreshCameraDeviceList may
        /// append a number to it, and ToString shows it in the combo box.
        /// </summary>
        internal sealed class CameraDeviceItem
        {
            public string Vid { get; }
            public string Pid { get; }
            public string ProductString { get; }
            public string InstanceId { get; }
            public string FriendlyName { get; }
            public string DisplayName { get; set; }

            public CameraDeviceItem(string vid, string pid, string productString, string instanceId, string friendlyName)
            {
                Vid = vid ?? string.Empty;
                Pid = pid ?? string.Empty;
                ProductString = productString ?? string.Empty;
                InstanceId = instanceId ?? string.Empty;
                FriendlyName = friendlyName ?? string.Empty;
                DisplayName = string.IsNullOrWhiteSpace(ProductString) ? FriendlyName : ProductString;
            }

            public override string ToString() => DisplayName;
        }
    }
}
