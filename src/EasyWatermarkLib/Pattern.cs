/*
 * Renders watermark patterns onto images and stores them as XML. Pattern holds metadata and a
 * LayerCollection, and every GetImage overload ends in the (Image, width, height) overload. That
 * overload scales the source into a new bitmap. It then draws each enabled layer, from the last
 * index to the first, as text, border or image, either placed by Position flags (Align) or tiled
 * over a grid (Fill). LoadXml, GetXml, Load and Save round-trip the public properties through
 * XmlSerializer, and Load records the edition that the next GetXml increments. Stop sets a flag
 * that only the Fill loops poll, and the Stopped or Completed event reports how a run ended.
 */
using System;
using System.Text;
using System.Reflection;
using System.Xml.Serialization;
using System.Xml;
using System.IO;

namespace EasyWatermarkLib
{
    /// <summary>
    /// Its public get/set properties, except those marked XmlIgnore, are what GetXml writes and
    /// LoadXml copies back.
    /// </summary>
    public class Pattern
    {
        #region Events
        /// <summary>
        /// Raised from a Fill loop when Stop was requested; GetImage then returns the partly drawn
        /// bitmap and Completed is not raised. The event args passed are null.
        /// </summary>
        public event EventHandler Stopped;
        /// <summary>
        /// Raised once all layers are drawn, before the Software tag is written; the event args
        /// passed are null.
        /// </summary>
        public event EventHandler Completed;
        #endregion
        #region Properties
        /// <summary>
        /// Gets or sets the Pattern's name
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Gets or sets the Pattern's description
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// Gets or sets the Pattern's author name
        /// </summary>
        public Object AuthorName { get; set; }
        /// <summary>
        /// Gets or sets the Pattern's author site
        /// </summary>
        public Object AuthorUrl { get; set; }
        /// <summary>
        /// Gets or sets the Pattern's creation date
        /// </summary>
        public DateTime DateCreated { get; set; }
        /// <summary>
        /// Gets or sets the Pattern's preview image
        /// </summary>
        public string PreviewImage { get; set; }
        /// <summary>
        /// Gets or sets the Pattern's edition
        /// </summary>
        public double Edition { get; set; }
        /// <summary>
        /// Gets or sets the Pattern's programn name
        /// </summary>
        public string ProgramName { get; set; }
        /// <summary>
        /// Gets or sets the Pattern's programn version
        /// </summary>
        public string ProgramVersion { get; set; }
        /// <summary>
        /// Gets or sets the Pattern's library version
        /// </summary>
        public string EALVersion { get; set; }
        /// <summary>
        /// Gets or sets custom value
        /// </summary>
        public Object Tag { get; set; }
        /// <summary>
        /// Gets or sets the Pattern's Layers
        /// </summary>
        public LayerCollection Layers { get; set; }

        /// <summary>
        /// True outside GetImage; GetImage clears it on entry and sets it again when it finishes or
        /// stops.
        /// </summary>
        private bool _IsStopped = true;
        /// <summary>
        /// Gets true, if the image processing is stopped
        /// </summary>
        [XmlIgnore]
        public bool IsStopped
        {
            get { return _IsStopped; }
        }
        #endregion

        /// <summary>
        /// Initialize an empty object
        /// </summary>
        public Pattern()
        {
            // Starts with an empty list so GetImage and GetXml can iterate it directly on a new
            // pattern.
            Layers = new LayerCollection();
        }
        /// <summary>
        /// Initialize the Pattern and load the file
        /// </summary>
        /// <param name="source"></param>
        public Pattern(String source)
        {
            Layers = new LayerCollection();
            // Any '<' marks the argument as XML text, otherwise it is a file path: "wm.xml" goes
            // to Load, "<Pattern>…" to LoadXml. Only the Load route records _Edition.
            if (source.IndexOf("<") == -1)
                Load(source);
            else
                LoadXml(source);
        }

