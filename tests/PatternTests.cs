/*
 * Checks that a pattern keeps its name and layer values through XML, whether it is rebuilt from a
 * saved file path or from the string GetXml returns. Saving is expected to fill in the creation
 * date and the library's assembly version, and to raise the Edition counter. A separate check
 * covers LayerCollection.SortLayers.
 */
using System;
using System.IO;
using EasyWatermarkLib;
using Xunit;

namespace EasyWatermarkLib.Tests
{
    /// <summary>
    /// Saving, loading and sorting of patterns
    /// </summary>
    public class PatternTests
    {
        /// <summary>
        /// One text layer with a distinct colour and corner gives the round-trip tests concrete
        /// values to compare after loading.
        /// </summary>
        private static Pattern Sample()
        {
            Pattern p = new Pattern { Name = "Sample" };
            p.Layers.Add(new Layer { ID = 1, Type = Layer.TypeList.Text, Text = "(c) Sample", TextColor = System.Drawing.Color.Red.ToArgb(), Position = (int)Layer.Postions.BottomRight });
            return p;
        }

        [Fact]
        public void SaveWritesXmlThatLoadsBack()
        {
            string path = Path.GetTempFileName();
            Pattern p = Sample();
            p.Save(path);
            Assert.NotEqual(DateTime.MinValue, p.DateCreated);
            // EALVersion must equal the version string of the assembly that defines Pattern.
            Assert.Equal(typeof(Pattern).Assembly.GetName().Version.ToString(), p.EALVersion);

            // The string constructor reads the file at the given path here; the other test passes
            // it XML text instead.
            Pattern loaded = new Pattern(path);
            Assert.Equal("Sample", loaded.Name);
            Assert.Single(loaded.Layers);
            Assert.Equal("(c) Sample", loaded.Layers[0].Text);
            Assert.Equal(System.Drawing.Color.Red.ToArgb(), loaded.Layers[0].TextColor);
            Assert.Equal((int)Layer.Postions.BottomRight, loaded.Layers[0].Position);
            File.Delete(path);
        }

        [Fact]
        public void LoadTakesXmlOrPathAndRaisesEdition()
        {
            Pattern fromXml = new Pattern(Sample().GetXml());
            Assert.Equal("(c) Sample", fromXml.Layers[0].Text);
            // The test expects Edition 0.0001 on a pattern built from XML, and 0.0002 after the
            // copy loaded from the saved file is saved again.
            Assert.Equal(0.0001, fromXml.Edition);

            string path = Path.GetTempFileName();
            fromXml.Save(path);
            Pattern fromPath = new Pattern(path);
            Assert.Equal("Sample", fromPath.Name);
            fromPath.Save(path);
            Assert.Equal(0.0002, fromPath.Edition);
            File.Delete(path);
        }

        [Fact]
        public void SortLayersOrdersById()
        {
            // The IDs are added out of order, so the assertion passes only if SortLayers reorders
            // the list itself into ascending ID order.
            LayerCollection layers = new LayerCollection { new Layer { ID = 3 }, new Layer { ID = 1 }, new Layer { ID = 2 } };
            layers.SortLayers();
            Assert.Equal(new long[] { 1, 2, 3 }, layers.ConvertAll(l => l.ID));
        }
    }
}
