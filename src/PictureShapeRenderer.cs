/*
 * Draws a picture shape into a layout rectangle through the sheet's rendering target. Render picks
 * a black-and-white, grayscale or original image, may adjust brightness and contrast, and then
 * rotates it. Rotation by whole quarter turns rebuilds the bitmap, while any other angle pushes a
 * transform around the layout centre. The image is drawn under an optional clip, a border is added
 * through DrawBorder, and the transform is popped last so every push has a matching pop.
 */
using C1.Excel;
using C1.Util;
using GrapeCity.Documents.Imaging;
using System;
using System.Drawing;
using System.Numerics;
using Image = GrapeCity.Documents.Drawing.Image;
using Pen = GrapeCity.Documents.Drawing.Pen;

internal class PictureShapeRenderer : IUsingRendering
{
    /// <summary>
    /// Supplies the rendering target, the scaling helpers and the sheet; the constructor sets it.
    /// </summary>
    private XLSheetRendering _xlsheetRendering;
    private XLShape _shape;

    internal PictureShapeRenderer(XLShape shape, XLSheetRendering xlsheetRendering)
    {
        this._xlsheetRendering = xlsheetRendering;
        this._shape = shape;
    }

    public IRendering Rendering
    {
        get
        {
            return _xlsheetRendering.Rendering;
        }
    }

    internal XLSheetRendering SheetRendering
    {
        get
        {
            return _xlsheetRendering;
        }
        private set
        {
            _xlsheetRendering = value;
        }
    }

    internal XLShape Shape
    {
        get
        {
            return _shape;
        }
        private set
        {
            _shape = value;
        }
    }

    internal XLSheet Sheet
    {
        get
        {
            return SheetRendering.Sheet;
        }
    }

    internal C1XLBook Book
    {
        get
        {
            return Sheet.Book;
        }
    }

