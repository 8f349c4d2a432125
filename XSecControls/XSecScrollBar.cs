/*
 * Keeps ScrollBar behavior, switches to the theme style keyed by XSecScrollBar, and adds a
 * ThumbColor brush as a dependency property that styles and bindings can set. The class itself
 * never reads it.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace XSecControls
{
    public class XSecScrollBar : ScrollBar
    {
        static XSecScrollBar()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(XSecScrollBar), new FrameworkPropertyMetadata(typeof(XSecScrollBar)));
        }

        public Brush ThumbColor
        {
            get { return (Brush)GetValue(ThumbColorProperty); }
            set { SetValue(ThumbColorProperty, value); }
        }

        /// <summary>
        /// The default brush is one instance shared by every bar that leaves the property unset;
        /// AffectsRender redraws the bar whenever the value changes.
        /// </summary>
        public static readonly DependencyProperty ThumbColorProperty =
            DependencyProperty.Register(nameof(ThumbColor),
            typeof(Brush), typeof(XSecScrollBar),
            new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromRgb(102, 102, 102)), FrameworkPropertyMetadataOptions.AffectsRender));
    }
}
