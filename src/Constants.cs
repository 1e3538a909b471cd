/*
 * Holds fixed names and two string builders for log text. The page name and value names supply the
 * pieces, and Invocation and ParamResult join them.
 */
namespace Gui
{
    /// <summary>
    /// Names and message builders for App.Log, in the form the pages write by hand:
    /// "Page::Method()", with the constructor logged under the page's own name.
    /// </summary>
    public static class Constants
    {
        public static class App
        {
            public static class Method
            {
                /// <summary>
                /// Only the Ctor marker is swapped for the identity. For example,
                /// ("ExtraControlsPage", ".ctor") gives "ExtraControlsPage::ExtraControlsPage()",
                /// and any other method gives "ExtraControlsPage::MirrorButton_Loaded()".
                /// </summary>
                public static string Invocation(string identity, string method) =>
                    $"{identity}::{(method == MethodNames.Ctor ? identity : method)}()";

                /// <summary>
                /// ("MirrorButton_Toggled", "IsOn", true) gives "MirrorButton_Toggled: IsOn =
                /// True". A null value leaves nothing after "= ".
                /// </summary>
                public static string ParamResult(string method, string resultText, object value) =>
                    $"{method}: {resultText} = {value}";
            }
        }

        public static class MethodNames
        {
            public const string Ctor = ".ctor";
        }

        public static class ExtraControlsPage
        {
            /// <summary>
            /// nameof yields only the simple type name "ExtraControlsPage", without the Gui
            /// namespace.
            /// </summary>
            public const string FormattedIdentity = nameof(Gui.ExtraControlsPage);

            public static class ValueName
            {
                public const string MirrorButtonLoaded = "MirrorButton_Loaded";
                public const string MirrorButtonToggled = "MirrorButton_Toggled";
                public const string IsOnResultText = "IsOn";
                public const string BrowseStorageComboLoaded = "BrowseStorageCombo_Loaded";
                public const string BrowseStorageComboSelectionChanged = "BrowseStorageCombo_SelectionChanged";
            }
        }
    }
}