        #region Serializer
        /// <summary>
        /// Loads the XML source
        /// </summary>
        /// <param name="source"></param>
        public void LoadXml(string source)
        {
            // XmlSerializer cannot fill an existing object, so the XML is read into a fresh
            // Pattern and its values are copied onto this one below.
            XmlSerializer s = new XmlSerializer(this.GetType(), new Type[] { typeof(Pattern) });
            // The string is re-encoded as UTF-8 bytes so XmlReader can read it from a stream.
            MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(source));
            try
            {
                object loaded;
                XmlReaderSettings settings = new XmlReaderSettings();
                // DTDs are skipped, and with no resolver no external resource is fetched while
                // reading.
                settings.DtdProcessing = DtdProcessing.Ignore;
                settings.XmlResolver = null;
                using (XmlReader r = XmlReader.Create(ms, settings))
                    loaded = s.Deserialize(r);
                // Copies every property this instance can write and that lacks XmlIgnore, Layers
                // included; the read-only IsStopped and private fields such as _Edition keep their
                // current values.
                foreach (PropertyInfo p in loaded.GetType().GetProperties())
                {
                    PropertyInfo thisProp = GetType().GetProperty(p.Name);
                    if (thisProp != null && thisProp.CanWrite && AllowXmlSerialization(thisProp))
                        thisProp.SetValue(this, p.GetValue(loaded, null), null);
                }
            }
            finally
            {
                if (ms != null) ms.Dispose();
            }
        }
        /// <summary>
        /// Gets the XMl representation of the pattern
        /// </summary>
        /// <returns></returns>
        public string GetXml()
        {
            // Any exception while filling these metadata fields is swallowed so serialization
            // still runs; for example, GetEntryAssembly returns null when the process has no
            // managed entry point.
            try
            {
                // A pattern never saved gets the current time once; later saves keep it.
                if (DateCreated == DateTime.MinValue)
                    DateCreated = DateTime.Now;
                // The edition is bumped by 0.0001 from the value recorded at Load, not from
                // Edition itself: a loaded 1.0003 saves as 1.0004, and a pattern never loaded
                // saves as 0.0001 each time.
                Edition = Math.Round(_Edition + 0.0001, 4);
                // Records the version of the assembly that contains Pattern.
                EALVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                if (string.IsNullOrEmpty(ProgramName))
                {
                    // Program name and version come from the entry assembly only when no name is
                    // set, so a loaded pattern keeps the name stored in its XML.
                    ProgramName = Assembly.GetEntryAssembly().GetName().Name;
                    ProgramVersion = Assembly.GetEntryAssembly().GetName().Version.ToString();
                }
            }
            catch { }
            using (MemoryStream ms = new MemoryStream())
            {
                // The writer must be disposed, which flushes its buffer, before ms.ToArray reads
                // the bytes.
                using (XmlTextWriter w = new XmlTextWriter(ms, Encoding.UTF8))
                {
                    w.Formatting = Formatting.Indented;
                    XmlSerializer s = new XmlSerializer(this.GetType(), new Type[] { typeof(Pattern) });
                    s.Serialize(w, this);
                }
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }
        private bool AllowXmlSerialization(PropertyInfo p)
        {
            // Looks only at attributes declared directly on the property (inherit is false).
            object[] o = p.GetCustomAttributes(typeof(XmlIgnoreAttribute), false);
            if (o != null && o.Length > 0)
                return false;
            return true;
        }
        #endregion
        /// <summary>
        /// Saves the Pattern to *.xml file
        /// </summary>
        /// <param name="path"></param>
        public void Save(string path)
        {
            FileInfo f = new FileInfo(path);
            // FileMode.OpenOrCreate does not truncate, so the old file is deleted first; otherwise
            // a shorter XML would leave old bytes after it.
            if (f.Exists) f.Delete();
            using (FileStream fs = new FileStream(f.FullName, FileMode.OpenOrCreate, FileAccess.Write))
            using (StreamWriter sw = new StreamWriter(fs, Encoding.UTF8))
                sw.Write(GetXml());
        }
        /// <summary>
        /// Loads the Pattern from *.xml file
        /// </summary>
        /// <param name="path"></param>
        public void Load(string path)
        {
            // The file is read fully as UTF-8 text and then parsed as XML.
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            using (StreamReader sr = new StreamReader(fs, Encoding.UTF8))
                LoadXml(sr.ReadToEnd());
            // Stores the loaded Edition as the base that the next GetXml increments.
            _Edition = Edition;
        }
        /// <summary>
        /// Gets the image with this pattern
        /// </summary>
        /// <param name="stream">Image source</param>
        /// <returns></returns>
        public System.Drawing.Image GetImage(System.IO.Stream stream)
        {
            // The source image is disposed after drawing; the returned bitmap is a separate copy
            // at the source's size.
            using (System.Drawing.Image img = System.Drawing.Image.FromStream(stream))
                return GetImage(img);
        }
        /// <summary>
        /// Gets the image with this pattern
        /// </summary>
        /// <param name="stream">Image source</param>
        /// <param name="width">Image.Width</param>
        /// <param name="height">Image.Height</param>
        /// <returns></returns>
        public System.Drawing.Image GetImage(System.IO.Stream stream, int width, int height)
        {
            // Same as above, but scaled to the given size under the rules of the main overload.
            using (System.Drawing.Image img = System.Drawing.Image.FromStream(stream))
                return GetImage(img, width, height);
        }
        /// <summary>
        /// Gets the image with this pattern
        /// </summary>
        /// <param name="path">Image source</param>
        /// <returns></returns>
        public System.Drawing.Image GetImage(string path)
        {
            using (System.Drawing.Image img = System.Drawing.Image.FromFile(path))
                return GetImage(img);
        }
        /// <summary>
        /// Gets the image with this pattern
        /// </summary>
        /// <param name="path">Image source</param>
        /// <param name="width">Image.Width</param>
        /// <param name="height">Image.Height</param>
        /// <returns></returns>
        public System.Drawing.Image GetImage(string path, int width, int height)
        {
            using (System.Drawing.Image img = System.Drawing.Image.FromFile(path))
                return GetImage(img, width, height);
        }
        /// <summary>
        /// Gets the image with this pattern
        /// </summary>
        /// <param name="img">Image source</param>

        /// <returns></returns>
        public System.Drawing.Image GetImage(System.Drawing.Image img)
        {
            // Passing the source's own size keeps it unscaled.
            return GetImage(img, img.Width, img.Height);
        }
        /// <summary>
        /// Gets the image with this pattern
        /// </summary>
        /// <param name="img">Image source</param>
        /// <param name="width">Image.Width</param>
        /// <param name="height">Image.Height</param>
        /// <returns></returns>
        public System.Drawing.Image GetImage(System.Drawing.Image img, int width, int height)
        {
            // A Stop requested before this call is cleared here, so it cancels nothing.
            _IsStopped = _Stopping = false;
            // With only height given, width follows the source aspect ratio: a 1000x500 source
            // with height 250 gives perc 50 and width 500.
            if (width <= 0 && height > 0)
            {
                double perc = Convert.ToDouble(height) * 100 / img.Height;
                width = (int)Math.Round(img.Width * perc / 100);
            }
            else if (height <= 0 && width > 0)
            {
                // The mirror case: width 400 on a 1000x500 source gives perc 40 and height 200.
                double perc = Convert.ToDouble(width) * 100 / img.Width;
                height = (int)Math.Round(img.Height * perc / 100);
            }
            else if (width <= 0 && height <= 0)
            {
                // Both non-positive means the source size; both positive stretches to exactly
                // width x height with no aspect correction.
                width = img.Width;
                height = img.Height;
            }
            // The source is drawn scaled into a new bitmap, and layers are painted over it on the
            // same Graphics.
            System.Drawing.Image image = new System.Drawing.Bitmap(width, height);
            System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(image);
            g.DrawImage(img, 0, 0, width, height);
            // Saves the untransformed state so each rotated layer can return to it with Restore.
            System.Drawing.Drawing2D.GraphicsState gs = g.Save();
            // Walks from the last layer to the first, so Layers[0] is painted last and lies on
            // top; after SortLayers that is the lowest ID.
            for (int i = Layers.Count - 1; i >= 0; i--)
            {
                Layer l = Layers[i];
                if (l.IsDisabled)
                    continue;
                // Text layers are drawn only when the text has at least one non-whitespace
                // character.
                if (l.Type == Layer.TypeList.Text && !string.IsNullOrEmpty(l.Text) && l.Text.Trim().Length > 0)
                {
                    // A non-positive size becomes 11 and is written back into the layer, so it
                    // also appears in later saves.
                    if (l.TextSize <= 0)
                        l.TextSize = 11;
                    // Converts the size from points to pixels at the canvas's vertical DPI: 12 at
                    // 96 DPI gives 16. The path is built at this size.
                    float emSize = (g.DpiY * l.TextSize) / 72f;
                    System.Drawing.Font f = null;
                    try
                    {
                        // This Font supplies the family and style for the path and is used for
                        // measuring; bold, italic and underline are OR-ed into one FontStyle, with
                        // 0 meaning regular.
                        f = new System.Drawing.Font(l.TextFontName, l.TextSize,
                            (l.TextBold ? System.Drawing.FontStyle.Bold : 0) |
                            (l.TextItalic ? System.Drawing.FontStyle.Italic : 0) |
                            (l.TextUnderline ? System.Drawing.FontStyle.Underline : 0), System.Drawing.GraphicsUnit.Pixel);
                    }
                    catch
                    {
                        // If building the named font throws, a generic serif family with the same
                        // size and style is used instead.
                        f = new System.Drawing.Font(System.Drawing.FontFamily.GenericSerif, l.TextSize,
                            (l.TextBold ? System.Drawing.FontStyle.Bold : 0) |
                            (l.TextItalic ? System.Drawing.FontStyle.Italic : 0) |
                            (l.TextUnderline ? System.Drawing.FontStyle.Underline : 0), System.Drawing.GraphicsUnit.Pixel);
                    }
                    // The measured box is scaled by DPI/72: at 96 DPI a 75x15 measurement gives sw
                    // 100 and sh 20. These sizes drive placement and Fill spacing.
                    System.Drawing.SizeF s = g.MeasureString(l.Text, f);
                    int sw = (int)(s.Width * (g.DpiX / 72));
                    int sh = (int)(s.Height * (g.DpiY / 72));
                    // Alpha is 255 * Opacity / 100 in integer math, so Opacity 50 gives 127,
                    // applied over TextColor's RGB.
                    System.Drawing.Brush b = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255 * l.Opacity / 100, System.Drawing.Color.FromArgb(l.TextColor)));
                    System.Drawing.PointF p = new System.Drawing.PointF();
                    System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath();
                    // Align places one copy by the Position flags; otherwise the text is tiled in
                    // the Fill branch.
                    if (l.LayerAlignment == Layer.ItemPostions.Align)
                    {
                        // Flags are tested in a fixed order and the first match wins: Position
                        // 0x05 (Top|Left) is placed as Top. A Position matching none leaves p at
                        // 0,0.
                        if ((l.Position & (int)Layer.Postions.Top) == (int)Layer.Postions.Top)
                        {
                            // Centres horizontally with integer division: width 500 and sw 101
                            // give X 199.
                            p.X = (width - sw) / 2;
                            p.Y = l.PositionTop(height);
                        }
                        else if ((l.Position & (int)Layer.Postions.Bottom) == (int)Layer.Postions.Bottom)
                        {
                            p.X = (width - sw) / 2;
                            p.Y = l.PositionBottom(height, sh);
                        }
                        else if ((l.Position & (int)Layer.Postions.Left) == (int)Layer.Postions.Left)
                        {
                            p.X = l.PositionLeft(width);
                            p.Y = (height - sh) / 2;
                        }
                        else if ((l.Position & (int)Layer.Postions.Right) == (int)Layer.Postions.Right)
                        {
                            // Right placement subtracts both the element's width and the right
                            // margin from the canvas width.
                            p.X = l.PositionRight(width, sw);
                            p.Y = (height - sh) / 2;
                        }
                        else if ((l.Position & (int)Layer.Postions.Middle) == (int)Layer.Postions.Middle)
                        {
                            p.X = (width - sw) / 2;
                            p.Y = (height - sh) / 2;
                        }
                        else if ((l.Position & (int)Layer.Postions.TopLeft) == (int)Layer.Postions.TopLeft)
                        {
                            p.X = l.PositionLeft(width);
                            p.Y = l.PositionTop(height);
                        }
                        else if ((l.Position & (int)Layer.Postions.TopRight) == (int)Layer.Postions.TopRight)
                        {
                            p.X = l.PositionRight(width, sw);
                            p.Y = l.PositionTop(height);
                        }
                        else if ((l.Position & (int)Layer.Postions.BottomLeft) == (int)Layer.Postions.BottomLeft)
                        {
                            p.X = l.PositionLeft(width);
                            p.Y = l.PositionBottom(height, sh);
                        }
                        else if ((l.Position & (int)Layer.Postions.BottomRight) == (int)Layer.Postions.BottomRight)
                        {
                            p.X = l.PositionRight(width, sw);
                            p.Y = l.PositionBottom(height, sh);
                        }
                        // Rotation keeps the element's centre fixed: (dl, dt) equals the centre
                        // minus the rotated centre, so after RotateTransform the centre maps back
                        // onto itself.
                        if (l.Angle != 0)
                        {
                            double r = (l.Angle / 180D) * Math.PI;
                            float dl = 0;
                            float dt = 0;
                            // The origin case is the general formula with ow2 and oh2 at zero. At
                            // 90 degrees with sw 100 and sh 20, dl = (100 + 20 - 0) / 2 = 60 and
                            // dt = (20 - 0 - 100) / 2 = -40, which returns the centre (50, 10) to
                            // itself.
                            if (p.X == 0 && p.Y == 0)
                            {
                                dl = (sw + (float)(sh * Math.Sin(r)) - (float)(sw * Math.Cos(r))) / 2;
                                dt = (sh - (float)(sh * Math.Cos(r)) - (float)(sw * Math.Sin(r))) / 2;
                            }
                            else
                            {
                                // Doubling the offset makes (sw + ow2)/2 and (sh + oh2)/2 the
                                // centre's coordinates.
                                float ow2 = p.X * 2;
                                float oh2 = p.Y * 2;
                                dl = (sw + ow2 + (float)((sh + oh2) * Math.Sin(r)) -
                                    (float)((sw + ow2) * Math.Cos(r))) / 2;
                                dt = (sh + oh2 - (float)((sh + oh2) * Math.Cos(r)) -
                                    (float)((sw + ow2) * Math.Sin(r))) / 2;
                            }
                            g.TranslateTransform(dl, dt);
                            g.RotateTransform(l.Angle);
                        }
                        // The text is laid out as an outline path at emSize pixels from p, so the
                        // same path can be both filled and stroked.
                        path.AddString(l.Text, f.FontFamily, (int)f.Style, emSize, p, System.Drawing.StringFormat.GenericDefault);
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        g.FillPath(b, path);
                        // The stroke uses the same opacity as the fill, with TextStrokeColor and
                        // TextStrokeWidth.
                        if (l.TextStroke)
                        {
                            g.DrawPath(new System.Drawing.Pen(new System.Drawing.SolidBrush(
                                System.Drawing.Color.FromArgb(255 * l.Opacity / 100, System.Drawing.Color.FromArgb(l.TextStrokeColor)))) { Width = l.TextStrokeWidth }, path);
                        }
                        // Drops the translate and rotate so the next layer starts untransformed.
                        if (l.Angle != 0)
                            g.Restore(gs);
                    }
                    else
                    {
                        // j numbers the grid cells from 1, column by column, and drives the Rotate
                        // filter.
                        int j = 1;
                        // Scans x across twice the image size on each side of 0, so tiles also
                        // exist at negative coordinates that the later rotation about the top-left
                        // corner can bring into view.
                        for (int x = -(image.Width * 2); x <= image.Width * 2; x++)
                        {
                            // Polled on every x; a pending Stop raises Stopped, resets the flags
                            // and returns the partly drawn bitmap without the Software tag.
                            if (_Stopping)
                            {
                                if (Stopped != null) Stopped(this, null);
                                _Stopping = false;
                                _IsStopped = true;
                                return image;
                            }
                            // A column starts every sw + 12 pixels: sw 88 on a 500-wide image
                            // gives columns at -1000, -900 … 1000. The C# remainder of a negative
                            // multiple is 0, so negative columns match too.
                            if (x % (sw + 12) == 0)
                            {
                                for (int y = -(image.Height * 2); y <= image.Height * 2; y++)
                                {
                                    if (_Stopping)
                                    {
                                        if (Stopped != null) Stopped(this, null);
                                        _Stopping = false;
                                        _IsStopped = true;
                                        return image;
                                    }
                                    if (y % (sh + 12) == 0)
                                    {
                                        // Rotate 0 keeps every cell; otherwise Rotate 3 keeps
                                        // cells 3, 6, 9 …, and with RotateInvert it keeps all the
                                        // others.
                                        if (l.Rotate == 0 || (!l.RotateInvert && j % l.Rotate == 0) || (l.RotateInvert && j % l.Rotate != 0))
                                            path.AddString(l.Text, f.FontFamily, (int)f.Style, emSize, new System.Drawing.Point(x, y), System.Drawing.StringFormat.GenericDefault);
                                        j++;
                                    }
                                }
                            }
                        }
                        // The whole tiled path is rotated by Angle about the canvas origin, not
                        // about each tile.
                        g.RotateTransform(l.Angle);
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        g.FillPath(b, path);
                        if (l.TextStroke)
                        {
                            g.DrawPath(new System.Drawing.Pen(new System.Drawing.SolidBrush(
                                System.Drawing.Color.FromArgb(255 * l.Opacity / 100, System.Drawing.Color.FromArgb(l.TextStrokeColor)))) { Width = l.TextStrokeWidth }, path);
                        }
                        // Returns to the saved untransformed state before the next layer.
                        g.Restore(gs);
                    }
                }
                else if (l.Type == Layer.TypeList.Border && l.BorderWidth > 0)
                {
                    // A percent width is taken from width + height: 1% of an 800x600 image gives
                    // 14 pixels.
                    int bw = l.BorderWidth;
                    if (l.BorderWidthType == Layer.SizeType.Percents)
                        bw = ((width + height) * l.BorderWidth) / 100;
                    System.Drawing.Brush b = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255 * l.Opacity / 100, System.Drawing.Color.FromArgb(l.BorderColor)));
                    System.Collections.ArrayList borders = new System.Collections.ArrayList();
                    // The border frame is inset by the four margins.
                    int borderLeft = l.PositionLeft(width);
                    int borderTop = l.PositionTop(height);
                    // Side bars start at the full height inside the top and bottom margins, and
                    // each horizontal bar shortens them below, so corners are painted once.
                    int sideHeight = height - borderTop - l.GetMarginBottom(height);
                    int sideTop = borderTop;
                    // Border is a bit mask of the Top, Bottom, Left and Right values, and each set
                    // flag adds one rectangle. Height 600, no margins, bw 10 and Top|Bottom|Left
                    // give a side bar from y 10 with height 580.
                    if ((l.Border & (int)Layer.Postions.Top) == (int)Layer.Postions.Top)
                    {
                        borders.Add(new System.Drawing.Rectangle(borderLeft, borderTop, width - borderLeft - l.GetMarginRight(width), bw));
                        sideHeight -= bw;
                        sideTop += bw;
                    }
                    if ((l.Border & (int)Layer.Postions.Bottom) == (int)Layer.Postions.Bottom)
                    {
                        borders.Add(new System.Drawing.Rectangle(borderLeft, height - l.GetMarginBottom(height) - bw, width - borderLeft - l.GetMarginRight(width), bw));
                        sideHeight -= bw;
                    }
                    if ((l.Border & (int)Layer.Postions.Left) == (int)Layer.Postions.Left)
                    {
                        borders.Add(new System.Drawing.Rectangle(borderLeft, sideTop, bw, sideHeight));
                    }
                    if ((l.Border & (int)Layer.Postions.Right) == (int)Layer.Postions.Right)
                    {
                        borders.Add(new System.Drawing.Rectangle(width - l.GetMarginRight(width) - bw, sideTop, bw, sideHeight));
                    }
                    // FillRectangles needs a typed array, so the ArrayList is converted; nothing
                    // is drawn when no edge flag is set.
                    if (borders.Count > 0)
                        g.FillRectangles(b, borders.ToArray(typeof(System.Drawing.Rectangle)) as System.Drawing.Rectangle[]);
                }
                else if (l.Type == Layer.TypeList.Image && !string.IsNullOrEmpty(l.Image))
                {
                    // The base64 image is decoded into a stream that stays open while it is drawn,
                    // because GDI+ needs the stream for the image's lifetime.
                    using (MemoryStream iStream = new MemoryStream(Convert.FromBase64String(l.Image)))
                    {
                        System.Drawing.PointF p = new System.Drawing.PointF();
                        System.Drawing.Bitmap iImg = (System.Drawing.Bitmap)System.Drawing.Image.FromStream(iStream);
                        // Pixels of exactly ImageTransparentColor become fully transparent.
                        if (l.ImageTransparent)
                        {
                            iImg.MakeTransparent(System.Drawing.Color.FromArgb(l.ImageTransparentColor));
                        }
                        System.Drawing.Imaging.ImageAttributes imageattr = null;
                        System.Drawing.Imaging.ColorMatrix cm = null;
                        // A colour matrix is built only below 100 opacity; Matrix33 scales each
                        // pixel's alpha, so Opacity 40 multiplies alpha by 0.4.
                        if (l.Opacity < 100)
                        {
                            cm = new System.Drawing.Imaging.ColorMatrix();
                            cm.Matrix33 = l.Opacity / 100F;
                            imageattr = new System.Drawing.Imaging.ImageAttributes();
                            imageattr.SetColorMatrix(cm, System.Drawing.Imaging.ColorMatrixFlag.Default, System.Drawing.Imaging.ColorAdjustType.Bitmap);
                        }
                        // Placement mirrors the text branch, with the decoded image's pixel size
                        // in place of sw and sh.
                        if (l.LayerAlignment == Layer.ItemPostions.Align)
                        {
                            if ((l.Position & (int)Layer.Postions.Top) == (int)Layer.Postions.Top)
                            {
                                p.X = (width - iImg.Width) / 2;
                                p.Y = l.PositionTop(height);
                            }
                            else if ((l.Position & (int)Layer.Postions.Bottom) == (int)Layer.Postions.Bottom)
                            {
                                p.X = (width - iImg.Width) / 2;
                                p.Y = l.PositionBottom(height, iImg.Height);
                            }
                            else if ((l.Position & (int)Layer.Postions.Left) == (int)Layer.Postions.Left)
                            {
                                p.X = l.PositionLeft(width);
                                p.Y = (height - iImg.Height) / 2;
                            }
                            else if ((l.Position & (int)Layer.Postions.Right) == (int)Layer.Postions.Right)
                            {
                                p.X = l.PositionRight(width, iImg.Width);
                                p.Y = (height - iImg.Height) / 2;
                            }
                            else if ((l.Position & (int)Layer.Postions.Middle) == (int)Layer.Postions.Middle)
                            {
                                p.X = (width - iImg.Width) / 2;
                                p.Y = (height - iImg.Height) / 2;
                            }
                            else if ((l.Position & (int)Layer.Postions.TopLeft) == (int)Layer.Postions.TopLeft)
                            {
                                p.X = l.PositionLeft(width);
                                p.Y = l.PositionTop(height);
                            }
                            else if ((l.Position & (int)Layer.Postions.TopRight) == (int)Layer.Postions.TopRight)
                            {
                                p.X = l.PositionRight(width, iImg.Width);
                                p.Y = l.PositionTop(height);
                            }
                            else if ((l.Position & (int)Layer.Postions.BottomLeft) == (int)Layer.Postions.BottomLeft)
                            {
                                p.X = l.PositionLeft(width);
                                p.Y = l.PositionBottom(height, iImg.Height);
                            }
                            else if ((l.Position & (int)Layer.Postions.BottomRight) == (int)Layer.Postions.BottomRight)
                            {
                                p.X = l.PositionRight(width, iImg.Width);
                                p.Y = l.PositionBottom(height, iImg.Height);
                            }
                            // The same centre-preserving rotation as for text, using the image's
                            // size.
                            if (l.Angle != 0)
                            {
                                double r = (l.Angle / 180D) * Math.PI;
                                float dl = 0.0f;
                                float dt = 0.0f;
                                if (p.X == 0 & p.Y == 0)
                                {
                                    dl = (iImg.Width + (float)(iImg.Height * Math.Sin(r)) - (float)(iImg.Width * Math.Cos(r))) / 2.0f;
                                    dt = (iImg.Height - (float)(iImg.Height * Math.Cos(r)) - (float)(iImg.Width * Math.Sin(r))) / 2.0f;
                                }
                                else
                                {
                                    float ow2 = p.X * 2f;
                                    float oh2 = p.Y * 2f;
                                    dl = (iImg.Width + ow2 + (float)((iImg.Height + oh2) * Math.Sin(r)) -
                                        (float)((iImg.Width + ow2) * Math.Cos(r))) / 2.0f;
                                    dt = (iImg.Height + oh2 - (float)((iImg.Height + oh2) * Math.Cos(r)) -
                                        (float)((iImg.Width + ow2) * Math.Sin(r))) / 2.0f;
                                }
                                g.TranslateTransform(dl, dt);
                                g.RotateTransform(l.Angle);
                            }
                            // DrawImage with a point takes no ImageAttributes, so the faded case
                            // uses the destination-rectangle overload at the image's own size.
                            if (imageattr == null)
                                g.DrawImage(iImg, p);
                            else
                                g.DrawImage(iImg, new System.Drawing.Rectangle((int)p.X, (int)p.Y, iImg.Width, iImg.Height), 0, 0,
                                    iImg.Width, iImg.Height, System.Drawing.GraphicsUnit.Pixel, imageattr);
                            if (l.Angle != 0)
                                g.Restore(gs);
                        }
                        else
                        {
                            // Here the rotation is applied before tiling, so every tile is drawn
                            // into the space rotated about the canvas origin.
                            g.RotateTransform(l.Angle);
                            int j = 1;
                            for (int x = -(image.Width * 2); x <= image.Width * 2; x++)
                            {
                                if (_Stopping)
                                {
                                    if (Stopped != null) Stopped(this, null);
                                    _Stopping = false;
                                    _IsStopped = true;
                                    return image;
                                }
                                // Columns fall every image width + 12 pixels: a 50-wide logo gives
                                // x = 0, ±62, ±124 …
                                if (x % (iImg.Width + 12) == 0)
                                {
                                    for (int y = -(image.Height * 2); y <= image.Height * 2; y++)
                                    {
                                        if (_Stopping)
                                        {
                                            if (Stopped != null) Stopped(this, null);
                                            _Stopping = false;
                                            _IsStopped = true;
                                            return image;
                                        }
                                        // Rows follow the same rule with the image height + 12.
                                        if (y % (iImg.Height + 12) == 0)
                                        {
                                            // The same Rotate and RotateInvert cell filter as for
                                            // text tiles.
                                            if (l.Rotate == 0 || (!l.RotateInvert && j % l.Rotate == 0) || (l.RotateInvert && j % l.Rotate != 0))
                                            {
                                                if (imageattr == null)
                                                    g.DrawImage(iImg, x, y);
                                                else
                                                    g.DrawImage(iImg, new System.Drawing.Rectangle(x, y, iImg.Width, iImg.Height), 0, 0,
                                                        iImg.Width, iImg.Height, System.Drawing.GraphicsUnit.Pixel, imageattr);
                                            }
                                            j++;
                                        }
                                    }
                                }
                            }
                            g.Restore(gs);
                        }
                    }
                }
            }
            // Normal finish: the flags are reset and Completed is raised before the tag is set.
            _Stopping = false;
            _IsStopped = true;
            if (Completed != null) Completed(this, null);
            // PropertyItem has no public constructor, so one is taken from a bitmap resource, and
            // tag 305, the TIFF/EXIF Software field, is given a new ASCII value.
            System.Drawing.Imaging.PropertyItem propItem = Properties.Resources.PropertyItem.GetPropertyItem(305);
            propItem.Value = Encoding.ASCII.GetBytes("EasyWatermark\n");
            try { image.SetPropertyItem(propItem); }
            catch (NotSupportedException) { } // libgdiplus (Mono) takes no property items on an in-memory bitmap
            return image;
        }
        /// <summary>
        /// Set by Stop and polled only in the Fill loops; Align placements, borders and the final
        /// steps run to the end regardless.
        /// </summary>
        private bool _Stopping;
        /// <summary>
        /// Stops the image processing
        /// </summary>
        public void Stop()
        {
            // Takes effect at the next poll inside a Fill loop of a running GetImage.
            _Stopping = true;
        }
        /// <summary>
        /// Holds the Edition read by Load; as a private field it is not serialized.
        /// </summary>
        private double _Edition;
    }
}
