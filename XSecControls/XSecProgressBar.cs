/*
 * Keeps ProgressBar behavior but makes WPF apply the theme style keyed by XSecProgressBar instead.
 */
using System.Windows;
using System.Windows.Controls;

namespace XSecControls
{
    public class XSecProgressBar : ProgressBar
    {
        static XSecProgressBar()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(XSecProgressBar), new FrameworkPropertyMetadata(typeof(XSecProgressBar)));
        }
    }
}
