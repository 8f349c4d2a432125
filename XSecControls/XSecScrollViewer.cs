/*
 * Scroll viewer that adds a thumb brush per instance as a dependency property, keeping
 * ScrollViewer's behaviour and drawing its look from the theme style keyed by its own type.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace XSecControls
{
    public class XSecScrollViewer : ScrollViewer
    {
        static XSecScrollViewer()
        {
            // Uses the theme style keyed by this type, not ScrollViewer's.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(XSecScrollViewer), new FrameworkPropertyMetadata(typeof(XSecScrollViewer)));
        }

        public Brush ScrollBarThumbColor
        {
            // The value may come from a style, binding or the default, not only a local set.
            get { return (Brush)GetValue(ScrollBarThumbColorProperty); }
            set { SetValue(ScrollBarThumbColorProperty, value); }
        }

        /// <summary>
        /// The default grey brush is one instance shared by every viewer that leaves this property
        /// unset.
        /// </summary>
        public static readonly DependencyProperty ScrollBarThumbColorProperty =
            DependencyProperty.Register(nameof(ScrollBarThumbColor),
            typeof(Brush), typeof(XSecScrollViewer),
            new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromRgb(102, 102, 102)), FrameworkPropertyMetadataOptions.AffectsRender));
    }
}
