/*
 * Tests the SilverlightChartViewer against a ChartServer serving a temporary folder that holds a
 * blank 400 x 300 PNG and the pages each test writes. Host builds an Application whose host
 * address is the server's, points the viewer at a page, and makes the viewer the root visual. It
 * then runs pending work until loading settles and sets the image's displayed size to 400 x 300,
 * since the stub computes no layout. TipAt moves the mouse over the image and reads the tooltip,
 * which counts only when it is open and fully opaque. xUnit makes a new instance for each test, so
 * each test gets its own folder and server, which Dispose removes.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Xunit;

namespace ChartDirector.Tests
{
    public class SilverlightChartViewerTests : IDisposable
    {
        // a blank 400 x 300 PNG
        private const string Png = "iVBORw0KGgoAAAANSUhEUgAAAZAAAAEsAQAAAADFzNhvAAAAR0lEQVR42u3LoQEAAAwCIP9/Wi9YWIdO+hZFURRFURRFURRFURRFURRFURRFURRFURRFURRFURRFURRFURRFURRFURRFUW4DsSNgz1w6JtQAAAAASUVORK5CYII=";

        /// <summary>
        /// The map holds a rect, a circle and a polygon with titles, and a rect with only an href;
        /// the entities &amp;amp; and &amp;#37; appear decoded in the expected URIs and tooltips.
        /// </summary>
        private const string Chart = "<p><img src=\"chart.png?id=7&amp;w=400\" usemap=\"#m\"></p>\n<map name=\"m\">\n"
            + "<area shape=\"rect\" coords=\"20,200,60,280\" href=\"bar.html?day=Mon&amp;v=40\" title=\"Monday: 40\">\n"
            + "<area shape=\"circle\" coords=\"150,100,30\" title=\"Profit: 25&#37;\">\n"
            + "<area shape=\"poly\" coords=\"220,250,300,150,380,250\" title=\"Trend\">\n"
            + "<area shape=\"rect\" coords=\"300,20,380,60\" href=\"legend.html\">\n</map>";

        /// <summary>
        /// Field initializers run before the constructor, so the folder exists when the PNG is
        /// written into it.
        /// </summary>
        private string folder = Directory.CreateTempSubdirectory().FullName;
        private ChartServer server;
        private Application application;
        private SilverlightChartViewer viewer;

        public SilverlightChartViewerTests()
        {
            File.WriteAllBytes(Path.Combine(folder, "chart.png"), Convert.FromBase64String(Png));
            server = new ChartServer(folder);
        }

        public void Dispose()
        {
            server.Dispose();
            Directory.Delete(folder, true);
        }

        private void Write(string page, string html)
        {
            File.WriteAllText(Path.Combine(folder, page), html);
        }

        /// <summary>
        /// Hosts the viewer on the page, as the plug-in and its page would, at its pixel size.
        /// </summary>
        private void Host(string page)
        {
            application = new Application();
            application.Host.Source = server.Address;
            viewer = new SilverlightChartViewer();
            viewer.Source = new Uri(server.Address, page).ToString();
            application.RootVisual = viewer;
            Handled();
            viewer.Image.ActualWidth = 400;
            viewer.Image.ActualHeight = 300;
        }

        private void Handled()
        {
            // Fails the test when the viewer's asynchronous work has not settled within 10
            // seconds.
            Assert.True(application.RunPending(TimeSpan.FromSeconds(10)));
        }

        private string Tip()
        {
            ToolTip tip = (ToolTip)ToolTipService.GetToolTip(viewer.Image);
            return tip.IsOpen && tip.Opacity == 1 ? (string)tip.Content : null;
        }

        private string TipAt(double x, double y)
        {
            viewer.Image.RaiseMouseMove(new Point(x, y));
            return Tip();
        }

        [Fact]
        public void ShowsTheImageOfThePageResolvedAgainstTheHost()
        {
            Directory.CreateDirectory(Path.Combine(folder, "pages"));
            Write("pages/chart.html", Chart);
            Host("pages/chart.html");

            BitmapImage image = (BitmapImage)viewer.Image.Source;
            // The page is at /pages/chart.html, so "chart.png" relative to the page would be
            // /pages/chart.png, which the server answers with 404. The expected /chart.png is
            // resolved against the host's root address, and the real PNG there gives 400 x 300.
            Assert.Equal(new Uri(server.Address, "chart.png?id=7&w=400"), image.UriSource);
            Assert.Equal(400, image.PixelWidth);
            Assert.Equal(300, image.PixelHeight);
        }

        [Fact]
        public void ShowsTheTitleOfTheAreaUnderTheMouse()
        {
            Write("chart.html", Chart);
            Host("chart.html");

            Assert.Equal("Monday: 40", TipAt(40, 240));
            Assert.Equal("Profit: 25%", TipAt(150, 100));
            // At y = 220 the triangle spans x from 244 to 356, so 300 is inside.
            Assert.Equal("Trend", TipAt(300, 220));
            // The circle has centre 150,100 and radius 30; 172,122 lies about 31.1 from the
            // centre, so it is outside even though it is within the square 120..180 x 70..130.
            Assert.Null(TipAt(172, 122)); // in the circle's square, outside the circle
            // At y = 160 the triangle's left edge is at x = 220 + (250 - 160) * 0.8 = 292, so 230
            // falls outside it.
            Assert.Null(TipAt(230, 160)); // in the polygon's box, outside the polygon
            Assert.Null(TipAt(340, 40)); // in the area with no title

            // At half the pixel size, 150,110 maps to 300,220 in image pixels, the point inside
            // the triangle above.
            viewer.Image.ActualWidth = 200;
            viewer.Image.ActualHeight = 150;
            Assert.Equal("Trend", TipAt(150, 110));
        }

        [Fact]
        public void LoadsAgainOnSourceAndStretchAndClearsWhenThePageFails()
        {
            Write("chart.html", Chart);
            // This area has no shape attribute, and the test expects its coords to act as a
            // rectangle.
            Write("other.html", "<img src=\"chart.png?v=2\"><map name=\"o\"><area coords=\"0,0,10,10\" title=\"Other\"></map>");
            Host("chart.html");

            viewer.Source = new Uri(server.Address, "other.html").ToString();
            Handled();
            Assert.Equal(new Uri(server.Address, "chart.png?v=2"), ((BitmapImage)viewer.Image.Source).UriSource);
            Assert.Equal("Other", TipAt(5, 5));
            Assert.Null(TipAt(40, 240));

            Write("other.html", "<img src=\"chart.png?v=3\">");
            // other.html is rewritten without a map, and only the change of Stretch is expected to
            // load it again, which gives image v=3 and no tooltips.
            viewer.Stretch = Stretch.Fill;
            Handled();
            Assert.Equal(new Uri(server.Address, "chart.png?v=3"), ((BitmapImage)viewer.Image.Source).UriSource);
            Assert.Null(TipAt(5, 5));

            viewer.Source = new Uri(server.Address, "chart.html").ToString();
            Handled();
            Assert.Equal("Monday: 40", TipAt(40, 240));
            // The server answers 404 for missing.html, and the viewer is expected to clear both
            // the image and the tooltip, even at a point that had a title before.
            viewer.Source = new Uri(server.Address, "missing.html").ToString();
            Handled();
            Assert.Null(viewer.Image.Source);
            Assert.Null(Tip());
            Assert.Null(TipAt(40, 240));
        }
    }
}
