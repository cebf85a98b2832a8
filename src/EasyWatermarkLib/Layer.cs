using System;
using System.ComponentModel;
namespace EasyWatermarkLib
{
    /// <summary>
    /// Represents layer in pattern
    /// </summary>
    [Serializable]
    public class Layer
    {
        /// <summary>
        /// Sets how a value is measured. PositionLeft and PositionTop treat every type except
        /// Pixels as a percentage, including Points. PositionRight, PositionBottom and the
        /// GetMargin helpers scale only Percents and take Points as plain pixels.
        /// </summary>
        public enum SizeType
        {
            /// <summary>
            /// Percents
            /// </summary>
            Percents,
            /// <summary>
            /// Single pixels
            /// </summary>
            Pixels,
            /// <summary>
            /// Points (like in CSS)
            /// </summary>
            Points
        };
        /// <summary>
        /// These are bit flags, and Position and Border hold an OR of them. GetImage tests the bits
        /// in the order Top, Bottom, Left, Right, Middle, TopLeft, TopRight, BottomLeft,
        /// BottomRight, and the first set bit decides placement. For Border only the four edge bits
        /// are read.
        /// </summary>
        public enum Postions
        {
            Top = 0x01,
            Bottom = 0x02,
            Left = 0x04,
            Right = 0x08,
            TopLeft = 0x10,
            BottomLeft = 0x20,
            Middle = 0x40,
            TopRight = 0x80,
            BottomRight = 0x100
        };
        /// <summary>
        /// GetImage draws only these three types. A layer whose required content is empty or zero
        /// is skipped.
        /// </summary>
        public enum TypeList
        {
            Text,
            Image,
            Border
        }
        /// <summary>
        /// Align places the element once according to Position. Fill tiles it across the whole
        /// image in a grid.
        /// </summary>
        public enum ItemPostions
        { Align, Fill }
        /// <summary>
        /// Gets or sets layers ID
        /// </summary>
        public long ID { get; set; }
        /// <summary>
        /// Gets or sets the type of the Layer
        /// </summary>
        public TypeList Type { get; set; }
        /// <summary>
        /// Gets or sets the layer's name
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Gets or sets the layer's text
        /// </summary>
        public string Text { get; set; }
        /// <summary>
        /// Gets or sets the TextFont's name
        /// </summary>
        public string TextFontName { get; set; }
        /// <summary>
        /// Gets or sets the TextFont's base64 string
        /// </summary>
        public string TextFont { get; set; }
        /// <summary>
        /// Gets or sets the TextFont's color
        /// </summary>
        public int TextColor { get; set; }
        /// <summary>
        /// Gets or sets the true, if text is bold
        /// </summary>
        public bool TextBold { get; set; }
        /// <summary>
        /// Gets or sets the true, if text is italic
        /// </summary>
        public bool TextItalic { get; set; }
        /// <summary>
        /// Gets or sets the true, if text is underline
        /// </summary>
        public bool TextUnderline { get; set; }
        /// <summary>
        /// Gets or sets the true, if text is stroked
        /// </summary>
        public bool TextStroke { get; set; }
        /// <summary>
        /// Gets or sets the text's stroke width
        /// </summary>
        public int TextStrokeWidth { get; set; }
        /// <summary>
        /// Gets or sets the text's stroke color
        /// </summary>
        public int TextStrokeColor { get; set; }
        /// <summary>
        /// Gets or sets the TextFont's size
        /// See description for TextSizeType
        /// </summary>
        public float TextSize { get; set; }
        /// <summary>
        /// Gets or sets the TextFont's size presentation type
        /// </summary>
        /// <remarks>
        /// This property sets the presentation of TextFontSize property.
        /// Font can be in Percents, Pixels or Points.
        /// </remarks>
        public SizeType TextSizeType { get; set; }
        /// <summary>
        /// Gets or sets the layer's border
        /// </summary>
        public int Border { get; set; }
        /// <summary>
        /// Gets or sets the border width (or any other dimension)
        /// </summary>
        public int BorderWidth { get; set; }
        /// <summary>
        /// Gets or sets the type of width
        /// </summary>
        public SizeType BorderWidthType { get; set; }
        /// <summary>
        /// Gets or sets the border's color
        /// </summary>
        public int BorderColor { get; set; }
        /// <summary>
        /// Gets or sets the image's base64 string
        /// </summary>
        public string Image { get; set; }
        /// <summary>
        /// Gets or sets the true, if iamge supports tranparency
        /// </summary>
        public bool ImageTransparent { get; set; }
        /// <summary>
        /// Gets or sets the image's transparency's color (if image supports tranparency)
        /// </summary>
        public int ImageTransparentColor { get; set; }

