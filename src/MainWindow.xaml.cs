/*
 * Hosts the main window: it draws its own title bar, sets the window icon, and drives a
 * NavigationView that loads pages into ContentFrame and keeps the menu selection, back button and
 * grid layout in step with the page shown. Camera connection changes and camera errors come in
 * through static events. They are marshalled onto the UI thread, where an error shows an InfoBar
 * that a timer hides again, and a reconnect reloads the current page. Navigation becomes active
 * once the camera panel has loaded, and the static event handlers are removed when the window
 * closes.
 */
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Windows.AppNotifications.Builder;
using Microsoft.Windows.AppNotifications;
using System;
using WinRT;
using WinRT.Interop;
using System.Runtime.InteropServices;
using System.IO;
using Windows.ApplicationModel;
using System.Linq;
using Windows.Storage;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Dispatching;

// To learn more about WinUI, the WinUI project structure,
// and more about our project templates, see: http://aka.ms/winui-project-info.

namespace Gui
{
    public sealed partial class MainWindow : Window
    {
        // Win32 message constants for setting the window icon
        private const uint WM_SETICON = 0x0080;
        /// <summary>
        /// Standard WM_SETICON wParam values: 0 sets the small icon, drawn in the caption, and 1
        /// sets the big icon, used for Alt+Tab and the taskbar.
        /// </summary>
        private static readonly nint ICON_SMALL = nint.Zero;
        private static readonly nint ICON_BIG = (nint)1;

        /// <summary>
        /// Seconds an error stays visible before the InfoBar timer hides it.
        /// </summary>
        private readonly int _errorDuration = 5;
        private readonly DispatcherTimer _infoBarTimer;

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern nint SendMessage(nint hWnd, uint Msg, nint wParam, nint lParam);

        private double NavViewCompactModeThresholdWidth { get { return NavView.CompactModeThresholdWidth; } }

        public MainWindow()
        {
            App.Log("MainWindow::MainWindow()");

            InitializeComponent();

            // Uses the "AppName" resource when it exists and is a string; otherwise the cast gives
            // null and the literal fallback is used.
            Title = Microsoft.UI.Xaml.Application.Current.Resources["AppName"] as string ?? "Norvivik USB Camera Viewer";

            // Extend the app into the TitleBar
            ExtendsContentIntoTitleBar = true;
            // AppTitleBar becomes the draggable caption area that replaces the system title bar
            // hidden by ExtendsContentIntoTitleBar.
            SetTitleBar(AppTitleBar);

            // Set window and titlebar icons
            SetWindowIcon();

            // Register events
            cameraPanel.Connected += Reconnect;
            // Caption button backgrounds must be transparent, or they would paint over the app
            // content that now extends behind them.
            UpdateTitleBarButtonColors();
            // These are static events, so they hold a reference to this window until
            // MainWindow_Closed unsubscribes.
            Camera.CameraConnectionStateChanged += OnCameraConnectionStateChanged;
            UvcLib.CameraError += OnCameraError;

            // Hook into the Closed event to cleanup resources
            this.Closed += MainWindow_Closed;

            // Initialize the timer for InfoBar
            _infoBarTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(_errorDuration) // Duration before hiding the error bar
            };
            _infoBarTimer.Tick += InfoBarTimer_Tick;
        }

