/*
 * Wraps a ComboBox with an icon on the left. Placeholder text and the icon glyph pass straight
 * through to the inner controls, and the inner combo is exposed for direct use.
 */
namespace Gui;

using FlowDirection = Microsoft.UI.Xaml.FlowDirection;
using FontFamily = Microsoft.UI.Xaml.Media.FontFamily;
using TextAlignment = Microsoft.UI.Xaml.TextAlignment;

public sealed partial class IconComboBox : UserControl
{
    public IconComboBox(  ) { this.InitializeComponent( ); }


    public ComboBox ComboBox { get => combo; }


    public string PlaceholderText { get => combo.PlaceholderText; set => combo.PlaceholderText = value; }

    public string IconGlyph { get => leftIcon.Glyph; set => leftIcon.Glyph = value; }
}
