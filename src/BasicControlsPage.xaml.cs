/*
 * Binds each camera control on this page to a property of UvcLib, in both directions. When a
 * slider or combo box loads, its handler reads the current camera value into the control while
 * AreCameraControlsLocked is set. The flag stops the change events raised by that assignment from
 * writing the same value back to the camera. Once loading ends, each ValueChanged or
 * SelectionChanged handler forwards the user's new value straight to UvcLib. White balance uses
 * two combo boxes: a mode choice, and a temperature choice that is shown only in manual mode.
 */
namespace Gui
{
    using Microsoft.UI.Xaml;
    using Microsoft.UI.Xaml.Controls;
    using Microsoft.UI.Xaml.Navigation;

    public sealed partial class BasicControlsPage : Page
    {
        /// <summary>
        /// Item positions in whiteBalanceModeCombo: the first item means automatic white balance
        /// and the second means manual.
        /// </summary>
        private const int Automatic = 0;
        private const int Manual = 1;
        /// <summary>
        /// Item positions in whiteBalanceManualCombo, which match the temperature codes UvcLib
        /// uses, so an index can be stored as a temperature without conversion.
        /// </summary>
        private const int Warm = 0;
        private const int Neutral = 1;
        private const int Cool = 2;

        public BasicControlsPage()
        {
            // The ".ctor" caller tag is turned into "Constructor" by App.Log.
            App.Log($"{nameof(BasicControlsPage)}::{nameof(BasicControlsPage)}()", ".ctor");
            this.InitializeComponent();
        }