    public void Render(RectangleF layout)
    {
        if (Shape is XLPictureShape pShape)
        {
            Image image;
            // The sheet-wide black-and-white setting takes precedence over the shape's own view
            // type.
            if (SheetRendering.BlackAndWhite || pShape.ViewType == XLPictureViewType.BlackAndWhite)
            {
                image = SvgRendering.ToBlackWhiteImage(pShape.Image);
            }
            else if (pShape.ViewType == XLPictureViewType.GrayScale)
            {
                image = SvgRendering.ToGrayscaleImage(pShape.Image);
            }
            else
            {
                image = pShape.Image;

            }

            // Each clip amount is divided by 20 and then scaled like other lengths; the clip is
            // applied later only if at least one amount is positive.
            float lc = SheetRendering.ScaleLength((float)pShape.LeftClip / 20f);
            float tc = SheetRendering.ScaleLength((float)pShape.TopClip / 20f);
            float rc = SheetRendering.ScaleLength((float)pShape.RightClip / 20f);
            float bc = SheetRendering.ScaleLength((float)pShape.BottomClip / 20f);

            // A value of 0.5 is neutral for both settings. For example, brightness 0.75 gives 0.25
            // * 255 / 0.5 = 127.5, which rounds to 128, while 0.5 gives 0.
            if (pShape.Contrast != 0.5f || pShape.Brightness != 0.5f)
            {
                int b = (int)Math.Round(((pShape.Brightness - 0.5f) * 255 / 0.5f));
                int c = (int)Math.Round(((pShape.Contrast - 0.5f) * 255 / 0.5f));
                var gcbitmap = image.ToGcBitmap();
                gcbitmap.ApplyEffect(BrightnessContrastEffect.Get(b, c));
                image = SvgRendering.ToImage(gcbitmap);
            }

            float rotation = pShape.Rotation;
            if (rotation != 0)
            {
                // Whole quarter turns are built into the bitmap itself, so no transform is pushed
                // for them.
                if (Math.Abs(rotation % 90) == 0)
                {
                    var action = rotation > 0 ? FlipRotateAction.RotateClockwise : FlipRotateAction.RotateCounterClockwise;
                    // The number of turns is |rotation| / 90 modulo 4, so 270 gives three
                    // clockwise turns, -90 gives one counter-clockwise turn and 360 gives none.
                    for (var turn = 0; turn < (int)Math.Abs(rotation) / 90 % 4; turn++) // one quarter turn at a time
                    {
                        var decoder = image.ToGcBitmap();
                        // Width and height swap on each turn, and every source pixel is copied to
                        // its rotated position in the new bitmap.
                        var gcbitmap = new GcBitmap(decoder.PixelHeight, decoder.PixelWidth, true);
                        var width = decoder.PixelWidth;
                        var height = decoder.PixelHeight;
                        for (var i = 0; i < height; ++i)
                        {
                            for (var j = 0; j < width; ++j)
                            {
                                if (action == FlipRotateAction.RotateClockwise)
                                {
                                    gcbitmap[height - i - 1, j] = decoder[j, i];
                                }
                                else
                                {
                                    gcbitmap[i, width - j - 1] = decoder[j, i];
                                }
                            }
                        }
                        image = SvgRendering.ToImage(gcbitmap);
                    }
                }
                else
                {
                    // The angle in radians comes from the rotation reduced by 90: 45 gives 45° and
                    // 200 gives 20°, and when rotation % 180 is above 90 the negated remainder is
                    // used instead.
                    float theta = (float)(((rotation % 180 > 90 ? -rotation % 90 : rotation % 90)) * Math.PI / 180);
                    System.Numerics.Matrix3x2 m1, m2;
                    m1 = Matrix3x2.CreateTranslation(
                        new Vector2(GraphicsRendering.ToDeviceUnits(layout.X + layout.Width / 2),
                        GraphicsRendering.ToDeviceUnits(layout.Y + layout.Height / 2)));
                    m2 = Matrix3x2.CreateRotation(theta);
                    // The shape is rotated and then moved to the layout centre, and the layout is
                    // redefined around the origin, so the image and its border both turn about
                    // their middle.
                    Rendering.PushTransform(Matrix3x2.Multiply(m2, m1));
                    layout = new RectangleF(-layout.Width / 2, -layout.Height / 2, layout.Width, layout.Height);

                }
            }

            if (lc > 0 || tc > 0 || rc > 0 || bc > 0)
            {
                var size = SheetRendering.ScaleSize(pShape.ImageSize);
                // The clip starts inset by the left and top amounts, and its size is the scaled
                // image size minus both clips on each axis, while the image is still drawn over
                // the full layout.
                Rendering.PushClipRect(layout.X + lc, layout.Y + tc, size.Width - lc - rc, size.Height - tc - bc);
                Rendering.DrawImage(image, layout.X, layout.Y, layout.Width, layout.Height);
                Rendering.PopClip();
            }
            else
            {
                Rendering.DrawImage(image, layout.X, layout.Y, layout.Width, layout.Height);
            }

            if (pShape.LineWidth > 0 && pShape.LineColor != Color.Transparent)
            {
                DrawBorder(layout, pShape.LineWidth / 20f, pShape.DashedLineStyle, pShape.LineColor);
            }

            // This is the same condition as the push above, so the transform is popped only when
            // one was pushed, and only after the border has also been drawn rotated.
            if (rotation != 0 && Math.Abs(rotation % 90) != 0)
            {
                Rendering.PopTransform();
            }
        }
    }

    internal void DrawBorder(RectangleF layout, float lineWidth, XLShapeDashedLineStyle lineStyle, Color lineColor)
    {
        // The rectangle grows by half the pen width on every side, so a stroke centred on the path
        // ends at the layout edge; for example, layout (10, 10, 100, 50) with width 2 gives (9, 9,
        // 102, 52).
        float halfLineWidth = lineWidth / 2;
        float l = layout.Left - halfLineWidth;
        float t = layout.Top - halfLineWidth;
        float r = layout.Right + halfLineWidth;
        float b = layout.Bottom + halfLineWidth;
        Pen pen = XLSheetRendering.CreateDashedPen(lineWidth, lineStyle, lineColor);
        Rendering.SetStroke(pen);
        // A transparent fill stops the rectangle from covering the image drawn beneath it.
        Rendering.SetFill(Color.Transparent);
        Rendering.DrawRect(l, t, r - l, b - t);
    }
}
