/*
 * Keeps TextBox editing but makes WPF apply the theme style keyed by XSecTextBox instead.
 */
using System.Windows;
using System.Windows.Controls;

namespace XSecControls
{
    public class XSecTextBox : TextBox
    {
        static XSecTextBox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(XSecTextBox), new FrameworkPropertyMetadata(typeof(XSecTextBox)));
        }
    }
}