        /// <summary>
        /// Gets or sets the Layer's aligement
        /// </summary>
        public ItemPostions LayerAlignment { get; set; }
        /// <summary>
        /// Gets or sets the position of this element in the Pattern
        /// </summary>
        public int Position { get; set; }
        /// <summary>
        /// Gets or sets the element's angle (from 0 to 360 degree)
        /// </summary>
        public int Angle { get; set; }
        /// <summary>
        /// Gets or sets the element's rotating repeat (for case fill)
        /// </summary>
        public int Rotate { get; set; }
        /// <summary>
        /// Gets or sets true, if the element's rotate repeat is inverted
        /// </summary>
        public bool RotateInvert { get; set; }
        /// <summary>
        /// Gets or sets the element's margin from left
        /// </summary>
        public int MarginLeft { get; set; }
        /// <summary>
        /// Gets or sets the element's margin from right
        /// </summary>
        public int MarginRight { get; set; }
        /// <summary>
        /// Gets or sets the element's margin from top
        /// </summary>
        public int MarginTop { get; set; }
        /// <summary>
        /// Gets or sets the element's margin from bottom
        /// </summary>
        public int MarginBottom { get; set; }
        /// <summary>
        /// Gets or sets the margin's type from left (pixels or percents)
        /// </summary>
        public SizeType MarginLeftType { get; set; }
        /// <summary>
        /// Gets or sets the margin's type from right (pixels or percents)
        /// </summary>
        public SizeType MarginRightType { get; set; }
        /// <summary>
        /// Gets or sets the margin's type from top (pixels or percents)
        /// </summary>
        public SizeType MarginTopType { get; set; }
        /// <summary>
        /// Gets or sets the margin's type from bottom (pixels or percents)
        /// </summary>
        public SizeType MarginBottomType { get; set; }
        /// <summary>
        /// Gets or sets the element's opacity
        /// </summary>
        public int Opacity { get; set; }
        /// <summary>
        /// Gets or sets the true, if element is disabled
        /// </summary>
        public bool IsDisabled { get; set; }
        /// <summary>
        /// Gets the element's position from left
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public int PositionLeft(int width)
        {
            // Any type other than Pixels is read as a percentage of the width, using integer
            // division. A width of 1000 with MarginLeft 5 gives 50.
            return MarginLeftType == SizeType.Pixels ? MarginLeft : (width * MarginLeft) / 100;
        }
        /// <summary>
        /// Gets the element's position from right
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public int PositionRight(int width, int objectWidth)
        {
            int m = MarginRight;
            // Only Percents is scaled here. Pixels and Points are subtracted unchanged.
            if (MarginRightType == SizeType.Percents)
                m = (width * MarginRight) / 100;
            // This is the left edge that leaves m pixels to the right of the object. For example,
            // 800 - 200 - 80 = 520 for width 800, objectWidth 200 and a 10 percent margin. An
            // object wider than the space yields a negative X.
            return width - objectWidth - m;
        }
        /// <summary>
        /// Gets the element's position from top
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public int PositionTop(int height)
        {
            // This uses the same rule as PositionLeft, applied to the height.
            return MarginTopType == SizeType.Pixels ? MarginTop : (height * MarginTop) / 100;
        }
        /// <summary>
        /// Gets the element's position from bottom
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public int PositionBottom(int height, int objectHeight)
        {
            int m = MarginBottom;
            if (MarginBottomType == SizeType.Percents)
                m = (height * MarginBottom) / 100;
            // This is the top edge that leaves m pixels below the object. Height 600, objectHeight
            // 100 and a 20 pixel margin give 480.
            return height - objectHeight - m;
        }
        /// <summary>
        /// Get's the element's margin from right
        /// </summary>
        /// <param name="width"></param>
        /// <returns></returns>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public int GetMarginRight(int width)
        {
            // This returns the margin itself in pixels, not a position. Border drawing uses it to
            // find the right edge.
            if (MarginRightType == SizeType.Percents)
                return (width * MarginRight) / 100;
            else
                return MarginRight;
        }
        /// <summary>
        /// Get's the element's margin from bottom
        /// </summary>
        /// <param name="height"></param>
        /// <returns></returns>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public int GetMarginBottom(int height)
        {
            // This uses the same rule as GetMarginRight, applied to the height.
            if (MarginBottomType == SizeType.Percents)
                return (height * MarginBottom) / 100;
            else
                return MarginBottom;
        }
    }
}
