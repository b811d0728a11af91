/*
 * Displays a chart image and its hover tooltips, both taken from an HTML fragment fetched from the
 * Source URL. When the control loads, or when Source or Stretch changes after that, applySource
 * posts an empty request to that URL. OnImageLoaded then loads the first img tag's src as the
 * bitmap and builds a ChartClickHandler from the map element. On each mouse move, the pointer
 * position is scaled to bitmap pixels, and the title of the matching area is shown in the tooltip.
 * The image, imageMap and the tooltip are shared state, and all of it is set up in the Loaded
 * handler.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Net;

namespace ChartDirector
{
    /// <summary>
    /// The control template must provide an Image named ChartImage, because the Loaded handler
    /// casts the template child to Image.
    /// </summary>
    [TemplatePart(Name = "ChartImage", Type = typeof(Image))]
    public class SilverlightChartViewer : Control
    {
        private Image image = null;
        /// <summary>
        /// Stays null until a response containing a map element has been parsed, and is reset to
        /// null on every response, so no tooltips show until then.
        /// </summary>
        private ChartClickHandler imageMap = null;

        public SilverlightChartViewer()
        {
            this.DefaultStyleKey = typeof(SilverlightChartViewer);
            this.Loaded += new RoutedEventHandler(SilverlightChartViewer_Loaded);
        }

        /// <summary>
        /// Setup waits for Loaded rather than the constructor, because the template child and its
        /// tooltip can only be reached once the template is applied.
        /// </summary>
        private void SilverlightChartViewer_Loaded(object sender, RoutedEventArgs e)
        {
            this.ApplyTemplate();
            image = (Image)GetTemplateChild("ChartImage");

            ToolTip t = new ToolTip();
            t.HorizontalOffset = 8;
            t.VerticalOffset = 8;
            // The tooltip starts out invisible, so an empty tooltip is never shown before the
            // pointer reaches a hot spot.
            t.Opacity = 0;
            ToolTipService.SetToolTip(image, t);
            image.MouseMove += new MouseEventHandler(OnImageMouseMove);

            // This is the first fetch. OnSourceChanged skips fetching while image is still null,
            // so property values set before Loaded are picked up here.
            applySource();
        }

        public Image Image
        {
            get { return image; }
        }

        void OnImageMouseMove(object sender, MouseEventArgs e)
        {
            showToolTip(getToolTipText(e));
        }

        /// <summary>
        /// A null or empty text hides the tooltip through Opacity instead of closing it. Closing
        /// and reopening the tooltip for non-empty text makes it appear at the current pointer
        /// position.
        /// </summary>
        private void showToolTip(string t)
        {
            ToolTip tt = (ToolTip) ToolTipService.GetToolTip(image);
            if (tt != null)
            {
                tt.Content = t;
                if (t == null || "".Equals(t))
                    tt.Opacity = 0;
                else
                {
                    tt.Opacity = 1;
                    tt.IsOpen = false;
                    tt.Content = t;
                    tt.IsOpen = true;
                }
            }
        }

        private string getToolTipText(MouseEventArgs e)
        {
            if (imageMap == null)
                return null;
            // The map coordinates are in bitmap pixels, while the mouse position is in displayed
            // units. For example, a 400 pixel wide bitmap shown 200 units wide gives a ratio of 2,
            // so a mouse X of 50 is tested as 100.
            double xratio = ((BitmapImage)image.Source).PixelWidth / image.ActualWidth;
            double yratio = ((BitmapImage)image.Source).PixelHeight / image.ActualHeight;
            Hashtable area = imageMap.getHotSpot((int)(xratio * e.GetPosition(image).X),
                (int)(yratio * e.GetPosition(image).Y));
            // Areas whose title attribute is empty still produce a key, because toCollection
            // always stores title, so in that case an empty string is returned and the tooltip
            // hides.
            if (area == null || !area.ContainsKey("title"))
                return null;
            return area["title"];
        }
        
        public string Source
        {
            get { return (string)GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }

        /// <summary>
        /// The change callback refetches the whole fragment whenever the value changes, but only
        /// once the control has loaded.
        /// </summary>
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.Register("Source", typeof(string), typeof(SilverlightChartViewer),
            new PropertyMetadata(new PropertyChangedCallback(OnSourceChanged)));

        private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            SilverlightChartViewer that = (SilverlightChartViewer)d;
            if (that.image != null)
                that.applySource();
        }

        public Stretch Stretch
        {
            get { return (Stretch)GetValue(StretchProperty); }
            set { SetValue(StretchProperty, value); }
        }

        /// <summary>
        /// Stretch uses the same callback as Source, so changing it also triggers a new fetch.
        /// </summary>
        public static readonly DependencyProperty StretchProperty =
            DependencyProperty.Register("Stretch", typeof(Stretch), typeof(SilverlightChartViewer),
            new PropertyMetadata(new PropertyChangedCallback(OnSourceChanged)));

        /// <summary>
        /// UploadStringAsync with an empty body sends a POST to Source, which may be relative or
        /// absolute. Each call creates its own WebClient, so overlapping requests each end in
        /// OnImageLoaded.
        /// </summary>
        private void applySource()
        {
            WebClient webClient = new WebClient();
            webClient.UploadStringCompleted += 
                new UploadStringCompletedEventHandler(OnImageLoaded);
            webClient.UploadStringAsync(new Uri(Source, UriKind.RelativeOrAbsolute), "");
        }

        void OnImageLoaded(object sender, UploadStringCompletedEventArgs e)
        {
            if (e.Cancelled)
                return;

            // The old map and tooltip are cleared before the response is checked, so a failed
            // request leaves no stale hot spots.
            imageMap = null;
            showToolTip(null);
            if (e.Error != null) { 
                // On error the picture is cleared as well, so the control shows nothing rather
                // than a chart that no longer matches.
                image.Source = null; 
                return; 
            }

            string s = e.Result;
            // Tags are searched in a lowercase copy, but substrings are cut from the original
            // text. This works because ToLower keeps each character at the same index.
            string lowerCase = s.ToLower();

            int startPos = 0;
            int pos = lowerCase.IndexOf("<img ", startPos);
            if (pos >= startPos)
            {
                startPos = lowerCase.IndexOf(">", pos);
                if (startPos >= 0)
                {
                    // The fragment runs from "<img " through its first '>', so only the first img
                    // tag's attributes are parsed.
                    string imgElement = s.Substring(pos, startPos - pos + 1);
                    parseFragment(imgElement);
                }
            }

            startPos = 0;
            int mapStartPos = lowerCase.IndexOf("<map ", startPos);
            if (mapStartPos < startPos)
                return; //no image map

            startPos = lowerCase.IndexOf("/map>", mapStartPos);
            if (startPos < 0)
                return; //no < /map >

            // Adding 5 keeps the whole "/map>" in the substring, so the last area tag and the
            // closing tag both appear among the handler's split pieces.
            string areaMap = s.Substring(mapStartPos, startPos - mapStartPos + 5);
            imageMap = new ChartClickHandler(areaMap);
        }

        private void parseFragment(string f)
        {
            // Group 1 captures the opening quote and the backreference \1 requires the same quote
            // to close, while group 2 lazily takes the URL between them.
            Regex re = new Regex("src\\w*=\\w*(['\"])(.*?)\\1", RegexOptions.IgnoreCase);
            Match m = re.Match(f);
            if (m.Success)
            {
                BitmapImage img = new BitmapImage();
                // The src is HTML-decoded and then resolved against the URI the application was
                // loaded from, so relative chart URLs point next to it.
                img.UriSource = new Uri(Application.Current.Host.Source, 
                    HttpUtility.HtmlDecode(m.Groups[2].ToString()));
                image.Source = img;
            }
        }

        /// <summary>
        /// A string-to-string dictionary. Indexing it with a missing key throws, so callers check
        /// ContainsKey first or rely on keys that are always added.
        /// </summary>
        internal class Hashtable : Dictionary<string, string>
        {
            public Hashtable()
            {}
        }

        internal class ChartClickHandler
        {
            private string[] lines;
            /// <summary>
            /// Attribute dictionaries built lazily, one per split piece, the first time that piece
            /// is hit.
            /// </summary>
            private SilverlightChartViewer.Hashtable[] avlists;
            private int[][] coords;
            /// <summary>
            /// Index of the last area returned, or -1 when there is none or caching is disabled for
            /// it.
            /// </summary>
            private int lastHit;
            public ChartClickHandler(string areaMap)
            {
                lastHit = -1;
                // Splitting on '>' puts one tag per piece. Pieces without a coords attribute, such
                // as the map tags, get null coordinates and are never matched.
                lines = areaMap.Split('>');
                coords = new int[lines.Length][];
                avlists = new SilverlightChartViewer.Hashtable[lines.Length];
                char[] delim = { ',' };
                for (int i = 0; i < lines.Length; i++)
                {
                    String[] cds = getAttr(lines[i], "coords").Split(delim);
                    // Three numbers mean a circle, four a rectangle, and more an x,y polygon.
                    // Fewer than three leave the piece unmatchable.
                    if (cds.Length >= 3)
                    {
                        int[] c = new int[cds.Length];
                        for (int j = 0; j < cds.Length; j++)
                            c[j] = Convert.ToInt32(cds[j]);
                        coords[i] = c;
                    }
                    else
                        coords[i] = null;
                }
            }

            public SilverlightChartViewer.Hashtable getHotSpot(int x, int y)
            {
                if (coords == null)
                    return null;

                //check the last hit area first for efficiency
                if (lastHit >= 0)
                    if (coords.Length > 200 && inShape(coords[lastHit], x, y))
                        return avlists[lastHit];

                for (int i = 0; i < coords.Length; i++)
                    if (coords[i] != null && inShape(coords[i], x, y))
                    {
                        if (avlists[i] == null)
                            avlists[i] = toCollection(lines[i]);

                        // The path key always exists, because URLtoHashtable adds it for every
                        // area.
                        string p = avlists[i]["path"];
                        // A path starting with "!" or "~!" turns off last-hit caching for that
                        // area, so the next lookup scans again from the start.
                        if (p != null && ((p.Length > 0 && p[0] == '!') || (p.Length > 1 && p[0] == '~' && p[1] == '!')))
                            lastHit = -1;
                        else
                            lastHit = i;
                        return avlists[i];
                    }

                lastHit = -1;
                return null;
            }

            private bool inShape(int[] xy, int x, int y)
            {
                // Circle test using squared distances. For example, with centre (50,50) and radius
                // 10, the point (56,58) gives 36+64=100, which is at most 100, so it is inside.
                if (xy.Length == 3)
                {
                    //circle
                    return (x - xy[0]) * (x - xy[0]) + (y - xy[1]) * (y - xy[1]) <= xy[2] * xy[2];
                }
                else if (xy.Length == 4)
                {
                    //rectangle encyclosing  (xy[0],xy[1]) and (xy[2],xy[3])
                    return ((x >= xy[0] && x <= xy[2]) ||
                            (x >= xy[2] && x <= xy[0])) &&
                            ((y >= xy[1] && y <= xy[3]) ||
                            (y >= xy[3] && y <= xy[1]));
                }
                else
                {
                    //polygon
                    int i = xy.Length - 2;
                    // Even-odd ray casting. Each edge that crosses the point's row to the right of
                    // the point flips r.
                    bool r = false;

                    for (int j = 0; j < xy.Length; j += 2)
                    {
                        // The half-open test counts a vertex shared by two edges once, and it
                        // skips horizontal edges, so the division below never divides by zero.
                        if (((y >= xy[j + 1]) && (y < xy[i + 1])) || ((y >= xy[i + 1]) && (y < xy[j + 1])))
                        {
                            double x1 = (((xy[j] - xy[i]) * ((double)y - xy[i + 1]) / (xy[j + 1] - xy[i + 1])) + xy[i]);
                            // A point within 0.01 of an edge counts as inside.
                            if (Math.Abs(x - x1) < 0.01)
                                return true;
                            if (x < x1)
                                r = !r;
                        }
                        // i trails j, so each step tests the edge from the previous vertex. It
                        // starts at the last vertex so that the closing edge is included.
                        i = j;
                    }
                    return r;
                }
            }

            /// <summary>
            /// Returns the value of an attribute in a string of HTML expression.
            /// </summary>
            /// <param name="s">The HTML expression.</param>
            /// <param name="attr">The name of the attribute.</param>
            /// <returns>The value of the attribute. Returns an empty string if the attirubte
            /// is not found.</returns>
            private string getAttr(String s, String attr)
            {
                //find the start pos of the attr
                int pos = s.ToUpper().IndexOf(attr.ToUpper() + "=");
                if (pos < 0)
                    return "";

                //extract attribute value (should be inside a quote like "..." or '...')
                String endQuote = s.Substring(pos + attr.Length + 1, 1);
                // For a quoted value, the character right after "=" is the quote. For example,
                // with coords="1,2,3", the character at pos+7 is the double quote.
                if (endQuote != "\"" && endQuote != "'")
                {
                    //invalid html - attribute value is not inside a qoute. we can still handle
                    //it by treating a space as the end of the value.
                    endQuote = " ";
                    // Decreasing pos here means the shared pos += attr.Length + 2 lands just after
                    // "=" for unquoted values instead of one character further on.
                    --pos;
                }
                pos += attr.Length + 2;
                int pos2 = s.IndexOf(endQuote, pos);

                // When no closing quote or space is found, the value runs to the end of the
                // string.
                return (pos2 >= pos) ? s.Substring(pos, pos2 - pos) : s.Substring(pos);
            }

            /// <summary>
            /// Divides a string of HTML expression into a collection of (attribute, value) pairs.
            /// </summary>
            /// <param name="s">The HTML expression.</param>
            /// <returns>The (attribute, value) pairs as a Hashtable.</returns>
            private SilverlightChartViewer.Hashtable toCollection(String s)
            {
                //get the values from href
                SilverlightChartViewer.Hashtable ret = URLtoHashtable(getAttr(s, "href"));

                //get the values from the coords
                ret["coords"] = getAttr(s, "coords");

                ret["title"] = unEscapeHTML(getAttr(s, "title"));
                return ret;
            }

            /// <summary>
            /// Divides a URL string into a collection of (parater name, paramater value) pairs.
            /// </summary>
            /// <param name="s">The URL string.</param>
            /// <returns>The (parater name, paramater value) pairs as a Hashtable.</returns>
            private SilverlightChartViewer.Hashtable URLtoHashtable(String s)
            {
                // Query values are URL-unescaped, and the href as a whole is first HTML-unescaped,
                // so "&#38;" separators become '&' before splitting.
                SilverlightChartViewer.Hashtable ret = new SilverlightChartViewer.Hashtable();

                s = unEscapeHTML(s);
                string path, qs;
                int queryPos = s.IndexOf('?');
                // A '?' that is missing or last leaves the query null, and the whole string
                // becomes the path.
                if (queryPos == -1 || queryPos >= s.Length - 1)
                {
                    path = s;
                    qs = null;
                }
                else
                {
                    path = s.Substring(0, queryPos);
                    qs = s.Substring(queryPos + 1);
                }
                ret.Add("path", path);

                if (qs != null)
                    foreach (string q in qs.Split('&'))
                    {
                        string key, val;
                        queryPos = q.IndexOf('=');
                        // A piece without "=", or ending in "=", is stored whole as the key with
                        // an empty value.
                        if (queryPos == -1 || queryPos >= q.Length - 1)
                        {
                            key = q;
                            val = "";
                        }
                        else
                        {
                            key = q.Substring(0, queryPos);
                            val = unEscapeURL(q.Substring(queryPos + 1));
                        }

                        // A repeated key joins its values with U+001F. For example, "x=1&x=2"
                        // stores x as "1", U+001F, "2".
                        if (ret.ContainsKey(key))
                            ret[key] = ret[key] + '\u001f' + val;
                        else
                            ret[key] = val;
                    }

                return ret;
            }

            /// <summary>
            /// Unescape HTML numeric character references. Note that invalid expression
            /// will be left as-is.
            /// </summary>
            /// <param name="s">The text to unescape.</param>
            /// <returns>The unescaped text.</returns>
            private string unEscapeHTML(String s)
            {
                // Each "&#number;" reference is replaced by its character. When the number is not
                // valid, or there is no ';', the exception is swallowed and the text is left as it
                // is, and the search continues after that '&'.
                for(int i = s.IndexOf("&#"); i >= 0; i = s.IndexOf("&#", i + 1))
                {
                    int j = s.IndexOf(";", i);
                    try
                    {
                        s = s.Substring(0, i) + Convert.ToChar(Convert.ToInt32(s.Substring(i + 2, j - i - 2))) + s.Substring(j + 1);
                    }
                    catch
                    {
                    }
                }
                return s;
            }

            /// <summary>
            /// Unescape an URL by unescaping the escaped characters. Note that invalid expression
            /// will be left as-is.
            /// </summary>
            /// <param name="s">The url to unescape.</param>
            /// <returns>The unescaped url.</returns>
            private string unEscapeURL(String s)
            {
                // The loop stops at a '%' that is the last character, since no hex pair can follow
                // it.
                for (int i = s.IndexOf("%"); i >= 0 && i < s.Length - 1; i = s.IndexOf("%", i + 1))
                {
                    try
                    {
                        // Two hex digits become one character, so "%41" becomes "A". Invalid or
                        // short pairs throw and are skipped, leaving the '%' in the text.
                        s = s.Substring(0, i) + Convert.ToChar(Convert.ToInt32(s.Substring(i + 1, 2), 16)) + s.Substring(i + 3);
                    }
                    catch
                    {
                    }
                }
                return s;
            }
        }
    }
}
