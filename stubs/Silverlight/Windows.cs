// Stands in for the Silverlight runtime (a browser plug-in that can't be had here): the types
// of System.Windows that SilverlightChartViewer calls, with public calls for the host's part.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace System.Windows
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class TemplatePartAttribute : Attribute
    {
        public string Name { get; set; }
        public Type Type { get; set; }
    }

    public class RoutedEventArgs : EventArgs
    {
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public delegate void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e);

    public class DependencyPropertyChangedEventArgs : EventArgs
    {
    }

    public class PropertyMetadata
    {
        internal PropertyChangedCallback callback;

        public PropertyMetadata(PropertyChangedCallback propertyChangedCallback)
        {
            callback = propertyChangedCallback;
        }
    }

    public class DependencyProperty
    {
        internal Type propertyType;
        internal PropertyMetadata metadata;

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType,
            PropertyMetadata typeMetadata)
        {
            DependencyProperty p = new DependencyProperty();
            p.propertyType = propertyType;
            p.metadata = typeMetadata;
            return p;
        }
    }

    public class DependencyObject
    {
        private Dictionary<DependencyProperty, object> values = new Dictionary<DependencyProperty, object>();

        public object GetValue(DependencyProperty dp)
        {
            object value;
            if (values.TryGetValue(dp, out value))
                return value;
            return dp.propertyType.IsValueType ? Activator.CreateInstance(dp.propertyType) : null;
        }

        public void SetValue(DependencyProperty dp, object value)
        {
            object old = GetValue(dp);
            values[dp] = value;
            // The callback gets empty event arguments with no OldValue, NewValue or Property,
            // unlike Silverlight.
            if (!Equals(old, value) && dp.metadata != null)
                dp.metadata.callback(this, new DependencyPropertyChangedEventArgs());
        }
    }

    public struct Point
    {
        public Point(double x, double y)
            : this()
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }
    }

    public class UIElement : DependencyObject
    {
        public UIElement()
        {
            Opacity = 1;
        }

        public double Opacity { get; set; }

        public event System.Windows.Input.MouseEventHandler MouseMove;

        /// <summary>
        /// Raises MouseMove as the mouse moves to a position relative to this element.
        /// </summary>
        public void RaiseMouseMove(Point position)
        {
            if (MouseMove != null)
                MouseMove(this, new System.Windows.Input.MouseEventArgs(position));
        }
    }

    public class FrameworkElement : UIElement
    {
        public event RoutedEventHandler Loaded;

        /// <summary>
        /// The rendered size, given by the host: nothing here computes layout.
        /// </summary>
        public double ActualWidth { get; set; }
        public double ActualHeight { get; set; }

        internal void RaiseLoaded()
        {
            if (Loaded != null)
                Loaded(this, new RoutedEventArgs());
        }
    }

    public class SilverlightHost
    {
        /// <summary>
        /// The application's own address, set by the host (the plug-in takes the .xap's).
        /// </summary>
        public Uri Source { get; set; }
    }

    public class Application
    {
        private UIThread thread = new UIThread();
        private UIElement rootVisual;

        public Application()
        {
            Current = this;
            Host = new SilverlightHost();
            SynchronizationContext.SetSynchronizationContext(thread);
        }

        public static Application Current { get; private set; }

        public SilverlightHost Host { get; private set; }

        /// <summary>
        /// Setting it raises the element's Loaded, as the root enters the page.
        /// </summary>
        public UIElement RootVisual
        {
            get { return rootVisual; }
            set
            {
                rootVisual = value;
                if (value is FrameworkElement)
                    ((FrameworkElement)value).RaiseLoaded();
            }
        }

        /// <summary>
        /// Runs the work posted to this application's thread until no asynchronous operation
        /// that was started on it is pending. Returns false if that takes longer than timeout.
        /// </summary>
        public bool RunPending(TimeSpan timeout)
        {
            return thread.Run(DateTime.UtcNow + timeout);
        }

        /// <summary>
        /// Posted work runs only while RunPending is running, on the thread that calls it, unlike
        /// Silverlight, whose UI thread dispatches its queue all the time.
        /// </summary>
        private class UIThread : SynchronizationContext
        {
            private BlockingCollection<Action> queue = new BlockingCollection<Action>();
            private int operations = 0;

            public override void Post(SendOrPostCallback d, object state)
            {
                queue.Add(delegate { d(state); });
            }

            public override void OperationStarted()
            {
                Interlocked.Increment(ref operations);
            }

            public override void OperationCompleted()
            {
                Interlocked.Decrement(ref operations);
                queue.Add(delegate { });
            }

            public bool Run(DateTime end)
            {
                Action work;
                while (operations > 0 || queue.Count > 0)
                {
                    TimeSpan left = end - DateTime.UtcNow;
                    if (left < TimeSpan.Zero || !queue.TryTake(out work, left))
                        return false;
                    work();
                }
                return true;
            }
        }
    }
}

namespace System.Windows.Browser
{
    public static class HttpUtility
    {
        public static string HtmlDecode(string html)
        {
            return System.Net.WebUtility.HtmlDecode(html);
        }
    }
}
