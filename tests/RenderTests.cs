/*
 * Renders patterns onto blank white bitmaps made in code and checks where they drew by counting
 * pixels that are no longer white. Each test builds layers and hands them to Render, which puts
 * them in a new Pattern and calls GetImage. It then compares pixel counts or exact colours with
 * the placement it expects. The areas covered are text alignment, margins, fill tiling with
 * Rotate, borders, image stamps with a transparent colour, opacity, layers that draw nothing,
 * resizing, path and stream input, and stopping a render from another thread.
 */
using System;
using System.IO;
using System.Threading;
using EasyWatermarkLib;
using Xunit;

namespace EasyWatermarkLib.Tests
{
    /// <summary>
    /// Rendering of text, image and border layers onto pictures made in code
    /// </summary>
    public class RenderTests
    {
        #region Helpers
        /// <summary>
        /// A pure white canvas is needed because Changed counts every pixel that is not white as
        /// drawn by a layer.
        /// </summary>
        private static System.Drawing.Bitmap Picture(int width, int height)
        {
            System.Drawing.Bitmap b = new System.Drawing.Bitmap(width, height);
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(b))
                g.Clear(System.Drawing.Color.White);
            return b;
        }
        /// <summary>
        /// Counts the pixels in [x0, x1) x [y0, y1) that are no longer white
        /// </summary>
        private static int Changed(System.Drawing.Image img, int x0, int y0, int x1, int y1)
        {
            // Compares exact ARGB values, so a faint antialiased pixel counts as changed. The cast
            // throws if GetImage returns something other than a Bitmap.
            System.Drawing.Bitmap b = (System.Drawing.Bitmap)img;
            int n = 0;
            // The upper bounds are exclusive, so (0, 0, 200, 5) covers exactly 200 * 5 = 1000
            // pixels.
            for (int x = x0; x < x1; x++)
                for (int y = y0; y < y1; y++)
                    if (b.GetPixel(x, y).ToArgb() != System.Drawing.Color.White.ToArgb())
                        n++;
            return n;
        }
        private static int Changed(System.Drawing.Image img)
        {
            return Changed(img, 0, 0, img.Width, img.Height);
        }
        private static Layer Text(Layer.Postions position)
        {
            // A named font at a fixed size, with every margin in pixels, keeps text placement
            // stable between runs. Tests then set only the margins and options they need.
            return new Layer { Type = Layer.TypeList.Text, Text = "WM", TextFontName = "DejaVu Sans", TextSize = 12, Opacity = 100,
                Position = (int)position, MarginLeftType = Layer.SizeType.Pixels, MarginTopType = Layer.SizeType.Pixels,
                MarginRightType = Layer.SizeType.Pixels, MarginBottomType = Layer.SizeType.Pixels };
        }
        private static System.Drawing.Image Render(params Layer[] layers)
        {
            // The default canvas is 200x100, so its quadrants split at x = 100 and y = 50.
            return Render(200, 100, layers);
        }
        private static System.Drawing.Image Render(int width, int height, params Layer[] layers)
        {
            Pattern p = new Pattern();
            p.Layers.AddRange(layers);
            // A new Pattern is built on every call, so one render cannot affect the next.
            return p.GetImage(Picture(width, height));
        }
        /// <summary>
        /// A 10x10 red PNG with a blue 4x4 square in its middle, as base64
        /// </summary>
        private static string Stamp()
        {
            // The blue square covers pixels 3 to 6 on each axis, leaving 84 red and 16 blue
            // pixels. The image tests rely on those counts.
            using (System.Drawing.Bitmap b = new System.Drawing.Bitmap(10, 10))
            using (MemoryStream ms = new MemoryStream())
            {
                using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(b))
                {
                    g.Clear(System.Drawing.Color.Red);
                    g.FillRectangle(System.Drawing.Brushes.Blue, 3, 3, 4, 4);
                }
                b.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                return Convert.ToBase64String(ms.ToArray());
            }
        }
        #endregion

        #region Text
        [Fact]
        public void AlignedTextIsDrawnAtItsPosition()
        {
            Layer l = Text(Layer.Postions.BottomRight);
            l.MarginRight = l.MarginBottom = 10;
            System.Drawing.Image img = Render(l);
            // With 10 px margins in the bottom-right corner, ink must appear in the lower-right
            // quadrant while the upper-left quadrant stays white.
            Assert.True(Changed(img, 100, 50, 200, 100) > 0);
            Assert.Equal(0, Changed(img, 0, 0, 100, 50));
        }

        [Fact]
        public void MarginsInPercentsAreShareOfThePicture()
        {
            Layer l = Text(Layer.Postions.BottomRight);
            l.MarginRight = l.MarginBottom = 50;
            l.MarginRightType = l.MarginBottomType = Layer.SizeType.Percents;
            System.Drawing.Image percents = Render(200, 200, l);
            Assert.True(Changed(percents) > 0);
            // A 50% margin on a 200x200 canvas is 100 px, so text anchored bottom-right ends near
            // (100, 100). Every changed pixel must therefore lie in the top-left 102x102 block,
            // which leaves two pixels of slack.
            Assert.Equal(Changed(percents), Changed(percents, 0, 0, 102, 102));
        }

        [Fact]
        public void FilledTextCoversThePicture()
        {
            Layer l = Text(Layer.Postions.Middle);
            l.LayerAlignment = Layer.ItemPostions.Fill;
            System.Drawing.Image img = Render(l);
            // Fill repeats the text over the whole canvas, so each of the four quadrants must
            // contain ink.
            Assert.True(Changed(img, 0, 0, 100, 50) > 0);
            Assert.True(Changed(img, 100, 0, 200, 50) > 0);
            Assert.True(Changed(img, 0, 50, 100, 100) > 0);
            Assert.True(Changed(img, 100, 50, 200, 100) > 0);
        }

        [Fact]
        public void RotateSkipsTiles()
        {
            Layer l = Text(Layer.Postions.Middle);
            l.LayerAlignment = Layer.ItemPostions.Fill;
            // The test expects Rotate = 2 to draw only some tiles and RotateInvert to draw the
            // rest. Each count must be partial, and the two must sum to within 5% of the full
            // count; for all = 1000 that is 950 to 1050.
            int all = Changed(Render(l));
            l.Rotate = 2;
            int even = Changed(Render(l));
            l.RotateInvert = true;
            int odd = Changed(Render(l));
            Assert.InRange(even, 1, all - 1);
            Assert.InRange(odd, 1, all - 1);
            Assert.InRange(even + odd, all * 95 / 100, all * 105 / 100);
        }
        #endregion

        #region Border
        [Fact]
        public void BorderPaintsTheNamedSides()
        {
            Layer l = new Layer { Type = Layer.TypeList.Border, Border = (int)(Layer.Postions.Top | Layer.Postions.Left), BorderWidth = 5,
                BorderWidthType = Layer.SizeType.Pixels, BorderColor = System.Drawing.Color.Black.ToArgb(), Opacity = 100 };
            System.Drawing.Image img = Render(l);
            // Top and Left are combined as flags. A 5 px top strip fills 200 * 5 = 1000 pixels and
            // the left strip below it fills 5 * 95 = 475, with nothing drawn elsewhere.
            Assert.Equal(200 * 5, Changed(img, 0, 0, 200, 5));
            Assert.Equal(5 * 95, Changed(img, 0, 5, 5, 100));
            Assert.Equal(0, Changed(img, 5, 5, 200, 100));

            l.BorderWidthType = Layer.SizeType.Percents;
            img = Render(l);
            // In percents the test expects a top strip 15 pixels deep, with the area right of and
            // below (15, 15) left white.
            Assert.Equal(200 * 15, Changed(img, 0, 0, 200, 15));
            Assert.Equal(0, Changed(img, 15, 15, 200, 100));
        }
        #endregion

        #region Image
        [Fact]
        public void ImageLayerIsDrawnAlignedOrFilled()
        {
            Layer l = new Layer { Type = Layer.TypeList.Image, Image = Stamp(), Opacity = 100, Position = (int)Layer.Postions.Middle };
            System.Drawing.Bitmap img = (System.Drawing.Bitmap)Render(100, 100, l);
            // Middle centres the 10x10 stamp on the 100x100 canvas at about 45 to 54. That puts
            // (50, 50) in the blue square and (46, 46) in the red rim, and exactly 100 pixels
            // change.
            Assert.Equal(System.Drawing.Color.Blue.ToArgb(), img.GetPixel(50, 50).ToArgb());
            Assert.Equal(System.Drawing.Color.Red.ToArgb(), img.GetPixel(46, 46).ToArgb());
            Assert.Equal(100, Changed(img));

            l.ImageTransparent = true;
            l.ImageTransparentColor = System.Drawing.Color.Red.ToArgb();
            img = (System.Drawing.Bitmap)Render(100, 100, l);
            Assert.Equal(System.Drawing.Color.Blue.ToArgb(), img.GetPixel(50, 50).ToArgb());
            // Once red is the transparent colour, only the 16 blue pixels of the stamp are drawn.
            Assert.Equal(16, Changed(img));

            l.LayerAlignment = Layer.ItemPostions.Fill;
            img = (System.Drawing.Bitmap)Render(100, 100, l);
            // Filled, the stamp repeats across the canvas, so opposite quadrants both change.
            Assert.True(Changed(img, 0, 0, 50, 50) > 0);
            Assert.True(Changed(img, 50, 50, 100, 100) > 0);
        }
        #endregion

        #region Rules
        [Fact]
        public void OpacityScalesTheAlpha()
        {
            Layer border = new Layer { Type = Layer.TypeList.Border, Border = (int)Layer.Postions.Top, BorderWidth = 5,
                BorderWidthType = Layer.SizeType.Pixels, BorderColor = System.Drawing.Color.Black.ToArgb(), Opacity = 50 };
            // Black at opacity 50 over white should give a grey near 128. The point (10, 2) lies
            // inside the 5 px top strip.
            Assert.InRange(((System.Drawing.Bitmap)Render(border)).GetPixel(10, 2).R, 120, 135);

            Layer image = new Layer { Type = Layer.TypeList.Image, Image = Stamp(), Opacity = 50, Position = (int)Layer.Postions.Middle };
            System.Drawing.Color c = ((System.Drawing.Bitmap)Render(100, 100, image)).GetPixel(46, 46);
            // A half-opaque red pixel over white keeps R at 255 while G falls to about half.
            Assert.Equal(255, c.R);
            Assert.InRange(c.G, 120, 135);
        }

        [Fact]
        public void EmptyOrDisabledLayersLeaveThePicture()
        {
            Layer disabled = Text(Layer.Postions.Middle);
            disabled.IsDisabled = true;
            Layer blank = Text(Layer.Postions.Middle);
            blank.Text = "  ";
            Layer noImage = new Layer { Type = Layer.TypeList.Image, Image = "", Opacity = 100 };
            Layer noBorder = new Layer { Type = Layer.TypeList.Border, Border = 15, BorderWidth = 0, Opacity = 100 };
            // A disabled layer, text of only spaces, an empty image string and a zero-width border
            // must all leave every pixel white.
            Assert.Equal(0, Changed(Render(disabled, blank, noImage, noBorder)));
        }
        #endregion

        #region Sizes and sources
        [Fact]
        public void ResizeKeepsTheAspectRatio()
        {
            Pattern p = new Pattern();
            System.Drawing.Image img = p.GetImage(Picture(200, 100), 50, 0);
            // Giving only one side keeps the aspect ratio. A 200x100 picture at width 50 becomes
            // 50x25, and at height 50 it becomes 100x50.
            Assert.Equal(new System.Drawing.Size(50, 25), img.Size);
            img = p.GetImage(Picture(200, 100), 0, 50);
            Assert.Equal(new System.Drawing.Size(100, 50), img.Size);
        }

        [Fact]
        public void StreamAndPathGiveTheSameImage()
        {
            string path = Path.GetTempFileName();
            Picture(200, 100).Save(path, System.Drawing.Imaging.ImageFormat.Png);
            Pattern p = new Pattern();
            p.Layers.Add(Text(Layer.Postions.Middle));
            // Both sources are resized to 100x50, and equal pixels show the path and stream
            // overloads give the same image.
            System.Drawing.Bitmap fromPath = (System.Drawing.Bitmap)p.GetImage(path, 100, 50);
            System.Drawing.Bitmap fromStream;
            using (FileStream fs = File.OpenRead(path))
                fromStream = (System.Drawing.Bitmap)p.GetImage(fs, 100, 50);
            Assert.True(Changed(fromPath) > 0);
            for (int x = 0; x < 100; x++)
                for (int y = 0; y < 50; y++)
                    Assert.Equal(fromPath.GetPixel(x, y), fromStream.GetPixel(x, y));
        }
        #endregion

        #region Stop
        [Fact]
        public void StopEndsARenderAndCompletedEndsAFinishedOne()
        {
            Pattern p = new Pattern();
            Layer l = Text(Layer.Postions.Middle);
            l.LayerAlignment = Layer.ItemPostions.Fill;
            p.Layers.Add(l);
            bool stopped = false, completed = false;
            p.Stopped += (s, e) => stopped = true;
            p.Completed += (s, e) => completed = true;

            // A filled 3000x3000 render runs long enough to still be going when the test thread
            // calls Stop.
            Thread render = new Thread(() => p.GetImage(Picture(3000, 3000)));
            render.Start();
            // Waits for IsStopped to turn false, meaning the render has begun, so Stop has a
            // render in progress to end.
            while (p.IsStopped)
                Thread.Yield();
            // Stop must raise Stopped but not Completed, and IsStopped must read true again once
            // the render thread ends.
            p.Stop();
            render.Join();
            Assert.True(stopped);
            Assert.False(completed);
            Assert.True(p.IsStopped);

            stopped = false;
            // A later render on the same pattern must finish normally and raise only Completed, so
            // an earlier Stop does not carry over.
            p.GetImage(Picture(20, 20));
            Assert.True(completed);
            Assert.False(stopped);
            Assert.True(p.IsStopped);
        }
        #endregion
    }
}
