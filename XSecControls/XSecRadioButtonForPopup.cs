/*
 * Keeps RadioButton group selection but applies its own theme style keyed by
 * XSecRadioButtonForPopup, separate from XSecMenuButton's.
 */
using System.Windows;
using System.Windows.Controls;

namespace XSecControls
{
    public class XSecRadioButtonForPopup : RadioButton
    {
        static XSecRadioButtonForPopup()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(XSecRadioButtonForPopup), new FrameworkPropertyMetadata(typeof(XSecRadioButtonForPopup)));
        }
    }
}
