/*
 * Keeps ToggleButton checked-state switching but makes WPF apply the theme style keyed by
 * XSecToggleButton instead.
 */
using System.Windows;
using System.Windows.Controls.Primitives;

namespace XSecControls
{
    public class XSecToggleButton : ToggleButton
    {
        static XSecToggleButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(XSecToggleButton), new FrameworkPropertyMetadata(typeof(XSecToggleButton)));
        }
    }
}
