/*
 * Keeps Thumb dragging but makes WPF apply the theme style keyed by XSecScrollBarThumb instead.
 */
using System.Windows;
using System.Windows.Controls.Primitives;

namespace XSecControls
{
    public class XSecScrollBarThumb : Thumb
    {
        static XSecScrollBarThumb()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(XSecScrollBarThumb), new FrameworkPropertyMetadata(typeof(XSecScrollBarThumb)));
        }
    }
}
