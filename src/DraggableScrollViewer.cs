/*
 * Makes a ScrollViewer scroll when its content is dragged with mouse, touch or stylus, and lets it
 * keep gliding after release with its own eased animation. A press outside the right-edge strip
 * arms a potential drag. Once the pointer passes DragThreshold the control captures the device,
 * scrolls by the pointer's displacement and records velocity samples. On release, the weighted
 * average of those samples drives two DoubleAnimations on private offset properties, whose change
 * callbacks call ScrollToHorizontalOffset and ScrollToVerticalOffset. A new press stops a running
 * glide first, and manipulation events are cancelled while this control's own drag is active.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ObriZa
{
    public class DraggableScrollViewer : ScrollViewer
    {
        /// <summary>
        /// Defaults to true. The mouse release path and ManipulationInertiaStarting read it to
        /// choose between this control's glide and the built-in manipulation inertia.
        /// </summary>
        public static readonly DependencyProperty EnableInertiaProperty = DependencyProperty.Register("EnableInertia", typeof(bool), typeof(DraggableScrollViewer), new PropertyMetadata(true));
        /// <summary>
        /// Defaults to 10. In the custom glide the release speed is divided by it to get a duration
        /// in seconds, so larger values give shorter glides. For built-in inertia it is converted
        /// into DesiredDeceleration.
        /// </summary>
        public static readonly DependencyProperty InertiaDecelerationProperty = DependencyProperty.Register("InertiaDeceleration", typeof(double), typeof(DraggableScrollViewer), new PropertyMetadata(10.0));

        /// <summary>
        /// ScrollViewer's own HorizontalOffset is read-only, so inertia animates this private
        /// property instead. Its change callback forwards each animated value to
        /// ScrollToHorizontalOffset.
        /// </summary>
        private static readonly DependencyProperty HorizontalScrollOffsetProperty = DependencyProperty.Register(
            "HorizontalScrollOffset", typeof(double), typeof(DraggableScrollViewer), new PropertyMetadata(0.0, OnHorizontalScrollOffsetChanged));
        /// <summary>
        /// Vertical counterpart, forwarded to ScrollToVerticalOffset.
        /// </summary>
        private static readonly DependencyProperty VerticalScrollOffsetProperty = DependencyProperty.Register(
            "VerticalScrollOffset", typeof(double), typeof(DraggableScrollViewer), new PropertyMetadata(0.0, OnVerticalScrollOffsetChanged));


        private object _potentialTapTargetElement;

        /// <summary>
        /// Holds one velocity reading in pixels per second. X and Y feed the weighted average;
        /// TimeOffset keeps the interval the reading covered and is not used in averaging.
        /// </summary>
        private struct VelocitySample
        {
            public double X;
            public double Y;
            public TimeSpan TimeOffset;

            public VelocitySample(double x, double y, TimeSpan timeOffset)
            {
                X = x;
                Y = y;
                TimeOffset = timeOffset;
            }
        }


        public bool EnableInertia
        {
            get => (bool)GetValue(EnableInertiaProperty);
            set => SetValue(EnableInertiaProperty, value);
        }

        public double InertiaDeceleration
        {
            get => (double)GetValue(InertiaDecelerationProperty);
            set => SetValue(InertiaDecelerationProperty, value);
        }

        /// <summary>
        /// isPotentialDrag and isDragging together form the gesture state: both are false when
        /// idle, only isPotentialDrag is true after a press, and both are true once the threshold
        /// is crossed and capture is held.
        /// </summary>
        private bool isDragging = false;
        /// <summary>
        /// Last pointer position already applied; on each move the mouse path scrolls by the
        /// difference from it.
        /// </summary>
        private Point startPoint;
        /// <summary>
        /// Baseline for velocity sampling. It moves forward only when TrackVelocity records a
        /// sample, so movement in skipped events accumulates into the next sample.
        /// </summary>
        private Point lastPoint;
        private DateTime lastMoveTime;
        /// <summary>
        /// Bounded first-in, first-out queue of recent velocities, oldest first, capped at
        /// MaxVelocitySamples.
        /// </summary>
        private Queue<VelocitySample> velocitySamples = new Queue<VelocitySample>();
        private const int MaxVelocitySamples = 5;
        /// <summary>
        /// Width in device pixels of the right-edge strip where presses never start a drag;
        /// IsInScrollbarMargin converts it to logical units.
        /// </summary>
        private const double EdgeMarginDpi = 20.0;

        /// <summary>
        /// True from StartInertiaAnimation until the horizontal animation completes or
        /// StopInertiaAnimation runs. New presses check it to halt the glide.
        /// </summary>
        private bool isAnimating = false;

        private Point initialDragPoint;
        /// <summary>
        /// Scroll offsets at the moment a touch or stylus drag starts. Those paths compute every
        /// position from this origin plus the total displacement from initialDragPoint.
        /// </summary>
        private Point dragStartScrollOffset;
        private bool isPotentialDrag = false;
        /// <summary>
        /// Distance in device-independent units the pointer must travel from the press before it
        /// becomes a drag. Shorter movements leave the input to child elements as taps or clicks.
        /// </summary>
        private const double DragThreshold = 15.0;

        public DraggableScrollViewer()
        {
            // These manipulation handlers only step in while this control's own drag is active;
            // otherwise built-in panning runs, with its inertia governed by EnableInertia.
            this.ManipulationDelta += ScrollViewer_ManipulationDelta;
            this.ManipulationInertiaStarting += ScrollViewer_ManipulationInertiaStarting;
            this.ManipulationStarting += ScrollViewer_ManipulationStarting;
            this.ManipulationCompleted += ScrollViewer_ManipulationCompleted;

            // Prevents a dotted focus rectangle from being drawn when the viewer gets keyboard
            // focus.
            this.FocusVisualStyle = null;

            // Touch and stylus handlers also receive events that were already handled.
            this.AddHandler(UIElement.TouchDownEvent, new EventHandler<TouchEventArgs>(this.OnPreviewTouchDown), true);
            // Despite their OnPreview names, these handlers are attached to the bubbling Touch
            // events, so children see the touch first and may already hold capture when these run.
            this.AddHandler(UIElement.TouchMoveEvent, new EventHandler<TouchEventArgs>(this.OnPreviewTouchMove), true);
            this.AddHandler(UIElement.TouchUpEvent, new EventHandler<TouchEventArgs>(this.OnPreviewTouchUp), true);
            
            // Stylus input gets the same three-stage handling as touch, through separate handlers
            // that use StylusDevice capture.
            this.AddHandler(System.Windows.Input.Stylus.StylusDownEvent, new StylusDownEventHandler(this.OnPreviewStylusDown), true);
            this.AddHandler(System.Windows.Input.Stylus.StylusUpEvent, new StylusEventHandler(this.OnPreviewStylusUp), true);
            this.AddHandler(System.Windows.Input.Stylus.StylusMoveEvent, new StylusEventHandler(this.OnPreviewStylusMove), true);
            // Each wheel event scrolls exactly one line in the wheel's direction, whatever the
            // size of Delta; a Delta of zero counts as downward. Marking the event handled keeps
            // the base ScrollViewer from scrolling as well.
            this.PreviewMouseWheel += (s, e) =>
            {
                if (e.Delta > 0)
                    this.LineUp();
                else
                    this.LineDown();
                e.Handled = true;
            };
        }

        /// <summary>
        /// Arms a potential touch drag. A running glide is stopped before the guard below, so any
        /// touch halts inertia even when the rest of the method is skipped.
        /// </summary>
        private void OnPreviewTouchDown(object sender, TouchEventArgs e)
        {
            Point? velocityToTransfer = null;
            if (isAnimating)
            {
                // Returns the average of the samples left over from the drag that launched the
                // glide, or null.
                velocityToTransfer = StopInertiaAnimation();
            }

            // Prevent hijacking tap events if another element already owns the capture, 
            // or if an existing drag is currently locked in UI-space.
            if (isDragging || (e.TouchDevice.Captured != null && e.TouchDevice.Captured != this))
                return;

            // Presses in the right-edge strip leave the gesture unarmed, so the scrollbar there
            // keeps working.
            if (!this.IsInScrollbarMargin(e.GetTouchPoint(this).Position))
            {
                initialDragPoint = e.GetTouchPoint(this).Position;
                lastPoint = initialDragPoint;
                lastMoveTime = DateTime.Now;

                isPotentialDrag = true;
                isDragging = false;

                // Seeds the queue with the interrupted momentum as a single 16 ms sample.
                if (velocityToTransfer != null)
                {
                    ClearVelocitySamples();
                    velocitySamples.Enqueue(new VelocitySample(
                        velocityToTransfer.Value.X,
                        velocityToTransfer.Value.Y,
                        TimeSpan.FromMilliseconds(16)));
                }

                _potentialTapTargetElement = e.OriginalSource;
            }
        }

        /// <summary>
        /// Turns a touch into a drag once it leaves the threshold, then makes the content follow
        /// it.
        /// </summary>
        private void OnPreviewTouchMove(object sender, TouchEventArgs e)
        {
            if (!isPotentialDrag)
                return;

            Point p = e.GetTouchPoint(this).Position;
            if (!isDragging)
            {
                // Example: a press at (100,200) that is now at (100,190) has travelled 10, which
                // is under 15, so nothing happens and the child keeps the touch.
                if ((p - initialDragPoint).Length > DragThreshold)
                {
                    // If a child UIElement holds capture, it is released there first and then
                    // taken over. Capture held by anything that is not a UIElement ends the
                    // gesture as a tap.
                    IInputElement currentCaptured = e.TouchDevice.Captured;
                    bool canCapture = false;

                    // If no one else has capture, we can safely grab it.
                    if (currentCaptured == null)
                        canCapture = true;
                    // We already hold the capture.
                    else if (currentCaptured == this)
                        canCapture = true;
                    else if (currentCaptured is UIElement drillDown)
                    {
                        drillDown.ReleaseTouchCapture(e.TouchDevice);
                        if (e.TouchDevice.Captured == null || e.TouchDevice.Captured == this)
                            canCapture = true;
                    }
                    else
                        canCapture = false;

                    // Capture can still fail; in that case the else branch disarms the gesture
                    // until the next press.
                    if (canCapture && e.TouchDevice.Capture(this))
                    {
                        isDragging = true;
                        StopInertiaAnimation();
                        ClearVelocitySamples();
                        startPoint = initialDragPoint;
                        // Recorded before the first scroll, so every later move is computed from
                        // the same origin.
                        dragStartScrollOffset = new Point(this.HorizontalOffset, this.VerticalOffset);

                        // The first step includes the whole threshold distance. Example: pressing
                        // at y=200 and moving to y=180 grows the vertical offset by 20 pixels,
                        // converted by PixelToVerticalOffset, so the content follows the finger
                        // up.
                        this.ScrollToHorizontalOffset(dragStartScrollOffset.X + PixelToHorizontalOffset(initialDragPoint.X - p.X));
                        this.ScrollToVerticalOffset(dragStartScrollOffset.Y + PixelToVerticalOffset(initialDragPoint.Y - p.Y));

                        TrackVelocity(p);
                        startPoint = p;
                        // Marking the event handled stops further bubbling handlers that do not
                        // ask for handled events.
                        e.Handled = true;
                    }
                    else
                    {
                        isDragging = false;
                        isPotentialDrag = false;
                    }
                }
            }
            else
            {
                // Moves that arrive after capture was lost elsewhere are ignored, but the drag
                // stays flagged until release.
                if (e.TouchDevice.Captured == this)
                {
                    // Position is computed absolutely rather than incrementally, so skipped or
                    // coalesced move events cannot accumulate error.
                    this.ScrollToHorizontalOffset(dragStartScrollOffset.X + PixelToHorizontalOffset(initialDragPoint.X - p.X));
                    this.ScrollToVerticalOffset(dragStartScrollOffset.Y + PixelToVerticalOffset(initialDragPoint.Y - p.Y));

                    TrackVelocity(p);
                    startPoint = p;
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Ends any armed gesture. A real drag releases capture and launches a glide from the
        /// recorded samples, while a tap passes through unhandled.
        /// </summary>
        private void OnPreviewTouchUp(object sender, TouchEventArgs e)
        {
            if (isPotentialDrag)
            {
                if (isDragging)
                {
                    if (e.TouchDevice.Captured == this)
                        e.TouchDevice.Capture(null);

                    // StartInertiaAnimation does nothing when there are no samples or the averaged
                    // speed is below 50 px/s.
                    StartInertiaAnimation();
                    e.Handled = true;
                }
                isPotentialDrag = false;
                isDragging = false;
                _potentialTapTargetElement = null;
            }
        }

        /// <summary>
        /// Stylus version of the touch-down logic, reading StylusDevice capture and e.GetPosition.
        /// </summary>
        private void OnPreviewStylusDown(object sender, StylusDownEventArgs e)
        {
            Point? velocityToTransfer = null;
            if (isAnimating)
            {
                velocityToTransfer = StopInertiaAnimation();
            }

            // Prevent hijacking tap events if another element already owns the capture,
            // or if an existing drag is currently locked in UI-space.
            if (isDragging || (e.StylusDevice.Captured != null && e.StylusDevice.Captured != this))
                return;

            if (!this.IsInScrollbarMargin(e.GetPosition(this)))
            {
                initialDragPoint = e.GetPosition(this);
                lastPoint = initialDragPoint;
                lastMoveTime = DateTime.Now;

                isPotentialDrag = true;
                isDragging = false;

                if (velocityToTransfer != null)
                {
                    ClearVelocitySamples();
                    velocitySamples.Enqueue(new VelocitySample(
                        velocityToTransfer.Value.X,
                        velocityToTransfer.Value.Y,
                        TimeSpan.FromMilliseconds(16)));
                }

                _potentialTapTargetElement = e.OriginalSource;
            }
        }

        /// <summary>
        /// Applies the same threshold, capture and absolute scrolling as the touch move handler.
        /// </summary>
        private void OnPreviewStylusMove(object sender, StylusEventArgs e)
        {
            if (!isPotentialDrag)
                return;

            Point p = e.GetPosition(this);
            if (!isDragging)
            {
                if ((p - initialDragPoint).Length > DragThreshold)
                {
                    IInputElement currentCaptured = e.StylusDevice.Captured;
                    bool canCapture = false;

                    // If no one else has capture, we can safely grab it.
                    if (currentCaptured == null)
                        canCapture = true;
                    // We already hold the capture.
                    else if (currentCaptured == this)
                        canCapture = true;
                    // Another element holds the capture: release it and try to take over.
                    else
                    {
                        // Capture(null) on the device releases it from whichever element holds it;
                        // the check that follows confirms the device is free before capturing.
                        e.StylusDevice.Capture(null);
                        if (e.StylusDevice.Captured == null || e.StylusDevice.Captured == this)
                            canCapture = true;
                        else
                            canCapture = false;
                    }

                    if (canCapture && e.StylusDevice.Capture(this))
                    {
                        isDragging = true;
                        StopInertiaAnimation();
                        ClearVelocitySamples();
                        startPoint = initialDragPoint;
                        dragStartScrollOffset = new Point(this.HorizontalOffset, this.VerticalOffset);

                        this.ScrollToHorizontalOffset(dragStartScrollOffset.X + PixelToHorizontalOffset(initialDragPoint.X - p.X));
                        this.ScrollToVerticalOffset(dragStartScrollOffset.Y + PixelToVerticalOffset(initialDragPoint.Y - p.Y));

                        TrackVelocity(p);
                        startPoint = p;
                        e.Handled = true;
                    }
                    else
                    {
                        isDragging = false;
                        isPotentialDrag = false;
                    }
                }
            }
            else
            {
                if (e.StylusDevice.Captured == this)
                {
                    this.ScrollToHorizontalOffset(dragStartScrollOffset.X + PixelToHorizontalOffset(initialDragPoint.X - p.X));
                    this.ScrollToVerticalOffset(dragStartScrollOffset.Y + PixelToVerticalOffset(initialDragPoint.Y - p.Y));

                    TrackVelocity(p);
                    startPoint = p;
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Mirrors touch release for the stylus.
        /// </summary>
        private void OnPreviewStylusUp(object sender, StylusEventArgs e)
        {
            if (isPotentialDrag)
            {
                if (isDragging)
                {
                    if (e.StylusDevice.Captured == this)
                        e.StylusDevice.Capture(null);

                    StartInertiaAnimation();
                    e.Handled = true;
                }

                isPotentialDrag = false;
                isDragging = false;
                _potentialTapTargetElement = null;
            }
        }

        // Walks up the visual tree to find the ListViewItem that contains the element
        private ListViewItem FindParentListViewItem(DependencyObject child)
        {
            if (child == null) return null;

            DependencyObject parentObject = System.Windows.Media.VisualTreeHelper.GetParent(child);
            while (parentObject != null)
            {
                if (parentObject is ListViewItem listViewItem)
                {
                    return listViewItem;
                }
                parentObject = System.Windows.Media.VisualTreeHelper.GetParent(parentObject);
            }

            return null;
        }

        #region Manipulation Event Handlers
        /// <summary>
        /// Cancelling the manipulation while this control drags stops built-in panning from
        /// scrolling the same content a second time.
        /// </summary>
        private void ScrollViewer_ManipulationStarting(object sender, ManipulationStartingEventArgs e)
        {
            if (isDragging)
            {
                e.ManipulationContainer = this;
                e.Mode = ManipulationModes.TranslateX | ManipulationModes.TranslateY;
                e.Cancel();
                e.Handled = true;
                return;
            }


            // Let the default ScrollViewer behavior handle touch manipulation
            return;

        }

        /// <summary>
        /// If a manipulation is already running when the drag starts, completing it hands scrolling
        /// over to the drag handlers.
        /// </summary>
        private void ScrollViewer_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            if (isDragging)
            {
                e.Complete();
                e.Handled = true;
                return;
            }

            // Let the default ScrollViewer behavior handle touch manipulation
            return;
        }

        private void ScrollViewer_ManipulationInertiaStarting(object sender, ManipulationInertiaStartingEventArgs e)
        {
            // Cancelling only removes the built-in glide after a manipulation. This control's own
            // glide starts from its drag release paths, not here.
            if (EnableInertia)
            {
                // Disable default inertia if we want custom inertia
                e.Cancel();
                e.Handled = true;
            }
            else
            {
                // Use default inertia with adjusted deceleration
                double inchesPerMillisecond = InertiaDeceleration * 96 / (1000 * 1000);
                e.TranslationBehavior.DesiredDeceleration = inchesPerMillisecond;
                e.Handled = true;
                return;
            }
        }

        /// <summary>
        /// During an armed gesture the flags are left to the release handlers; otherwise any stale
        /// drag flag is cleared.
        /// </summary>
        private void ScrollViewer_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            if (!isPotentialDrag)
                isDragging = false;
            e.Handled = true;
        }
        #endregion

        #region Mouse Event Handlers
        /// <summary>
        /// Mouse drag path. It starts only after the threshold with the left button held, and
        /// unlike touch it scrolls incrementally from startPoint.
        /// </summary>
        protected override void OnPreviewMouseMove(MouseEventArgs e)
        {
            base.OnPreviewMouseMove(e);

            // Ignore mouse moves if a stylus device is active
            if (e.StylusDevice != null)
                return;

            if (isPotentialDrag && e.LeftButton == MouseButtonState.Pressed)
            {
                Point p = e.GetPosition(this);
                if (!isDragging)
                {
                    if ((p - initialDragPoint).Length > DragThreshold)
                    {
                        isDragging = true;
                        // If capture is refused, the gesture is disarmed so the press falls
                        // through as a click.
                        if (this.CaptureMouse())
                        {
                            StopInertiaAnimation();
                            ClearVelocitySamples();
                            startPoint = initialDragPoint;
                            
                            // Apply initial jerk from initialDragPoint to p
                            Vector jerk = startPoint - p;
                            // Example: a press at x=100 that is now at x=80 gives jerk.X=20, so
                            // the horizontal offset grows by 20 converted pixels.
                            this.ScrollToHorizontalOffset(this.HorizontalOffset + PixelToHorizontalOffset(jerk.X));
                            this.ScrollToVerticalOffset(this.VerticalOffset + PixelToVerticalOffset(jerk.Y));
                                
                            TrackVelocity(p);
                            startPoint = p;
                        }
                        else
                        {
                            isPotentialDrag = false;
                            isDragging = false;
                        }
                    }
                }
                else
                {
                    if (Mouse.Captured == this)
                    {
                        // Release only if moving into the reserved scrollbar margin
                        if (IsInScrollbarMargin(p))
                        {
                            // Dragging into the right-edge strip ends the drag without a glide.
                            // isPotentialDrag is cleared so the release handler does nothing more.
                            StopDragging();
                            isPotentialDrag = false;
                            return;
                        }
                        
                        // Scrolls by the movement since the last handled event, then makes this
                        // point the new reference.
                        Vector diff = startPoint - p;
                        ScrollToVerticalOffset(VerticalOffset + PixelToVerticalOffset(diff.Y));
                        ScrollToHorizontalOffset(HorizontalOffset + PixelToHorizontalOffset(diff.X));
                        TrackVelocity(p);
                        startPoint = p;
                    }
                }
            }
        }

        /// <summary>
        /// Releases a mouse drag; here the glide only starts when EnableInertia is true.
        /// </summary>
        protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonUp(e);

            if (isPotentialDrag)
            {
                if (isDragging && Mouse.Captured == this)
                {
                    ReleaseMouseCapture();
                    if (EnableInertia)
                    {
                        StartInertiaAnimation();
                    }
                    // Marking the preview handled also suppresses the paired MouseLeftButtonUp for
                    // ordinary handlers, so the drag does not end as a click on a child.
                    e.Handled = true;
                }
                isDragging = false;
                isPotentialDrag = false;
            }
        }

        // Handle initial mouse press
        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonDown(e);

            // Any press stops a running glide and keeps its momentum as a 16 ms sample. The
            // drag-start path clears the queue again, so the seed only remains when no drag
            // follows.
            Point? velocityToTransfer = null;
            if (isAnimating)
            {
                velocityToTransfer = StopInertiaAnimation();
                if (velocityToTransfer != null)
                {
                    // Transfer current momentum as an immediate velocity sample
                    // when user interrupted with a new touch/mouse input.
                    ClearVelocitySamples();
                    velocitySamples.Enqueue(new VelocitySample(
                        velocityToTransfer.Value.X,
                        velocityToTransfer.Value.Y,
                        TimeSpan.FromMilliseconds(16)));
                }
            }

            // Presses in the right-edge strip stop the glide but do not arm a drag.
            if (IsInScrollbarMargin(e.GetPosition(this)))
                return;

            initialDragPoint = e.GetPosition(this);
            lastPoint = initialDragPoint;
            lastMoveTime = DateTime.Now;

            // The press is not marked handled, so it still reaches children; capture waits for the
            // threshold in OnPreviewMouseMove.
            isPotentialDrag = true;
            isDragging = false;
        }
        #endregion

        #region Velocity and Inertia Helpers
        private Point? GetCurrentAnimationVelocity()
        {
            if (!isAnimating) return null;

            // The velocity of a running animation is not calculated.
            return null;
        }


        /// <summary>
        /// Records a sample only when more than 5 ms have passed since the last one, which avoids
        /// huge values from tiny intervals. Example: 30 px in 20 ms gives 1500 px/s.
        /// </summary>
        private void TrackVelocity(Point currentPoint)
        {
            DateTime now = DateTime.Now;
            TimeSpan timeDelta = now - lastMoveTime;

            // Track velocity if more than 5ms passed
            if (timeDelta.TotalMilliseconds > 5.0)
            {
                Vector delta = (currentPoint - lastPoint);
                Vector velocityVector = delta / timeDelta.TotalSeconds;

                // Add this sample and remove old ones
                velocitySamples.Enqueue(new VelocitySample(velocityVector.X, velocityVector.Y, now - lastMoveTime));
                // Dropping the oldest sample keeps only the last five, which cover the final
                // moments of the drag.
                if (velocitySamples.Count > MaxVelocitySamples)
                {
                    velocitySamples.Dequeue();
                }

                lastPoint = currentPoint;
                lastMoveTime = now;
            }
        }

        /// <summary>
        /// Weights grow by 1.25 per sample from oldest to newest (1, 1.25, 1.5625, and so on), so
        /// late movement dominates. Example: samples of 100 and 200 px/s give (100 + 250) / 2.25,
        /// about 155.6 px/s. An empty queue gives zero.
        /// </summary>
        private Point CalculateAverageVelocity()
        {
            if (velocitySamples.Count == 0)
                return new Point(0, 0);

            double vx = 0, vy = 0;
            double weightedSum = 0;
            double weight = 1.0;

            // ToArray returns the samples in queue order, oldest first.
            foreach (var sample in velocitySamples.ToArray())
            {
                vx += sample.X * weight;
                vy += sample.Y * weight;
                weightedSum += weight;
                weight /= 0.8; // Newer samples weigh more
            }

            return new Point(vx / weightedSum, vy / weightedSum);
        }

        /// <summary>
        /// Launches the glide from the averaged velocity, returning early if a glide is already
        /// running or nothing was sampled.
        /// </summary>
        private void StartInertiaAnimation()
        {
            if (isAnimating || velocitySamples.Count == 0)
                return;

            Point velocity = CalculateAverageVelocity();

            // Calculate speed (magnitude of velocity)
            double speed = Math.Sqrt(velocity.X * velocity.X + velocity.Y * velocity.Y);

            // Minimum velocity threshold - don't start animation for very slow movements
            if (speed < 50) // pixels per second
                return;

            // Limit maximum momentum speed for a more controlled feel, 
            // especially with stylus flicks that reach thousands of px/sec.
            const double maxInertiaSpeed = 2000.0; // pixels per second
            // Only the vector is scaled down; speed keeps its original value for the duration
            // computed below.
            if (speed > maxInertiaSpeed)
            {
                double ratio = maxInertiaSpeed / speed;
                velocity.X *= ratio;
                velocity.Y *= ratio;
            }

            // Get deceleration value
            double deceleration = InertiaDeceleration;

            // Calculate animation duration based on speed and deceleration
            // Higher speeds and lower deceleration = longer animation
            double timeToStop = speed / deceleration;

            // Cap at reasonable maximum (1.5 seconds)
            timeToStop = Math.Min(timeToStop, 1.5);

            // With the default deceleration of 10, any speed from 15 px/s reaches the cap, so
            // glides last 1.5 s; deceleration must exceed speed / 1.5 for a shorter one. Zero
            // deceleration gives infinity, which the cap also turns into 1.5 s.
            TimeSpan animationDuration = TimeSpan.FromSeconds(timeToStop);


            // Horizontal distance at the current velocity over the animation time
            double distanceCovered = velocity.X * timeToStop;

            // Convert distances to normalized scroll units
            double offsetX = PixelToHorizontalOffset(-distanceCovered / 2.0);
            // The glide distance is half of velocity times time, with the sign flipped because
            // moving the pointer left scrolls toward higher offsets. Example: vx = -1000 px/s over
            // 1.5 s gives +750 px before conversion.
            double offsetY = PixelToVerticalOffset(-velocity.Y * timeToStop / 2.0);

            // Get current scroll position
            double targetHorizontalOffset = this.HorizontalOffset;
            double targetVerticalOffset = this.VerticalOffset;

            // Calculate target offsets
            double newHorizontalOffset = targetHorizontalOffset + offsetX;
            double newVerticalOffset = targetVerticalOffset + offsetY;

            // Targets are clamped to the scrollable range so the animation never aims beyond an
            // edge. From is the current offset, so the glide starts where the drag ended.
            double validatedHorizontal = Math.Max(0, Math.Min(newHorizontalOffset, ScrollableWidth));
            double validatedVertical = Math.Max(0, Math.Min(newVerticalOffset, ScrollableHeight));


            // Create smooth animations with ease-out
            var horizontalAnimation = new DoubleAnimation
            {
                From = targetHorizontalOffset,
                To = validatedHorizontal,
                Duration = new Duration(animationDuration),
                DecelerationRatio = 0.9
            };


            var verticalAnimation = new DoubleAnimation
            {
                From = targetVerticalOffset,
                To = validatedVertical,
                Duration = new Duration(animationDuration),
                DecelerationRatio = 0.9
            };


            // Only the horizontal animation's completion clears isAnimating; both animations share
            // one duration, so they end together.
            EventHandler completedHandler = null;
            completedHandler = (s, e) =>
            {
                isAnimating = false;
                horizontalAnimation.Completed -= completedHandler; // Unsubscribe
            };
            horizontalAnimation.Completed += completedHandler;


            // Each animated value flows through the property change callbacks into the ScrollTo
            // offset calls.
            isAnimating = true;
            this.BeginAnimation(HorizontalScrollOffsetProperty, horizontalAnimation);
            this.BeginAnimation(VerticalScrollOffsetProperty, verticalAnimation);
        }

        /// <summary>
        /// Halts the glide at its current position. It returns the averaged velocity of the samples
        /// left from the drag that launched the glide, or null when no glide is running or no
        /// samples exist.
        /// </summary>
        private Point? StopInertiaAnimation()
        {
            if (isAnimating)
            {
                Point? currentVelocity = null;
                if (velocitySamples.Count > 0)
                {
                    currentVelocity = CalculateAverageVelocity();
                }

                // Store the current offset values before stopping the animation
                double currentHorizontalOffset = this.HorizontalOffset;
                double currentVerticalOffset = this.VerticalOffset;

                // Stop the animation
                var hAnimation = new DoubleAnimation(currentHorizontalOffset, currentHorizontalOffset, TimeSpan.Zero);
                hAnimation.FillBehavior = FillBehavior.Stop;

                var vAnimation = new DoubleAnimation(currentVerticalOffset, currentVerticalOffset, TimeSpan.Zero);
                vAnimation.FillBehavior = FillBehavior.Stop;

                // Base values keep the current offsets once the stop animations end
                this.SetValue(HorizontalScrollOffsetProperty, currentHorizontalOffset);
                this.SetValue(VerticalScrollOffsetProperty, currentVerticalOffset);

                // Apply the animations to release control of scrolling
                this.BeginAnimation(HorizontalScrollOffsetProperty, hAnimation);
                this.BeginAnimation(VerticalScrollOffsetProperty, vAnimation);

                isAnimating = false;
                return currentVelocity;
            }
            return null;
        }

        private void ClearVelocitySamples()
        {
            velocitySamples.Clear();
        }

        /// <summary>
        /// Used when a mouse drag enters the edge strip; no glide is started.
        /// </summary>
        private void StopDragging()
        {
            isDragging = false;
            ReleaseMouseCapture();
        }

        // Check if a point is within the reserved scrollbar margin - SCALE AWARE!
        private bool IsInScrollbarMargin(Point point)
        {
            // Convert DPI to logical pixels
            double edgeMargin = EdgeMarginDpi / Global.GetDPIScale().x;
            // Only the right edge is tested. Example: with a scale factor of 1.25 the margin is 16
            // units, so on a viewer 400 wide any X above 384 counts.
            return point.X > (this.ActualWidth - edgeMargin);
        }
        #endregion

        #region Coordinate Conversion

        /// <summary>
        /// Converts a pointer distance into ScrollViewer offset units. When the viewport is
        /// measured in items, 100 px on a control 400 high that shows 8 items (scale 50) becomes 2;
        /// in pixel-based scrolling the scale is about 1. Zero sizes return the pixels unchanged.
        /// </summary>
        private double PixelToVerticalOffset(double pixels)
        {
            if (ViewportHeight > 0 && ActualHeight > 0)
            {
                double scale = ActualHeight / ViewportHeight;
                if (scale > 0)
                {
                    return pixels / scale;
                }
            }
            return pixels;
        }

        /// <summary>
        /// Horizontal counterpart, using ActualWidth over ViewportWidth.
        /// </summary>
        private double PixelToHorizontalOffset(double pixels)
        {
            if (ViewportWidth > 0 && ActualWidth > 0)
            {
                double scale = ActualWidth / ViewportWidth;
                if (scale > 0)
                {
                    return pixels / scale;
                }
            }
            return pixels;
        }
        #endregion

        #region Dependency Property Change Handlers
        /// <summary>
        /// Runs for each animated value and for the base values set in StopInertiaAnimation.
        /// </summary>
        private static void OnHorizontalScrollOffsetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((DraggableScrollViewer)d).ScrollToHorizontalOffset((double)e.NewValue);
        }

        private static void OnVerticalScrollOffsetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((DraggableScrollViewer)d).ScrollToVerticalOffset((double)e.NewValue);
        }
        #endregion
    }
}
