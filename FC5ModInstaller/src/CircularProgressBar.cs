using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Animation;

namespace FC5ModInstaller;

// Convert a value to a point on a circle
internal class AngleToPointConverter : IValueConverter {
    /// <summary>
    /// Maps an angle in degrees (0 at the top, increasing clockwise) to a point on a radius-60
    /// circle inside a 120x120 box. For example, 0 gives (60,0), 90 gives (120,60) and 180 gives
    /// (60,120).
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
        double angle = (double)value;
        double radius = 60;
        double angleRadians = angle * (Math.PI / 180); //Convert to radians. PI to get half a circle. 2PI to get full circle. 
        double x = ((Math.Sin(angleRadians) * radius) + radius); //x axis
        // Cos is negated because screen Y grows downward, so angle 0 lands at the top.
        double y = ((-Math.Cos(angleRadians) * radius) + radius); //y axis

        return new Point(x, y);
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
        throw new NotSupportedException();
    }
}

// Convert a double value to IsLarge boolean (Used in Arc Segment)
// isLarge = large draws more than 180deg, small draws less than 180deg
internal class AngleToIsLargeConverter : IValueConverter {
    /// <summary>
    /// An ArcSegment needs IsLargeArc to be true once the sweep passes 180 degrees. Otherwise it
    /// takes the short way round.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
        return (double)value > 180;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
        throw new NotSupportedException();
    }
}

/// <summary>
/// A ProgressBar that shows its Value as an animated angle for a ring arc.
/// </summary>
public class CircularProgressBar : ProgressBar {

    public static readonly DependencyProperty AngleProperty =
            DependencyProperty.Register("Angle", typeof(double), typeof(CircularProgressBar), new PropertyMetadata(0.0));

    /// <summary>
    /// Strokethickness of the background ring
    /// </summary>
    public static readonly DependencyProperty StrokeThicknessProperty =
        DependencyProperty.Register("StrokeThickness", typeof(double), typeof(CircularProgressBar), new PropertyMetadata(10.0));

    public CircularProgressBar() : base() {
        this.ValueChanged += CircularProgressBar_ValueChanged;
    }

    /// <summary>
    /// Each Value change animates Angle from its current value to the new proportion of the circle
    /// over 100 ms.
    /// </summary>
    private void CircularProgressBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
        CircularProgressBar progressBar = sender as CircularProgressBar;

        double from = progressBar.Angle;
        // The scale tops out at 359.999 instead of 360. A full 360 puts the arc's end on its start
        // point, and the arc would draw nothing. Value 50 with Maximum 100 gives about 180.
        double to = e.NewValue / progressBar.Maximum * 359.999;

        DoubleAnimation anim = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(100));
        progressBar.BeginAnimation(AngleProperty, anim);
    }

    public double Angle {
        get { return (double)GetValue(AngleProperty); }
        set { SetValue(AngleProperty, value); }
    }

    public double StrokeThickness {
        get { return (double)GetValue(StrokeThicknessProperty); }
        set { SetValue(StrokeThicknessProperty, value); }
    }
}