        /// <summary>
        /// It starts out true, so change events raised while the controls are being built are
        /// ignored. Each Loaded handler sets it because assigning slider.Value raises ValueChanged,
        /// which would otherwise send the value just read back to the camera.
        /// </summary>
        private bool AreCameraControlsLocked = true;    // This will get set to false at the end of each slider's Slider_Loaded function
                                                        // that corresponds to a value set off of this function
        private void BrightnessSlider_Loaded(object sender, RoutedEventArgs e)
        {
            AreCameraControlsLocked = true;
            if (sender is SeparatedSlider slider)
            {
                slider.Value = UvcLib.Brightness;
                // The lock is released on both branches, so a sender of some other type does not
                // leave every control ignoring user input.
                AreCameraControlsLocked = false;
            }
            else
            {
                AreCameraControlsLocked = false;
            }
        }
        private void BrightnessSlider_ValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            if (!AreCameraControlsLocked)
            {
                // The slider's double is passed to UvcLib unchanged; any conversion to the
                // camera's own units happens there.
                UvcLib.Brightness = e.NewValue;
            }
        }
        private void ContrastSlider_Loaded(object sender, RoutedEventArgs e)
        {
            AreCameraControlsLocked = true;
            if (sender is SeparatedSlider slider)
            {
                slider.Value = UvcLib.Contrast;
                AreCameraControlsLocked = false;
            }
            else
            {
                AreCameraControlsLocked = false;
            }
        }
        private void ContrastSlider_ValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            if (!AreCameraControlsLocked)
            {
                UvcLib.Contrast = e.NewValue;
            }
        }
        private void HueSlider_Loaded(object sender, RoutedEventArgs e)
        {
            AreCameraControlsLocked = true;
            (sender as SeparatedSlider).Value = UvcLib.Hue;
            AreCameraControlsLocked = false;
        }
        private void HueSlider_ValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            if (!AreCameraControlsLocked)
            {
                UvcLib.Hue = e.NewValue;
            }
        }
        private void GainSlider_Loaded(object sender, RoutedEventArgs e)
        {
            AreCameraControlsLocked = true;
            if (sender is SeparatedSlider slider)
            {
                slider.Value = UvcLib.Gain;
                AreCameraControlsLocked = false;
            }
            else
            {
                AreCameraControlsLocked = false;
            }
        }
        private void GainSlider_ValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            if (!AreCameraControlsLocked)
            {
                UvcLib.Gain = e.NewValue;
            }
        }
        private void SaturationSlider_Loaded(object sender, RoutedEventArgs e)
        {
            AreCameraControlsLocked = true;
            if (sender is SeparatedSlider slider)
            {
                slider.Value = UvcLib.Saturation;
                AreCameraControlsLocked = false;
            }
            else
            {
                AreCameraControlsLocked = false;
            }
        }
        private void SaturationSlider_ValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            if (!AreCameraControlsLocked)
            {
                UvcLib.Saturation = e.NewValue;
            }
        }
        private void SharpnessSlider_Loaded(object sender, RoutedEventArgs e)
        {
            AreCameraControlsLocked = true;
            if (sender is SeparatedSlider slider)
            {
                slider.Value = UvcLib.Sharpness;
                AreCameraControlsLocked = false;
            }
            else
            {
                AreCameraControlsLocked = false;
            }
        }
        private void SharpnessSlider_ValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            if (!AreCameraControlsLocked)
            {
                UvcLib.Sharpness = e.NewValue;
            }
        }
        private void WhiteBalanceModeCombo_Loaded(object sender, RoutedEventArgs e)
        {
            AreCameraControlsLocked = true;
            // The manual temperature box is shown only when the camera is in manual mode, so its
            // visibility follows the mode read here.
            if (UvcLib.IsWhiteBalanceAutomatic)
            {
                whiteBalanceModeCombo.SelectedIndex = Automatic;
                whiteBalanceManualCombo.Visibility = Visibility.Collapsed;
            }
            else
            {
                whiteBalanceModeCombo.SelectedIndex = Manual;
                whiteBalanceManualCombo.Visibility = Visibility.Visible;
            }
            AreCameraControlsLocked = false;
        }
        private void WhiteBalanceModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!AreCameraControlsLocked)
            {
                // SelectedIndex is -1 when nothing is selected, and that case is skipped so no
                // camera setting is changed.
                if (sender is ComboBox comboBox && comboBox.SelectedIndex >= 0)
                {
                    // Index 0 means automatic; any other valid index, which in practice is 1,
                    // switches the camera to manual.
                    bool isAutomatic = comboBox.SelectedIndex == Automatic;

                    // The camera mode is updated before the temperature box is shown, so a
                    // temperature the user picks next is applied in manual mode.
                    UvcLib.IsWhiteBalanceAutomatic = isAutomatic;

                    // hides or shows the choice box for the manual temperatures
                    whiteBalanceManualCombo.Visibility = isAutomatic ? Visibility.Collapsed : Visibility.Visible;

                }
            }
        }

        private void WhiteBalanceManualCombo_Loaded(object sender, RoutedEventArgs e)
        {
            AreCameraControlsLocked = true;
            // Known codes 0, 1 and 2 select the matching item. Any other code selects Neutral, so
            // a camera reporting 5 shows index 1 instead of an empty choice.
            switch (UvcLib.WhiteBalanceTemperature)
            {
                case 0:
                    whiteBalanceManualCombo.SelectedIndex = Warm;
                    break;
                case 1:
                    whiteBalanceManualCombo.SelectedIndex = Neutral;
                    break;
                case 2:
                    whiteBalanceManualCombo.SelectedIndex = Cool;
                    break;
                default:
                    whiteBalanceManualCombo.SelectedIndex = Neutral;
                    break;
            }
            // The lock is released only after SelectedIndex is set, so that assignment does not
            // write the temperature back.
            AreCameraControlsLocked = false;
        }
        private void WhiteBalanceManualCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!AreCameraControlsLocked)
            {
                if (sender is ComboBox comboBox && comboBox.SelectedIndex >= 0)
                {
                    // The selected index is sent as the temperature code: Warm sends 0, Neutral
                    // sends 1 and Cool sends 2.
                    UvcLib.WhiteBalanceTemperature = comboBox.SelectedIndex;
                }
            }
        }
        private void BacklightCompensationSlider_Loaded(object sender, RoutedEventArgs e)
        {
            // Only this Loaded handler writes a log entry, tagged with its own name as the caller.
            App.Log($"{nameof(BasicControlsPage)}::{nameof(BacklightCompensationSlider_Loaded)}(sender, e)", nameof(BacklightCompensationSlider_Loaded));
            this.AreCameraControlsLocked = true;
            if (sender is SeparatedSlider slider)
            {
                slider.Value = UvcLib.BacklightCompensation;
                AreCameraControlsLocked = false;
            }
            else
            {
                AreCameraControlsLocked = false;
            }
        }

        private void BacklightCompensationSlider_ValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            if (!AreCameraControlsLocked)
            {
                UvcLib.BacklightCompensation = e.NewValue;
            }
        }
    }
}
