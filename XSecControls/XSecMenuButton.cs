/*
 * Keeps RadioButton group selection but makes WPF apply the theme style keyed by XSecMenuButton.
 */
using System.Windows;
using System.Windows.Controls;

namespace XSecControls
{
    public class XSecMenuButton : RadioButton
    {
        static XSecMenuButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(XSecMenuButton), new FrameworkPropertyMetadata(typeof(XSecMenuButton)));
        }
    }
}