        /// <summary>
        /// Sets the window and taskbar icon using the app's Square44x44Logo asset.
        /// WM_SETICON override ensures AppUserModelID grouping doesn't suppress the icon.
        /// </summary>
        private void SetWindowIcon()
        {
            try
            {
                // The raw HWND is needed because WM_SETICON is a Win32 message, not a WinUI API.
                var hwnd = WindowNative.GetWindowHandle(this);
                var iconPath = Path.Combine(Windows.ApplicationModel.Package.Current.InstalledLocation.Path, "Assets", "Square44x44Logo.targetsize-24_altform-unplated.png");

                // A missing asset only logs and returns, so the window keeps its default icon.
                if (!File.Exists(iconPath))
                {
                    App.Log($"SetWindowIcon: icon asset not found at {iconPath}");
                    return;
                }

                // The using declaration disposes the bitmap when the method exits, after GetHicon
                // has already produced its own icon handle.
                using var bitmap = new System.Drawing.Bitmap(iconPath);
                var hIcon = bitmap.GetHicon();

                if (hIcon != nint.Zero)
                {
                    // The same handle is sent as both big and small icon, so the caption and the
                    // taskbar or Alt+Tab show the same image.
                    SendMessage(hwnd, WM_SETICON, ICON_BIG, hIcon);
                    SendMessage(hwnd, WM_SETICON, ICON_SMALL, hIcon);
                }
                else
                {
                    App.Log("SetWindowIcon: GetHicon() returned a null handle");
                }
            }
            catch (Exception ex)
            {
                // Any failure while loading or converting the icon is logged and swallowed, so a
                // bad icon never stops the window from opening.
                App.Log($"SetWindowIcon: failed to set window icon - {ex.Message}");
            }
        }

        // Error Queue Processing Method
        private void OnCameraError(object? sender, string errorMessage)
        {
            // UI elements may only be touched on the UI thread, so the update is queued on this
            // window's dispatcher instead of running on the raising thread.
            DispatcherQueue.TryEnqueue(() =>
            {
                errorInfoBar.Message = errorMessage;
                errorInfoBar.IsOpen = true;

                // Restart the timer to hide the InfoBar after the desired duration
                _infoBarTimer.Stop();
                // Stopping before starting restarts the countdown. With a 5 second duration, an
                // error at t=0 and another at t=3 keep the bar open until t=8, showing the later
                // message.
                _infoBarTimer.Start();
            });
        }

        /// <summary>
        /// Ticks only once per error burst, because it stops itself before closing the bar.
        /// </summary>
        private void InfoBarTimer_Tick(object? sender, object e)
        {
            // Stop the timer
            _infoBarTimer.Stop();

            // Hide the InfoBar
            errorInfoBar.IsOpen = false;
        }

        private void OnCameraConnectionStateChanged(object? sender, bool isConnected)
        {
            App.Log( $"MainWindow camera state event: {(isConnected ? "Connected" : "Disconnected")}", nameof(OnCameraConnectionStateChanged));

            DispatcherQueue.TryEnqueue(() =>
            {
                // Only a connect reloads the page; a disconnect changes nothing here. The page is
                // navigated to again directly, because NavView_Navigate would skip a page type
                // that is already current.
                if (isConnected && ContentFrame.CurrentSourcePageType != null)
                {
                    ContentFrame.Navigate(
                        ContentFrame.CurrentSourcePageType,
                        null,
                        new SuppressNavigationTransitionInfo());
                }
            });
        }

        /// <summary>
        /// Cleanup when the window is closing.
        /// As per Microsoft best practice, static event handlers that are never
        /// unsubscribed cause memory leaks.
        /// Documentation: https://learn.microsoft.com/en-us/dotnet/desktop/winforms/advanced/how-to-subscribe-to-and-unsubscribe-from-events?view=netframeworkdesktop-4.8#the-event-unsubscription-pattern
        /// </summary>
        private void MainWindow_Closed(object sender, WindowEventArgs args)
        {
            // Stopping the timer keeps a pending tick from touching the InfoBar after close.
            _infoBarTimer?.Stop();
            Camera.CameraConnectionStateChanged -= OnCameraConnectionStateChanged;
            UvcLib.CameraError -= OnCameraError;
        }

        void UpdateTitleBarButtonColors()
        {
            // Resolves the AppWindow through HWND to window id, because the caption colours live
            // on AppWindowTitleBar.
            AppWindowTitleBar titleBar = AppWindow.GetFromWindowId(Microsoft.UI.Win32Interop.GetWindowIdFromWindow(WindowNative.GetWindowHandle(this))).TitleBar;
            titleBar.ButtonBackgroundColor = Colors.Transparent;
            titleBar.ButtonInactiveBackgroundColor = Colors.Transparent;
            titleBar.ButtonForegroundColor = Colors.White;
        }

