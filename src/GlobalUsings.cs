// WinUI namespaces that SeparatedSlider, IconComboBox and StatusBarControl use without a using of their own.
global using Microsoft.UI.Xaml;
global using Microsoft.UI.Xaml.Controls;
global using Microsoft.UI.Xaml.Controls.Primitives;
global using Microsoft.UI.Xaml.Input;
