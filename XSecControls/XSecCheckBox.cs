/*
 * Keeps CheckBox behavior but makes WPF apply the theme style keyed by XSecCheckBox instead.
 */
using System.Windows;
using System.Windows.Controls;

namespace XSecControls
{
    public class XSecCheckBox : CheckBox
    {
        static XSecCheckBox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(XSecCheckBox), new FrameworkPropertyMetadata(typeof(XSecCheckBox)));
        }
    }
}
