namespace FC6ModInstaller;

public class MarqueeConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        var src = System.Convert.ToDouble(value);
        // Returns zero up to a width of 509; from 510 the offset is 490 minus the width, e.g. 600
        // gives -110.
        return src < 510 ? 0 : -src + 490;
    }

    public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        return -System.Convert.ToDouble(value);
    }
}

public class MarqueeConverterSelectButton : System.Windows.Data.IValueConverter
{
    public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        var src = System.Convert.ToDouble(value);
        // Returns zero below 530; from there the offset is 530 minus the width, e.g. 600 gives
        // -70.
        return src < 530 ? 0 : -src + 530;
    }

    public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        return -System.Convert.ToDouble(value);
    }
}

public class MarqueeConverterDependencyButton : System.Windows.Data.IValueConverter
{
    public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        var src = System.Convert.ToDouble(value);
        // Returns zero below 610; from there the offset is 610 minus the width, e.g. 700 gives
        // -90.
        return src < 610 ? 0 : -src + 610;
    }

    public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        return -System.Convert.ToDouble(value);
    }
}

internal class AngleToPointConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // The value must be a boxed double; any other type makes this cast throw.
        var angle = (double)value;
        var radius = 60.0;
        var angleInRadians = angle * (System.Math.PI / 180);
        // Zero degrees maps to the top centre of a 120 by 120 box, e.g. 90 gives (120, 60), and
        // angles run clockwise.
        var x = System.Math.Sin(angleInRadians) * radius + radius;
        var y = -System.Math.Cos(angleInRadians) * radius + radius;
        return new System.Windows.Point(x, y);
    }

    public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new System.NotImplementedException();
    }
}

internal class AngleToIsLargeConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Above 180 degrees the arc has to be drawn as the large arc of the circle.
        return (double)value > 180;
    }

    public object ConvertBack(object value, System.Type targetTypes, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new System.NotImplementedException();
    }
}

public class CircularProgressBar : System.Windows.Controls.ProgressBar
{
    public CircularProgressBar()
    {
        ValueChanged += CircularProgressBar_ValueChanged;
    }

    private void CircularProgressBar_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
    {
        var progressBar = sender as CircularProgressBar;
        var oldAngle = progressBar.Angle;
        // The factor 359.999 keeps a full bar just below 360, since a start point equal to the end
        // point would draw no arc; 50 of 100 gives about 180.
        var newAngle = (e.NewValue / progressBar.Maximum) * 359.999;
        // The animation starts from the current angle so a new value moves on from where the last
        // one stopped.
        var animation = new System.Windows.Media.Animation.DoubleAnimation(oldAngle, newAngle, System.TimeSpan.FromMilliseconds(100));
        progressBar.BeginAnimation(CircularProgressBar.AngleProperty, animation);
    }

    public static readonly System.Windows.DependencyProperty AngleProperty = System.Windows.DependencyProperty.Register("Angle", typeof(double), typeof(CircularProgressBar), new System.Windows.PropertyMetadata(0.0));

    public double Angle
    {
        get => (double)GetValue(AngleProperty);
        set => SetValue(AngleProperty, value);
    }

    public static readonly System.Windows.DependencyProperty StrokeThicknessProperty = System.Windows.DependencyProperty.Register("StrokeThickness", typeof(double), typeof(CircularProgressBar), new System.Windows.PropertyMetadata(10.0));

    public double StrokeThickness
    {
        get => (double)GetValue(StrokeThicknessProperty);
        set => SetValue(StrokeThicknessProperty, value);
    }
}

public class NavButton
{
    /// <summary>
    /// Attached property, so any element can carry an image for a button template to show.
    /// </summary>
    public static readonly System.Windows.DependencyProperty ImageProperty =
          System.Windows.DependencyProperty.RegisterAttached("Image", typeof(System.Windows.Media.ImageSource), typeof(NavButton), new System.Windows.FrameworkPropertyMetadata(null));
    public static System.Windows.Media.ImageSource GetImage(System.Windows.DependencyObject obj)
    {
        return (System.Windows.Media.ImageSource)obj.GetValue(NavButton.ImageProperty);
    }

    public static void SetImage(System.Windows.DependencyObject obj, System.Windows.Media.ImageSource value)
    {
        obj.SetValue(NavButton.ImageProperty, value);
    }
}
