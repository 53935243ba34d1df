/*
 * Draws a ProgressBar entirely in OnRender. The layers are, in order: the background, a selection
 * band between SelectionStart and SelectionEnd, the filled value bar from Minimum to Value, and
 * the border on top. GetNormalizedRange turns both bands into fractions of the inner width; it
 * clamps to Minimum..Maximum and orders the endpoints, so any pair of doubles gives a drawable
 * band. Every property that changes the drawing carries AffectsRender, including the inherited
 * ones re-registered in the static constructor, so a change reruns OnRender.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Tools.CQ.LI.Controls
{
    public class RangeProgressBar : ProgressBar
    {
        /// <summary>
        /// Selection endpoints use the same units as Minimum and Maximum, not fractions, and may be
        /// given in either order.
        /// </summary>
        public static readonly DependencyProperty SelectionStartProperty =
            DependencyProperty.Register(
                nameof(SelectionStart),
                typeof(double),
                typeof(RangeProgressBar),
                new FrameworkPropertyMetadata(
                    0d,
                    FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty SelectionEndProperty =
            DependencyProperty.Register(
                nameof(SelectionEnd),
                typeof(double),
                typeof(RangeProgressBar),
                new FrameworkPropertyMetadata(
                    0d,
                    FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// This default brush is created once in the metadata and shared by every instance that
        /// does not set its own.
        /// </summary>
        public static readonly DependencyProperty SelectionRangeBrushProperty =
            DependencyProperty.Register(
                nameof(SelectionRangeBrush),
                typeof(Brush),
                typeof(RangeProgressBar),
                new FrameworkPropertyMetadata(
                    new SolidColorBrush(Color.FromArgb(120, 33, 150, 243)),
                    FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Overrides the defaults of the inherited range and appearance properties and adds
        /// AffectsRender to them, because OnRender is where this control does all its drawing.
        /// </summary>
        static RangeProgressBar()
        {
            // Makes WPF look up a default style keyed by RangeProgressBar instead of the
            // ProgressBar one.
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(RangeProgressBar),
                new FrameworkPropertyMetadata(typeof(RangeProgressBar)));

            MinimumProperty.OverrideMetadata(
                typeof(RangeProgressBar),
                new FrameworkPropertyMetadata(
                    0d,
                    FrameworkPropertyMetadataOptions.AffectsRender));

            MaximumProperty.OverrideMetadata(
                typeof(RangeProgressBar),
                new FrameworkPropertyMetadata(
                    100d,
                    FrameworkPropertyMetadataOptions.AffectsRender));

            ValueProperty.OverrideMetadata(
                typeof(RangeProgressBar),
                new FrameworkPropertyMetadata(
                    0d,
                    FrameworkPropertyMetadataOptions.AffectsRender));

            BackgroundProperty.OverrideMetadata(
                typeof(RangeProgressBar),
                new FrameworkPropertyMetadata(
                    Brushes.LightGray,
                    FrameworkPropertyMetadataOptions.AffectsRender));

            ForegroundProperty.OverrideMetadata(
                typeof(RangeProgressBar),
                new FrameworkPropertyMetadata(
                    Brushes.DodgerBlue,
                    FrameworkPropertyMetadataOptions.AffectsRender));

            BorderBrushProperty.OverrideMetadata(
                typeof(RangeProgressBar),
                new FrameworkPropertyMetadata(
                    Brushes.Transparent,
                    FrameworkPropertyMetadataOptions.AffectsRender));

            BorderThicknessProperty.OverrideMetadata(
                typeof(RangeProgressBar),
                new FrameworkPropertyMetadata(
                    new Thickness(0),
                    FrameworkPropertyMetadataOptions.AffectsRender));
        }

        public double SelectionStart
        {
            get => (double)GetValue(SelectionStartProperty);
            set => SetValue(SelectionStartProperty, value);
        }

        public double SelectionEnd
        {
            get => (double)GetValue(SelectionEndProperty);
            set => SetValue(SelectionEndProperty, value);
        }

        public Brush SelectionRangeBrush
        {
            get => (Brush)GetValue(SelectionRangeBrushProperty);
            set => SetValue(SelectionRangeBrushProperty, value);
        }

        protected override void OnRender(DrawingContext dc)
        {
            // The base call runs first, so anything it draws lies beneath the layers drawn here.
            base.OnRender(dc);

            Rect fullRect = new Rect(0, 0, ActualWidth, ActualHeight);

            // A control that has not been laid out yet, or has zero size, draws nothing at all.
            if (fullRect.IsEmpty || fullRect.Width <= 0 || fullRect.Height <= 0)
            {
                return;
            }

            Thickness borderThickness = BorderThickness;
            Brush borderBrush = BorderBrush;

            // The border is drawn only when there is a brush and at least one side is greater than
            // zero; negative sides do not count.
            bool drawBorder =
                borderBrush != null &&
                (borderThickness.Left > 0 ||
                 borderThickness.Top > 0 ||
                 borderThickness.Right > 0 ||
                 borderThickness.Bottom > 0);

            if (Background != null)
            {
                dc.DrawRectangle(Background, null, fullRect);
            }

            // The bands are laid inside the border. For example, a 200x20 control with thickness 2
            // on every side gives an inner rect at (2,2) of size 196x16. Math.Max keeps the size
            // from going negative when the borders are wider than the control.
            Rect innerRect = new Rect(
                borderThickness.Left,
                borderThickness.Top,
                Math.Max(0, fullRect.Width - borderThickness.Left - borderThickness.Right),
                Math.Max(0, fullRect.Height - borderThickness.Top - borderThickness.Bottom));

            // When the borders use up all the space, only the background and the border are drawn.
            if (innerRect.Width <= 0 || innerRect.Height <= 0)
            {
                if (drawBorder)
                {
                    dc.DrawRectangle(
                        null,
                        CreatePen(borderBrush, borderThickness),
                        fullRect);
                }

                return;
            }

            // Order matters here: the value bar is painted after the selection, so where the two
            // overlap an opaque Foreground hides the selection band.
            DrawSelectionRange(dc, innerRect);
            DrawValueRange(dc, innerRect);

            if (drawBorder)
            {
                // The border is stroked last, over fullRect, so it covers the band edges. A WPF
                // pen is centred on the rectangle edge, so half its width falls outside the
                // control's bounds.
                dc.DrawRectangle(
                    null,
                    CreatePen(borderBrush, borderThickness),
                    fullRect);
            }
        }

        private void DrawSelectionRange(DrawingContext dc, Rect innerRect)
        {
            if (SelectionRangeBrush == null)
            {
                return;
            }

            (double offset, double width) selection =
                GetNormalizedRange(SelectionStart, SelectionEnd);

            if (selection.width <= 0)
            {
                return;
            }

            // Example: with Minimum 0, Maximum 100, a selection of 20 to 50, and a 196-wide inner
            // rect at X 2, the band starts at 2 + 0.2*196 = 41.2 and is 0.3*196 = 58.8 wide.
            Rect selectionRect = new Rect(
                innerRect.X + selection.offset * innerRect.Width,
                innerRect.Y,
                selection.width * innerRect.Width,
                innerRect.Height);

            dc.DrawRectangle(
                SelectionRangeBrush,
                null,
                selectionRect);
        }

        private void DrawValueRange(DrawingContext dc, Rect innerRect)
        {
            if (Foreground == null)
            {
                return;
            }

            (double offset, double width) valueRange =
                GetNormalizedRange(Minimum, Value);

            if (valueRange.width <= 0)
            {
                return;
            }

            // Only the width is used. The start passed in is Minimum, which always normalizes to
            // offset 0, so the bar is anchored at the left inner edge.
            Rect valueRect = new Rect(
                innerRect.X,
                innerRect.Y,
                valueRange.width * innerRect.Width,
                innerRect.Height);

            dc.DrawRectangle(
                Foreground,
                null,
                valueRect);
        }

        /// <summary>
        /// Returns (offset, width) as fractions of Maximum - Minimum. After clamping, both values
        /// lie between 0 and 1, and their sum is at most 1.
        /// </summary>
        private (double offset, double width) GetNormalizedRange(
            double startValue,
            double endValue)
        {
            double minimum = Minimum;
            double maximum = Maximum;
            double range = maximum - minimum;

            // NaN and infinite endpoints are treated as Minimum, which collapses that end of the
            // band onto the start of the scale.
            if (double.IsNaN(startValue) || double.IsInfinity(startValue))
            {
                startValue = minimum;
            }

            if (double.IsNaN(endValue) || double.IsInfinity(endValue))
            {
                endValue = minimum;
            }

            // A scale whose Maximum is not above Minimum gives an empty range, and nothing is
            // drawn for it.
            if (range <= 0)
            {
                return (0, 0);
            }

            double clampedStart = Clamp(startValue, minimum, maximum);
            double clampedEnd = Clamp(endValue, minimum, maximum);

            // Swapping lets SelectionEnd be below SelectionStart. For example, 80 and 30 on a
            // 0..100 scale give offset 0.3 and width 0.5.
            if (clampedEnd < clampedStart)
            {
                double temp = clampedEnd;
                clampedEnd = clampedStart;
                clampedStart = temp;
            }

            double offset = (clampedStart - minimum) / range;
            double width = (clampedEnd - clampedStart) / range;

            return (offset, width);
        }

        /// <summary>
        /// Inclusive clamp: values equal to either bound are returned unchanged.
        /// </summary>
        private static double Clamp(double value, double minimum, double maximum)
        {
            if (value < minimum)
            {
                return minimum;
            }

            if (value > maximum)
            {
                return maximum;
            }

            return value;
        }

        /// <summary>
        /// A WPF pen has a single thickness, so the thickest side is used for the whole outline.
        /// Thickness(1,4,1,1) gives a pen 4 wide on every side.
        /// </summary>
        private static Pen CreatePen(Brush brush, Thickness thickness)
        {
            double penThickness = Math.Max(
                Math.Max(thickness.Left, thickness.Right),
                Math.Max(thickness.Top, thickness.Bottom));

            Pen pen = new Pen(brush, penThickness);
            // Freezing makes the pen immutable, so WPF does not need to track changes to it.
            pen.Freeze();

            return pen;
        }
    }
}
