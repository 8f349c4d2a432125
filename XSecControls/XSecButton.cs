/*
 * Extends the WPF Button with a Highlight flag and four brushes for disabled, focused and pressed
 * looks, each stored as a dependency property so styles, bindings and triggers can set it. The
 * static constructor points the control at the default style keyed by its own type. The class
 * itself reads none of the new values, so they change appearance only where that style's template
 * uses them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace XSecControls
{
    public class XSecButton : Button
    {
        static XSecButton()
        {
            // Overriding DefaultStyleKey makes WPF look up the theme style keyed by XSecButton
            // rather than Button's; without it the control keeps the plain Button look.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(XSecButton), new FrameworkPropertyMetadata(typeof(XSecButton)));
        }

        /// <summary>
        /// Defaults to false; AffectsRender makes any change invalidate rendering so the new value
        /// gets drawn.
        /// </summary>
        public static readonly DependencyProperty HighlightProperty =
            DependencyProperty.Register(nameof(Highlight),
            typeof(bool), typeof(XSecButton),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

        public bool Highlight
        {
            get { return (bool)GetValue(HighlightProperty); }
            set { SetValue(HighlightProperty, value); }
        }

        public Brush DisabledForeground
        {
            get { return (Brush)GetValue(DisabledForegroundProperty); }
            set { SetValue(DisabledForegroundProperty, value); }
        }

        /// <summary>
        /// The default brush is one instance created at registration and shared by every XSecButton
        /// that leaves the property unset.
        /// </summary>
        public static readonly DependencyProperty DisabledForegroundProperty =
            DependencyProperty.Register(nameof(DisabledForeground),
            typeof(Brush), typeof(XSecButton),
            new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromRgb(0x4b, 0x59, 0x58)), FrameworkPropertyMetadataOptions.AffectsRender));

        public Brush FocusedBackground
        {
            get { return (Brush)GetValue(FocusedBackgroundProperty); }
            set { SetValue(FocusedBackgroundProperty, value); }
        }

        public static readonly DependencyProperty FocusedBackgroundProperty =
            DependencyProperty.Register(nameof(FocusedBackground),
            typeof(Brush), typeof(XSecButton),
            new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromRgb(0x00, 0x83, 0x8f)), FrameworkPropertyMetadataOptions.AffectsRender));


        public Brush PressedBackground
        {
            get { return (Brush)GetValue(PressedBackgroundProperty); }
            set { SetValue(PressedBackgroundProperty, value); }
        }

        public static readonly DependencyProperty PressedBackgroundProperty =
            DependencyProperty.Register(nameof(PressedBackground),
            typeof(Brush), typeof(XSecButton),
            new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromRgb(0x00, 0x68, 0x68)), FrameworkPropertyMetadataOptions.AffectsRender));

        public Brush DisabledBackground
        {
            get { return (Brush)GetValue(DisabledBackgroundProperty); }
            set { SetValue(DisabledBackgroundProperty, value); }
        }

        /// <summary>
        /// Transparent by default, so this brush paints nothing until a value is set.
        /// </summary>
        public static readonly DependencyProperty DisabledBackgroundProperty =
            DependencyProperty.Register(nameof(DisabledBackground),
            typeof(Brush), typeof(XSecButton),
            new FrameworkPropertyMetadata(Brushes.Transparent, FrameworkPropertyMetadataOptions.AffectsRender));
    }
}