        private void Reconnect(object? sender, EventArgs e)
        {
            App.Log("MainWindow::Reconnect(sender, e)");
            // Calls Frame.Navigate directly to reload the current page type, which
            // NavView_Navigate would refuse as a duplicate.
            ContentFrame.Navigate(ContentFrame.SourcePageType, null, new EntranceNavigationTransitionInfo());
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            NavView_Navigate(typeof(SettingsPage), new EntranceNavigationTransitionInfo());
        }

        private void ContentFrame_NavigationFailed(object sender, Microsoft.UI.Xaml.Navigation.NavigationFailedEventArgs e)
        {
            // A failed navigation is turned into an exception that names the page type, instead of
            // being ignored.
            throw new Exception("Failed to load Page " + e.SourcePageType.FullName);
        }

        private void CameraPanel_Loaded(object sender, EventArgs e)
        {
            // The camera panel gets the shell's combo boxes before any page loads, so pages can
            // rely on them being connected.
            cameraPanel.SetCameraComboBox(cameraSelector.ComboBox);
            cameraPanel.SetFormatComboBox(formatComboBox);
            // The separator is appended after the existing items, so MenuItems[0] below still
            // refers to the first page item.
            NavView.MenuItems.Add(new NavigationViewItemSeparator());

            // Subscribing before the first navigation lets On_Navigated set up the selection, back
            // button and layout for the initial page too.
            ContentFrame.Navigated += On_Navigated;
            NavView.SelectedItem = NavView.MenuItems[0];

            // If selecting MenuItems[0] has already navigated to this page through
            // SelectionChanged, this call does nothing, because the page type is already current.
            NavView_Navigate(typeof(BasicControlsPage), new EntranceNavigationTransitionInfo());
        }

        private void NavView_ItemInvoked(Microsoft.UI.Xaml.Controls.NavigationView sender, Microsoft.UI.Xaml.Controls.NavigationViewItemInvokedEventArgs args)
        {
            if (args.IsSettingsInvoked)
            {
                NavView_Navigate(typeof(SettingsPage), args.RecommendedNavigationTransitionInfo);
            }
            else if (args.InvokedItemContainer is NavigationViewItemBase invokedItem)
            {
                // Clicking the "Gui.File" group item while it is selected opens no page. Instead
                // the selection moves back to the menu item whose Tag matches the page currently
                // shown.
                if (invokedItem.Tag.ToString() == "Gui.File" && NavView.SelectedItem == args.InvokedItem)
                {
                    // Get current page type and select respected item from menu list
                    NavView.SelectedItem = NavView.MenuItems.OfType<NavigationViewItem>().First(i => i.Tag.Equals(ContentFrame.SourcePageType.FullName.ToString()));
                }
                else
                {
                    // Tags hold full type names such as "Gui.BasicControlsPage", which
                    // Type.GetType resolves in this assembly. A name that does not resolve gives
                    // null, and NavView_Navigate ignores it.
                    Type pageType = Type.GetType(invokedItem.Tag.ToString() ?? "");
                    NavView_Navigate(pageType, args.RecommendedNavigationTransitionInfo);
                }
            }
        }

        private void NavView_SelectionChanged(Microsoft.UI.Xaml.Controls.NavigationView sender, Microsoft.UI.Xaml.Controls.NavigationViewSelectionChangedEventArgs args)
        {
            if (args.IsSettingsSelected)
            {
                NavView_Navigate(typeof(SettingsPage), args.RecommendedNavigationTransitionInfo);
            }
            else if (args.SelectedItemContainer is NavigationViewItemBase selectedItem)
            {
                Type pageType = Type.GetType(selectedItem.Tag.ToString() ?? "");
                NavView_Navigate(pageType, args.RecommendedNavigationTransitionInfo);
            }
        }

