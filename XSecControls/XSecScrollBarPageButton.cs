/*
 * Keeps RepeatButton behavior, which raises Click repeatedly while held, but applies the theme
 * style keyed by XSecScrollBarPageButton.
 */
using System.Windows;
using System.Windows.Controls.Primitives;

namespace XSecControls
{
    public class XSecScrollBarPageButton : RepeatButton
    {
        static XSecScrollBarPageButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(XSecScrollBarPageButton), new FrameworkPropertyMetadata(typeof(XSecScrollBarPageButton)));
        }
    }
}
