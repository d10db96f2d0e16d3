/*
 * A ScrollViewer subclass that takes over the vertical scroll bar's up and down buttons once its
 * template is applied. A click scrolls by ScrollStep through a clock-driven animation. Holding a
 * button runs a timer that moves the offset at AutoScrollSpeed units per second until release or
 * mouse leave. The timer and _autoScrollDirection are shared by StartAutoScroll, the tick handler
 * and StopAutoScroll. OnApplyTemplate must run first, because it creates the timer and wires every
 * handler. ScrollChanged and Loaded refresh each button's enabled state and brush and the track
 * background.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Plugin.App.Wpf.Resources
{
    public class ScrollViewerExt : ScrollViewer
    {
        /// <summary>
        /// Distance moved by one button click, in the ScrollViewer's offset units; the default is
        /// 60.
        /// </summary>
        public static readonly DependencyProperty ScrollStepProperty =
            DependencyProperty.Register(nameof(ScrollStep), typeof(double), typeof(ScrollViewerExt),
                new PropertyMetadata(60.0));

        public static readonly DependencyProperty AnimationDurationProperty =
            DependencyProperty.Register(nameof(AnimationDuration), typeof(TimeSpan), typeof(ScrollViewerExt),
                new PropertyMetadata(TimeSpan.FromMilliseconds(200)));

        /// <summary>
        /// Offset units per second while a button is held; at the default 200 with the 9 ms timer,
        /// each tick moves 200 × 0.009 = 1.8 units.
        /// </summary>
        public static readonly DependencyProperty AutoScrollSpeedProperty =
            DependencyProperty.Register(nameof(AutoScrollSpeed), typeof(double), typeof(ScrollViewerExt),
                new PropertyMetadata(200.0));

        public static readonly DependencyProperty ActiveScrollButtonBrushProperty =
            DependencyProperty.Register(nameof(ActiveScrollButtonBrush), typeof(Brush), typeof(ScrollViewerExt),
                new PropertyMetadata(Brushes.White));

        public static readonly DependencyProperty InactiveScrollButtonBrushProperty =
            DependencyProperty.Register(nameof(InactiveScrollButtonBrush), typeof(Brush), typeof(ScrollViewerExt),
                new PropertyMetadata(new SolidColorBrush((Color)ColorConverter.ConvertFromString("#363636"))));

        /// <summary>
        /// Shown on the track border only when the content cannot scroll in either direction; see
        /// UpdateButtonStates.
        /// </summary>
        public static readonly DependencyProperty TrackBackgroundBrushProperty =
            DependencyProperty.Register(nameof(TrackBackgroundBrush), typeof(Brush), typeof(ScrollViewerExt),
                new PropertyMetadata(new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4A4A4A"))));

        /// <summary>
        /// Has no CLR wrapper and its animated value is never read; it only gives AnimateStep's
        /// clock a property to run on, while the real offset is set from the clock's progress.
        /// </summary>
        public static readonly DependencyProperty DummyOffsetProperty =
            DependencyProperty.Register("DummyOffset", typeof(double), typeof(ScrollViewerExt),
                new PropertyMetadata(0d));

        /// <summary>
        /// Track border background used whenever scrolling is possible.
        /// </summary>
        private readonly SolidColorBrush _transparentColor = new SolidColorBrush(Colors.Transparent);

        /// <summary>
        /// Created in OnApplyTemplate in the same call that wires the button handlers, so every
        /// handler that starts or stops it sees a non-null timer.
        /// </summary>
        private DispatcherTimer _autoScrollTimer;
        /// <summary>
        /// -1 scrolls up and +1 scrolls down; StartAutoScroll sets it and every tick reads it.
        /// </summary>
        private double _autoScrollDirection;

        private ButtonBase _upButton;
        private ButtonBase _downButton;
        private ScrollBar _verticalScrollBar;
        private Border _trackBackgroundBorder;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            _verticalScrollBar = GetTemplateChild("PART_VerticalScrollBar") as ScrollBar;

            // Without the scroll bar part, no buttons, timer or state handlers are wired and the
            // control behaves as a plain ScrollViewer.
            if (_verticalScrollBar == null)
            {
                return;
            }
            // Forces the scroll bar's own template to build now so that Template.FindName can find
            // its named parts.
            _verticalScrollBar.ApplyTemplate();

            // Any part missing from the template stays null, and the null checks and
            // null-conditional calls below then skip it.
            _trackBackgroundBorder = _verticalScrollBar.Template.FindName("PART_ThumbBackground", _verticalScrollBar) as Border;
            _upButton = _verticalScrollBar.Template.FindName("PART_ScrollUpButton", _verticalScrollBar) as ButtonBase;
            _downButton = _verticalScrollBar.Template.FindName("PART_ScrollDownButton", _verticalScrollBar) as ButtonBase;

            if (_upButton != null)
            {
                // A press starts the timer and a release or mouse leave stops it, while Click adds
                // one animated step, so even a short click moves up to ScrollStep if room remains.
                _upButton.Click += (_, __) => AnimateStep(-ScrollStep);
                _upButton.PreviewMouseLeftButtonDown += (_, __) => StartAutoScroll(-1);
                _upButton.PreviewMouseLeftButtonUp += (_, __) => StopAutoScroll();
                // Stops the timer when the pointer leaves the button, so it does not keep
                // scrolling after a release elsewhere.
                _upButton.MouseLeave += (_, __) => StopAutoScroll();
                // Initial brush only; UpdateButtonStates replaces it on Loaded and on every scroll
                // change.
                _upButton.Foreground = ActiveScrollButtonBrush;
            }

            if (_downButton != null)
            {
                _downButton.Click += (_, __) => AnimateStep(ScrollStep);
                _downButton.PreviewMouseLeftButtonDown += (_, __) => StartAutoScroll(1);
                _downButton.PreviewMouseLeftButtonUp += (_, __) => StopAutoScroll();
                _downButton.MouseLeave += (_, __) => StopAutoScroll();
                _downButton.Foreground = ActiveScrollButtonBrush;
            }

            // The template can be applied more than once, so the old timer is stopped before it is
            // replaced and cannot keep ticking.
            _autoScrollTimer?.Stop();
            _autoScrollTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(9),
            };
            _autoScrollTimer.Tick += (_, __) =>
            {
                // Example: direction -1, speed 200, interval 9 ms gives delta = -1 × 200 × 0.009 =
                // -1.8 units this tick.
                var delta = _autoScrollDirection * AutoScrollSpeed * _autoScrollTimer.Interval.TotalSeconds;
                // Clamped to [0, ScrollableHeight] so holding a button at either end leaves the
                // offset where it is.
                var newOffset = Math.Max(0, Math.Min(ScrollableHeight, VerticalOffset + delta));
                ScrollToVerticalOffset(newOffset);
            };

            // Removing before adding keeps exactly one handler per event when OnApplyTemplate runs
            // again.
            ScrollChanged -= UpdateButtonStates;
            ScrollChanged += UpdateButtonStates;
            Loaded -= UpdateButtonStates;
            Loaded += UpdateButtonStates;
        }

        public Brush ActiveScrollButtonBrush
        {
            get => (Brush)GetValue(ActiveScrollButtonBrushProperty);
            set => SetValue(ActiveScrollButtonBrushProperty, value);
        }

        public Brush InactiveScrollButtonBrush
        {
            get => (Brush)GetValue(InactiveScrollButtonBrushProperty);
            set => SetValue(InactiveScrollButtonBrushProperty, value);
        }

        public Brush TrackBackgroundBrush
        {
            get => (Brush)GetValue(TrackBackgroundBrushProperty);
            set => SetValue(TrackBackgroundBrushProperty, value);
        }

        public double ScrollStep
        {
            get => (double)GetValue(ScrollStepProperty);
            set => SetValue(ScrollStepProperty, value);
        }

        public TimeSpan AnimationDuration
        {
            get => (TimeSpan)GetValue(AnimationDurationProperty);
            set => SetValue(AnimationDurationProperty, value);
        }

        public double AutoScrollSpeed
        {
            get => (double)GetValue(AutoScrollSpeedProperty);
            set => SetValue(AutoScrollSpeedProperty, value);
        }

        /// <summary>
        /// Scrolls by delta with a clamped target. The new offset is from + (to - from) × progress
        /// at each clock tick. Example: VerticalOffset 100, delta 60, ScrollableHeight 130 gives to
        /// = 130, and progress 0.5 gives 115.
        /// </summary>
        private void AnimateStep(double delta)
        {
            var from = VerticalOffset;
            var to = Math.Max(0, Math.Min(ScrollableHeight, VerticalOffset + delta));
            var animation = new DoubleAnimation
            {
                From = from,
                To = to,
                Duration = new Duration(AnimationDuration),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };

            var animClock = animation.CreateClock();
            animClock.CurrentTimeInvalidated += (_, __) =>
            {
                if (animClock.CurrentProgress.HasValue)
                {
                    var offset = from + (to - from) * animClock.CurrentProgress.Value;
                    ScrollToVerticalOffset(offset);
                }
            };

            // Applying the clock to DummyOffset starts it ticking; the visible movement comes only
            // from the CurrentTimeInvalidated handler above.
            this.ApplyAnimationClock(DummyOffsetProperty, animClock);
        }

        private void StartAutoScroll(double direction)
        {
            // Direction is stored before Start so the first tick already moves the right way.
            _autoScrollDirection = direction;
            _autoScrollTimer.Start();
        }

        private void StopAutoScroll()
        {
            _autoScrollTimer.Stop();
        }
        private void UpdateButtonStates(object sender, RoutedEventArgs e) => UpdateButtonStates();

        /// <summary>
        /// Enables each button only when it can move. Example: with ScrollableHeight 0, both flags
        /// are false, so both buttons are disabled and grey, and the track shows
        /// TrackBackgroundBrush instead of transparent.
        /// </summary>
        private void UpdateButtonStates()
        {
            var canScrollUp = VerticalOffset > 0;
            var canScrollDown = VerticalOffset < ScrollableHeight;
            _upButton?.SetValue(IsEnabledProperty, canScrollUp);
            _upButton?.SetValue(ForegroundProperty, canScrollUp ? ActiveScrollButtonBrush : InactiveScrollButtonBrush);
            _downButton?.SetValue(IsEnabledProperty, canScrollDown);
            _downButton?.SetValue(ForegroundProperty, canScrollDown ? ActiveScrollButtonBrush : InactiveScrollButtonBrush);
            _trackBackgroundBorder?.SetValue(BackgroundProperty, (canScrollUp || canScrollDown) ? _transparentColor : TrackBackgroundBrush);
        }
    }
}