        private void NavView_Navigate(Type? navPageType, NavigationTransitionInfo transitionInfo)
        {
            // Comparing with the current page type keeps repeated clicks on the selected item from
            // stacking duplicate entries in the back history.
            Type? preNavPageType = ContentFrame.CurrentSourcePageType;

            // Only navigate if the selected page isn't currently loaded.
            if ((navPageType is not null) && !Type.Equals(preNavPageType, navPageType))
            {
                ContentFrame.Navigate(navPageType, null, transitionInfo);
            }
        }

        private void NavView_BackRequested(Microsoft.UI.Xaml.Controls.NavigationView sender, Microsoft.UI.Xaml.Controls.NavigationViewBackRequestedEventArgs args)
        {
            TryGoBack();
        }

        private bool TryGoBack()
        {
            // Returns false without navigating when there is no history, so the back button does
            // nothing.
            if (!ContentFrame.CanGoBack)
                return false;

            // Don't go back if the nav pane is overlaying the content.
            if (NavView.IsPaneOpen)
            {
                // In Compact or Minimal mode an open pane lies over the content, so going back
                // would change a page the user cannot see.
                if (NavView.DisplayMode == NavigationViewDisplayMode.Compact || NavView.DisplayMode == NavigationViewDisplayMode.Minimal)
                    return false;
            }

            ContentFrame.GoBack();

            return true;
        }

        private void On_Navigated(object? sender, Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            // The back button is enabled exactly when the frame has history, updated after every
            // navigation, including GoBack.
            NavView.IsBackEnabled = ContentFrame.CanGoBack;

            if (ContentFrame.SourcePageType == typeof(SettingsPage))
            {
                // SettingsItem is not part of NavView.MenuItems, and doesn't have a Tag.
                NavView.SelectedItem = (NavigationViewItem)NavView.SettingsItem;
                // The side panel holds the frame, so it spans both grid columns and the settings
                // page takes the full width; the settings page hides the camera itself.
                Grid.SetColumn(RightColumn, 0);
                Grid.SetColumnSpan(RightColumn, 2);
            }
            else if (ContentFrame.SourcePageType != null)
            {
                // All other pages go back to the right-hand column only, leaving column 0 to the
                // camera.
                Grid.SetColumn(RightColumn, 1);
                Grid.SetColumnSpan(RightColumn, 1);

                // Select the nav view item that corresponds to the page being navigated to.
                NavView.SelectedItem = NavView.MenuItems.OfType<NavigationViewItem>().First(i => i.Tag.Equals(ContentFrame.SourcePageType.FullName.ToString()));
                // Page headers are cleared, so the NavigationView shows none for menu pages.
                NavView.Header = null;
            }
        }

        private void Item_Collapsed(NavigationView sender, NavigationViewItemCollapsedEventArgs args)
        {
            try
            {
                // When collapsing leaves no selection, this restores the item for the current
                // page. If the page has no menu item, First throws InvalidOperationException,
                // which is caught, and the selection stays as it is.
                NavView.SelectedItem = NavView.MenuItems.OfType<NavigationViewItem>().First(i => i.Tag.Equals(ContentFrame.SourcePageType.FullName.ToString()));
            }
            catch (System.InvalidOperationException)
            {
                // Source type is not registered in MenuItems
            }
        }

        private void Item_Expanding(NavigationView sender, NavigationViewItemExpandingEventArgs args)
        {
            // Pairs with the "Gui.File" check in NavView_ItemInvoked: expanding the group selects
            // it, and a later click on the selected group moves the selection back to the current
            // page.
            if ((string)(args.ExpandingItem as NavigationViewItem).Tag == "Gui.File" &&
                NavView.SelectedItem != args.ExpandingItem)
            {
                // Expand but don't navigate when File gets expanded
                NavView.SelectedItem = args.ExpandingItem;
            }
        }
    }
}
