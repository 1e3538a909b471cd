/*
 * Pairs a slider with an editable text box that shows the slider's value as a rounded integer, and
 * keeps the two in step both ways. When the slider moves, the box is updated and ValueChanged is
 * re-raised to outside listeners. Text committed by Enter or by losing focus is parsed, clamped to
 * the slider's range and written back. The box is then rewritten from the value the slider
 * actually kept. The other properties forward to the inner slider, icon, image, header text or
 * divider.
 */
namespace Gui;

using FlowDirection = Microsoft.UI.Xaml.FlowDirection;
using FontFamily = Microsoft.UI.Xaml.Media.FontFamily;
using TextAlignment = Microsoft.UI.Xaml.TextAlignment;

public sealed partial class SeparatedSlider : UserControl
{
    // Event
    public event RangeBaseValueChangedEventHandler? ValueChanged;


    private void Slider_ValueChanged( object sender, RangeBaseValueChangedEventArgs e ) {
        UpdateValueBox( e.NewValue );
        ValueChanged?.Invoke( sender, e );
    }

    private void UpdateValueBox( double value ) {
        // Math.Round defaults to rounding halves to even, so 2.5 shows as "2" and 3.5 as "4".
        string newText = ( (int)Math.Round( value ) ).ToString( );
        // Writes only when the text differs, so repeated slider updates leave an unchanged box
        // untouched.
        if ( this.valueBox.Text != newText )
            this.valueBox.Text = newText;
    }

    private void ValueBox_LostFocus( object sender, RoutedEventArgs e ) {
        ApplyValueBoxToSlider( );
    }

    private void ValueBox_KeyDown( object sender, KeyRoutedEventArgs e ) {
        if ( e.Key == Windows.System.VirtualKey.Enter ) {
            ApplyValueBoxToSlider( );
            e.Handled = true;
        }
    }

    private void ApplyValueBoxToSlider( ) {
        // Unparsable text, including an empty box, is discarded by restoring the box from the
        // slider.
        if ( !double.TryParse( this.valueBox.Text, out double parsed ) ) {
            UpdateValueBox( this.slider.Value ); // reset to current
            return;
        }

        // With a range of 0–100, typing 150 sets 100 and typing -5 sets 0. The box is then
        // refreshed from the slider rather than from parsed, in case the stored value differs from
        // the one written.
        parsed = Math.Clamp( parsed, this.slider.Minimum, this.slider.Maximum );
        this.slider.Value = parsed;
        UpdateValueBox( this.slider.Value );
    }


    public double Value {
        get => this.slider.Value;
        // Refreshes the box from the value the slider kept, not from the assigned value.
        set { this.slider.Value = value; UpdateValueBox( this.slider.Value ); }
    }

    public double Minimum {
        get => this.slider.Minimum;
        set => this.slider.Minimum = value;
    }

    public double Maximum {
        get => this.slider.Maximum;
        set => this.slider.Maximum = value;
    }

    public FontFamily FontFamily {
        get => this.icon.FontFamily;
        set => this.icon.FontFamily = value;
    }

    public string Glyph {
        get => this.icon.Glyph;
        // Assigning a glyph reveals the icon, and nothing here hides it again. Source does the
        // same for the image.
        set { this.icon.Glyph = value; this.icon.Visibility = Visibility.Visible; }
    }

    public Uri Source {
        get => this.imageIcon.UriSource;
        set { this.imageIcon.UriSource = value; this.imageIcon.Visibility = Visibility.Visible; }
    }

    public string Header {
        get => this.text.Text;
        set => this.text.Text = value;
    }

    public double StepFrequency {
        get => this.slider.StepFrequency;
        set => this.slider.StepFrequency = value;
    }

    public bool Divider {
        get => this.divider.Visibility == Visibility.Visible;
        set => this.divider.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    public bool IsEnabled {
        get => this.slider.IsEnabled;
        set => this.slider.IsEnabled = value;
    }

    public SeparatedSlider( ) {
        this.InitializeComponent( );
    }
}
