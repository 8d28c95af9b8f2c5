// Stand-in for the FontAwesome.WPF library (not served by the package registry): the ImageAwesome
// control with the members the desktop client uses (Icon, Spin), under the library's XAML namespace.
// It draws a plain spinner (an open circle) instead of the icon font's glyph, and turns it when Spin is set.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;

[assembly: XmlnsDefinition("http://schemas.fontawesome.io/icons/", "FontAwesome.WPF")]

namespace FontAwesome.WPF
{
    public enum FontAwesomeIcon
    {
        None,
        Spinner
    }

    public class ImageAwesome : Image
    {
        public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
            nameof(Icon), typeof(FontAwesomeIcon), typeof(ImageAwesome),
            new PropertyMetadata(FontAwesomeIcon.None, (d, e) => ((ImageAwesome)d).Draw()));

        public static readonly DependencyProperty SpinProperty = DependencyProperty.Register(
            nameof(Spin), typeof(bool), typeof(ImageAwesome),
            new PropertyMetadata(false, (d, e) => ((ImageAwesome)d).Turn((bool)e.NewValue)));

        public FontAwesomeIcon Icon
        {
            get { return (FontAwesomeIcon)GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }

        public bool Spin
        {
            get { return (bool)GetValue(SpinProperty); }
            set { SetValue(SpinProperty, value); }
        }

        private void Draw()
        {
            if (Icon == FontAwesomeIcon.None)
            {
                Source = null;
                return;
            }
            var arc = new PathGeometry();
            var figure = new PathFigure { StartPoint = new Point(8, 1) };
            figure.Segments.Add(new ArcSegment(new Point(1, 8), new Size(7, 7), 0, true, SweepDirection.Clockwise, true));
            arc.Figures.Add(figure);
            Source = new DrawingImage(new GeometryDrawing(null, new Pen(Brushes.Gray, 2), arc));
        }

        private void Turn(bool spin)
        {
            RenderTransformOrigin = new Point(0.5, 0.5);
            var rotate = new RotateTransform();
            RenderTransform = rotate;
            if (spin)
                rotate.BeginAnimation(RotateTransform.AngleProperty,
                    new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever });
        }
    }
}
