/*
 * Keeps TextBox editing but applies its own theme style keyed by XSecTextBoxForLogView, separate
 * from XSecTextBox's style.
 */
using System.Windows;
using System.Windows.Controls;

namespace XSecControls
{
    public class XSecTextBoxForLogView : TextBox
    {
        static XSecTextBoxForLogView()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(XSecTextBoxForLogView), new FrameworkPropertyMetadata(typeof(XSecTextBoxForLogView)));
        }
    }
}
