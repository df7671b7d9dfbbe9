/*
 * Registers an attached ImageSource property named "Image" that any DependencyObject can carry,
 * defaulting to null. It is read and written through the static GetImage and SetImage accessors,
 * and the static constructor registers it before either accessor can run.
 */
using System.Windows;
using System.Windows.Media;

namespace FC5ModInstaller;

// NavButton

    public class NavButton
    {
        public static readonly DependencyProperty ImageProperty;

        public static ImageSource GetImage(DependencyObject obj)
        {
            return (ImageSource)obj.GetValue(ImageProperty);
        }

        public static void SetImage(DependencyObject obj, ImageSource value)
        {
            obj.SetValue(ImageProperty, value);
        }

        static NavButton()
        {
            FrameworkPropertyMetadata metadata = new FrameworkPropertyMetadata((default(ImageSource)));
            ImageProperty = DependencyProperty.RegisterAttached("Image", typeof(ImageSource), typeof(NavButton), metadata);
        }
    }
