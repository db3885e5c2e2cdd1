/*
 * Draws a dark callout beside the adorned element: an arrow from the element into a 640 by 360 box
 * that shows the device's latest snapshot image and a status message. The public constructor
 * starts a one-second timer, and each tick requests a fresh snapshot.jpg through the device's
 * communication method. Each finished download is frozen and queued, with at most five kept, and
 * the adorner is invalidated. Each render takes one queued frame or repeats the last one, so
 * download callbacks and rendering share the queue under one lock. Stop ends the timer cycle,
 * clears the frames and removes the adorner from its layer.
 */
namespace TALDEZA.LanviNix.DeviceConfigurator
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Documents;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Windows.Threading;

    class ArrowImagePreviewToolTip : Adorner
    {
        /// <summary>
        /// Visual whose adorner layer receives this adorner, kept so Stop can remove it from that
        /// same layer; once nulled, a later Stop skips the removal.
        /// </summary>
        private Visual _adornerVisual;
        /// <summary>
        /// Downloaded frames waiting to be drawn, oldest first; touched only inside lock(_lock) and
        /// capped at five by Bi_DownloadCompleted.
        /// </summary>
        private Queue<BitmapImage> _imageStream;

        /// <summary>
        /// The frame drawn last, drawn again by a render that finds no new frame queued.
        /// </summary>
        private BitmapImage _lastFrame;

        private DispatcherTimer _timer = new DispatcherTimer();

        private object _lock = new object();

        /// <summary>
        /// Supplies the communication method for snapshot URIs; once Stop nulls it, RefreshBM
        /// issues no further requests.
        /// </summary>
        private DeviceInfo _deviceInfo;

        /// <summary>
        /// Drawn over the callout: set to "Loading..." at every refresh and to "No Preview" when a
        /// request fails to start or to download.
        /// </summary>
        private string _message = "";

        /// <summary>
        /// Cleared by Stop so that a RefreshBM still in progress does not restart the timer.
        /// </summary>
        private bool _isRunning;

        /// <summary>
        /// The timer and queue must exist before RefreshBM runs; the first snapshot is requested at
        /// once rather than after the first one-second tick.
        /// </summary>
        public ArrowImagePreviewToolTip(UIElement adornedElement, Visual adornerLayerVisual, DeviceInfo deviceInfo) : this(adornedElement)
        {
            _deviceInfo = deviceInfo;
            _adornerVisual = adornerLayerVisual;
            _timer = new DispatcherTimer();
            _timer.Tick += _timer_Tick;
            _timer.Interval = TimeSpan.FromSeconds(1);
            _imageStream = new Queue<BitmapImage>();
            _isRunning = true;
            RefreshBM();
            AdornerLayer.GetAdornerLayer(_adornerVisual).Add(this);
        }

        private ArrowImagePreviewToolTip(UIElement adornedElement) : base(adornedElement)
        {
            _imageStream = new Queue<BitmapImage>();
        }

        private void _timer_Tick(object sender, EventArgs e)
        {
            RefreshBM();
        }
        /// <summary>
        /// Each step checks its field before acting, so a second call finds everything null and
        /// only runs Clear.
        /// </summary>
        public void Stop()
        {
            _isRunning = false;
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Tick -= _timer_Tick;
                _timer = null;
            }

            Clear();

            if (_adornerVisual != null)
            {
                AdornerLayer.GetAdornerLayer(_adornerVisual).Remove(this);
                _adornerVisual = null;
            }

            if (_deviceInfo != null)
            {
                _deviceInfo = null;
            }
        }

        private void RefreshBM()
        {
            // The timer is stopped while a request is issued and restarted at the end, so the next
            // tick comes a full interval after this request.
            if (_timer != null)
            {
                _timer.Stop();
            }

            _message = "Loading...";
            // Without device info or with an invalid communication method no request is made, but
            // the timer still restarts, so the check repeats every second.
            if (_deviceInfo != null && _deviceInfo.CommMethod.IsValid)
            {
                BitmapImage bi = null;
                try
                {
                    bi = new BitmapImage();
                    // Handlers are attached before EndInit, which is what starts the download.
                    bi.DownloadCompleted += Bi_DownloadCompleted;
                    bi.DownloadFailed += Bi_DownloadFailed;
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.BeginInit();
                    UriBuilder bmpUri = _deviceInfo.CommMethod.UriBuilder("snapshot.jpg");
                    // The current UTC file time in the query makes each request URI differ from
                    // the previous one, so a cached response for an earlier URI is not reused.
                    bmpUri.Query = string.Format("time={0}", DateTime.Now.ToFileTimeUtc());
                    bi.UriSource = bmpUri.Uri;
                    bi.EndInit();
                }
                catch (Exception)
                {
                    // If building or starting the request throws, "No Preview" is shown, all
                    // frames are dropped and a redraw is forced; the handlers are detached so the
                    // failed image keeps no link to this adorner.
                    _message = "No Preview";
                    if (bi != null)
                    {
                        bi.DownloadCompleted -= Bi_DownloadCompleted;
                        bi.DownloadFailed -= Bi_DownloadFailed;
                        bi = null;
                    }
                    Clear();
                    InvalidateVisual();
                }
            }
            if (_timer != null && _isRunning)
            {
                _timer.Start();
            }
        }

        public static BitmapImage ByteToImage(byte[] imageData)
        {
            using (var ms = new System.IO.MemoryStream(imageData))
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes the image before the stream is disposed below.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = ms;
                image.EndInit();
                return image;
            }
        }

        private void Bi_DownloadFailed(object sender, ExceptionEventArgs e)
        {
            (sender as BitmapImage).DownloadCompleted -= Bi_DownloadCompleted;
            (sender as BitmapImage).DownloadFailed -= Bi_DownloadFailed;
            // A failed download drops every queued frame and the last frame, so the next render
            // shows only the callout and the message.
            _message = "No Preview";
            Clear();
            InvalidateVisual();
        }

        public void Clear()
        {
            // Same lock as enqueueing and dequeuing, so a render never sees a half-cleared queue.
            lock (_lock)
            {
                _imageStream.Clear();
                _lastFrame = null;
            }
        }

        private void Bi_DownloadCompleted(object sender, EventArgs e)
        {
            BitmapImage pic = sender as BitmapImage;
            pic.DownloadCompleted -= Bi_DownloadCompleted;
            pic.DownloadFailed -= Bi_DownloadFailed;
            // Freezing makes the finished image immutable before it is shared through the queue.
            pic.Freeze();
            lock (_lock)
            {
                _imageStream.Enqueue(pic);
                // Keeps the five newest frames: enqueuing a sixth gives a count of 6, the oldest
                // is dropped, and the count returns to 5.
                while (_imageStream.Count > 5)
                {
                    _imageStream.Dequeue();
                }
            }
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            Draw(drawingContext);
        }

        private void Draw(DrawingContext drawingContext)
        {
            // Any exception, for example when the element is not a FrameworkElement or is not
            // inside a Window, ends the render with whatever was already drawn.
            try
            {

                FrameworkElement ae = AdornedElement as FrameworkElement;
                Window w = Window.GetWindow(ae);
                Point myPoint = ae.TranslatePoint(new Point(0, 0), w);
                // Usable bottom edge, 60 above the window's bottom; the top limit used below is
                // 30.
                double winHeight = w.ActualHeight - 60;
                double width = ae.ActualWidth;
                double height = ae.ActualHeight;
                double triHeight = 50;
                double triWidth = 40;
                double visWidth = 640;
                double visHeight = 360;
                // Coordinates are relative to the element's top-left; by default the box spans y
                // from -180 to +180 (delta is its top) and starts 50 right of the element, where
                // the arrow base centred on baseY = 0 meets it.
                double delta = -visHeight * 0.5;
                double baseX = width + triHeight;
                double baseY = delta + visHeight * 0.5;
                bool nearBottom = (myPoint.Y + visHeight * 0.5 > winHeight);
                bool nearTop = (myPoint.Y - visHeight * 0.5 < 30);
                if (nearBottom)
                {
                    // Example: window height 800 gives winHeight 740; element at Y 650 gives 830 -
                    // 740 = 90, so delta is -270, the box bottom lands at window Y 740, and baseY
                    // moves to -13.5.
                    double verticalDelta = (myPoint.Y + visHeight * 0.5) - (winHeight);
                    delta -= verticalDelta;
                    baseY -= verticalDelta * 0.15;
                }
                else if (nearTop)
                {
                    // Example: element at Y 100 gives |100 - 180| + 60 = 140, so delta is -40 and
                    // the box top sits at window Y 60, with baseY at 21.
                    double verticalDelta = Math.Abs(myPoint.Y - visHeight * 0.5) + 60;
                    delta += verticalDelta;
                    baseY += verticalDelta * 0.15;
                }
                // The tip sits 40 inside the element's right edge at half its height; s1 and s2
                // are the ends of the 40-wide arrow base on the box's left side.
                Point s0 = new Point(width - 40, height * 0.5);
                Point s1 = new Point(baseX, baseY + (triWidth * 0.5));
                Point s2 = new Point(baseX, baseY - (triWidth * 0.5));
                Point v = new Point(baseX, delta);
                Point q = new Point(baseX + visWidth, delta);
                Point p = new Point(baseX + visWidth, delta + visHeight);
                Point t = new Point(baseX, delta + visHeight);

                // Outline order: tip, upper base end, box top-left, top-right, bottom-right,
                // bottom-left, lower base end; closing back to the tip fills arrow and box as one
                // shape.
                LineSegment[] arrowSegments = {
                    new LineSegment(s2, true),
                    new LineSegment(v, true),
                    new LineSegment(q, true),
                    new LineSegment(p, true),
                    new LineSegment(t, true),
                    new LineSegment(s1, true)
                };

                PathFigure arrowFigure = new PathFigure(s0, arrowSegments, true);
                PathGeometry arrowGeometry = new PathGeometry(new PathFigure[] { arrowFigure });
                // Filled with ARGB #DD000000, a mostly opaque black, with no outline.
                drawingContext.DrawGeometry((SolidColorBrush)new BrushConverter().ConvertFrom("#DD000000"), null, arrowGeometry);
                if (!string.IsNullOrEmpty(_message))
                {
                    FormattedText txt = new FormattedText(_message, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                            new Typeface(new FontFamily("Arial"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal), 24, Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                    // The x position is the box's right edge divided by 1.8; an element 100 wide
                    // gives baseX 150, p.X 790 and x about 439. The y position is 60 below the box
                    // top.
                    drawingContext.DrawText(txt, new Point((p.X / 1.8), delta + 60));
                }

                try
                {
                    BitmapImage tempBI = null;
                    lock (_lock)
                    {
                        if (_imageStream.Count > 0)
                        {
                            // Each render consumes one queued frame; with an empty queue the last
                            // frame is drawn again, and with none only the callout and message.
                            _lastFrame = _imageStream.Dequeue();
                        }
                        tempBI = _lastFrame;
                    }
                    if (tempBI != null)
                    {
                        // The image fills the box inset by 4 on every side, from v + (4,4) to p -
                        // (4,4).
                        drawingContext.DrawImage(tempBI, new Rect(Point.Add(v, new Vector(4, 4)), Point.Subtract(p, new Vector(4, 4))));
                        tempBI = null;
                    }
                }
                catch (Exception)
                {
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
