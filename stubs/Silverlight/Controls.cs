// Stands in for the Silverlight runtime (a browser plug-in that can't be had here): the controls,
// input and media types that SilverlightChartViewer calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Xml.Linq;
using StbImageSharp;

namespace System.Windows.Controls
{
    public class Control : FrameworkElement
    {
        private Dictionary<string, DependencyObject> templateChildren = new Dictionary<string, DependencyObject>();

        public object DefaultStyleKey { get; set; }

        /// <summary>
        /// Creates the named elements of the ControlTemplate of the default style that
        /// Themes/generic.xaml, in the assembly of the DefaultStyleKey type, holds for that type.
        /// </summary>
        public bool ApplyTemplate()
        {
            Type type = (Type)DefaultStyleKey;
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            Stream xaml = type.Assembly.GetManifestResourceStream("Themes/generic.xaml");
            if (xaml == null)
                return false;
            foreach (XElement style in XDocument.Load(xaml).Root.Elements())
            {
                string target = (string)style.Attribute("TargetType");
                if (style.Name.LocalName != "Style" || target == null || target.Substring(target.IndexOf(':') + 1) != type.Name)
                    continue;
                // Only elements with an x:Name are created, each as a bare new instance of the
                // stub type of that name with none of the XAML's attributes or nesting applied,
                // unlike Silverlight, which builds the whole template tree.
                foreach (XElement e in style.Descendants())
                    if (e.Attribute(x + "Name") != null)
                        templateChildren[e.Attribute(x + "Name").Value] = (DependencyObject)Activator.CreateInstance(
                            typeof(Control).Assembly.GetType("System.Windows.Controls." + e.Name.LocalName, true));
                return true;
            }
            return false;
        }

        protected DependencyObject GetTemplateChild(string childName)
        {
            DependencyObject child;
            templateChildren.TryGetValue(childName, out child);
            return child;
        }
    }

    public class Image : FrameworkElement
    {
        public System.Windows.Media.ImageSource Source { get; set; }
        public System.Windows.Media.Stretch Stretch { get; set; }
    }

    public class ToolTip : Control
    {
        public double HorizontalOffset { get; set; }
        public double VerticalOffset { get; set; }
        public object Content { get; set; }
        public bool IsOpen { get; set; }
    }

    public static class ToolTipService
    {
        private static readonly DependencyProperty ToolTipProperty =
            DependencyProperty.Register("ToolTip", typeof(object), typeof(ToolTipService), null);

        public static object GetToolTip(DependencyObject element)
        {
            return element.GetValue(ToolTipProperty);
        }

        public static void SetToolTip(DependencyObject element, object value)
        {
            element.SetValue(ToolTipProperty, value);
        }
    }
}

namespace System.Windows.Input
{
    public class MouseEventArgs : RoutedEventArgs
    {
        private Point position;

        internal MouseEventArgs(Point position)
        {
            this.position = position;
        }

        /// <summary>
        /// The position relative to the element that raised the event: nothing here computes layout.
        /// </summary>
        public Point GetPosition(UIElement relativeTo)
        {
            return position;
        }
    }

    public delegate void MouseEventHandler(object sender, MouseEventArgs e);
}

namespace System.Windows.Media
{
    public enum Stretch
    {
        None,
        Fill,
        Uniform,
        UniformToFill
    }

    public abstract class ImageSource : DependencyObject
    {
    }
}

namespace System.Windows.Media.Imaging
{
    public class BitmapImage : ImageSource
    {
        private static readonly HttpClient client = new HttpClient();
        private Uri uriSource;

        /// <summary>
        /// Setting it downloads the image and reads its pixel size (0 where it isn't an image).
        /// </summary>
        public Uri UriSource
        {
            get { return uriSource; }
            set
            {
                uriSource = value;
                // The download blocks inside the setter, unlike Silverlight, where a BitmapImage
                // loads asynchronously and its pixel size is known only after ImageOpened.
                using (HttpResponseMessage reply = client.Send(new HttpRequestMessage(HttpMethod.Get, value)))
                {
                    ImageInfo? info = ImageInfo.FromStream(reply.Content.ReadAsStream());
                    PixelWidth = info.HasValue ? info.Value.Width : 0;
                    PixelHeight = info.HasValue ? info.Value.Height : 0;
                }
            }
        }

        public int PixelWidth { get; private set; }
        public int PixelHeight { get; private set; }
    }
}
