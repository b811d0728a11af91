/*
 * Serves the folder in the first argument over a local HTTP server and hosts a
 * SilverlightChartViewer on the page named in the second. It runs the application's pending work
 * until loading settles, then prints the image's address and pixel size. For each further x,y
 * argument it prints whether a tooltip shows at that point. The exit code is 2 when arguments are
 * missing, 1 when the work does not settle within 10 seconds, and 0 otherwise, including when no
 * image came.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using ChartDirector;

namespace ChartViewerExample
{
    /// <summary>
    /// Does the host's part for a SilverlightChartViewer: serves a chart page from a folder, loads
    /// it, then prints the image and the tooltip shown at each point.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: ChartViewerExample <folder> <page> [x,y ...]");
                return 2;
            }
            using (ChartServer server = new ChartServer(args[0]))
            {
                Application application = new Application();
                // The stub SilverlightHost has no address of its own, so the server's root address
                // is given to it here, as a page's host would have one.
                application.Host.Source = server.Address;
                SilverlightChartViewer viewer = new SilverlightChartViewer();
                viewer.Source = new Uri(server.Address, args[1]).ToString();
                application.RootVisual = viewer;
                // RunPending gives false once 10 seconds pass with an asynchronous operation still
                // counted and no queued work left to take.
                if (!application.RunPending(TimeSpan.FromSeconds(10)))
                {
                    Console.WriteLine("the page did not answer in time");
                    return 1;
                }

                BitmapImage image = viewer.Image.Source as BitmapImage;
                if (image == null)
                {
                    Console.WriteLine("no image came");
                    return 0;
                }
                Console.WriteLine("image " + image.UriSource + ", " + image.PixelWidth + " x " + image.PixelHeight + " pixels");
                // Nothing in the stub computes layout, so the displayed size is set to the image's
                // own pixel size, as if the image were shown at its natural size.
                viewer.Image.ActualWidth = image.PixelWidth;
                viewer.Image.ActualHeight = image.PixelHeight;
                for (int i = 2; i < args.Length; i++)
                {
                    // xy[1] throws IndexOutOfRangeException when an argument has no comma, and
                    // double.Parse throws FormatException when a part is not a number.
                    string[] xy = args[i].Split(',');
                    viewer.Image.RaiseMouseMove(new Point(double.Parse(xy[0]), double.Parse(xy[1])));
                    ToolTip tip = (ToolTip)ToolTipService.GetToolTip(viewer.Image);
                    // A tooltip counts as shown only when it is open and fully opaque, the same
                    // test the unit tests' Tip helper uses.
                    if (tip.IsOpen && tip.Opacity == 1)
                        Console.WriteLine(args[i] + ": tooltip \"" + tip.Content + "\"");
                    else
                        Console.WriteLine(args[i] + ": no tooltip");
                }
            }
            return 0;
        }
    }
}
