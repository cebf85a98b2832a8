/*
 * Loads a pattern file named by the first argument and stamps it onto the picture named by the
 * second. It saves the result as PNG at the third path and prints that path with the output size.
 */
using System;
using EasyWatermarkLib;

namespace Example
{
    /// <summary>
    /// Stamps a pattern file onto a picture
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // Exits with code 1 when fewer than three arguments are given.
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: Example <pattern.xml> <picture> <output.png> [width] [height]");
                return 1;
            }
            // The size arguments are optional and default to 0. int.Parse throws on text that is
            // not a number.
            int width = args.Length > 3 ? int.Parse(args[3]) : 0;
            int height = args.Length > 4 ? int.Parse(args[4]) : 0;
            Pattern pattern = new Pattern(args[0]);
            using (System.Drawing.Image image = pattern.GetImage(args[1], width, height))
            {
                image.Save(args[2], System.Drawing.Imaging.ImageFormat.Png);
                Console.WriteLine("{0}: {1}x{2}", args[2], image.Width, image.Height);
            }
            return 0;
        }
    }
}
