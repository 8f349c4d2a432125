/*
 * Keeps ComboBox behavior but makes WPF apply the theme style keyed by XSecComboBox instead.
 */
using System.Windows;
using System.Windows.Controls;

namespace XSecControls
{
    public class XSecComboBox : ComboBox
    {
        static XSecComboBox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(XSecComboBox), new FrameworkPropertyMetadata(typeof(XSecComboBox)));
        }
    }
}
