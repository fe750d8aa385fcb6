// Plain stand-in of the ATAS rendering and attribute API (OFT.*), which cannot be had here. A
// renderer is not rebuilt: the context writes each drawn string to the console, so a run shows
// what the indicator drew.
using System;
using System.Drawing;
using OFT.Rendering.Tools;

namespace OFT.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ParameterAttribute : Attribute
    {
    }
}

namespace OFT.Rendering.Tools
{
    public class RenderFont
    {
        public RenderFont(string fontFamily, float size)
        {
            Size = size;
        }

        public float Size { get; }
    }

    public class RenderPen
    {
        public RenderPen(Color color, float width)
        {
        }
    }
}

namespace OFT.Rendering.Context
{
    public class RenderContext
    {
        public RenderContext(Rectangle clipBounds)
        {
            ClipBounds = clipBounds;
        }

        public Rectangle ClipBounds { get; }

        public void DrawLine(RenderPen pen, int x1, int y1, int x2, int y2)
        {
        }

        public void DrawString(string text, RenderFont font, Color color, int x, int y)
        {
            Console.WriteLine(text);
        }

        public void FillRectangle(Color color, Rectangle rectangle)
        {
        }

        public void DrawRectangle(RenderPen pen, Rectangle rectangle)
        {
        }

        /// <summary>
        /// An estimate for a monospaced font: 0.6 of the size a character, 1.4 of it a line.
        /// </summary>
        public Size MeasureString(string text, RenderFont font)
        {
            return new Size((int)Math.Ceiling(text.Length * font.Size * 0.6f), (int)Math.Ceiling(font.Size * 1.4f));
        }
    }
}
