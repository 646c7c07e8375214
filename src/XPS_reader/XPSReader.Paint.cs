/*
 * Pens and brushes are turned into native CDL calls that share mCDLHandler. UpdatePen sends the
 * stroke geometry and then passes the paint to UpdateBrush with isPen set. For image and visual
 * brushes, UpdateBrush sends the bitmap before CDL_SetBrush, so the brush command follows its
 * image. SetRenderedTargetBitmap brings every pixel format to four bytes per pixel.
 * RenderCanvasToBitmap draws a canvas shifted to its bounds' origin, at a scaled resolution, and
 * hands the bitmap to ProcessTargetBitmap.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;

// The paint members of CXPSReader: pens, brushes and the bitmaps that images,
// visual brushes and canvases are rendered to, each handed to the CDL.
partial class CXPSReader
{
    /// <summary>
    /// Send the pen's geometry to the CDL, then its paint as a brush
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    private unsafe bool UpdatePen(System.Windows.Media.Brush stroke, DoubleCollection dashes, PenLineCap endCap, PenLineCap dashCap,
                                  PenLineJoin join, double miterLimit, double thickness, double opacity)
    {
        int i;
        // The dashes are copied into a plain array so they can be pinned for the native call. An
        // empty collection gives a zero-length array and a count of 0.
        double[] dashArray = new double[dashes.Count];

        for (i = 0; i < dashes.Count; i++)
        {
            dashArray[i] = dashes[i];
        }

        fixed (double* p = dashArray)
        {
            NativeMethods.CDL_SetPen(mCDLHandler, thickness, (int)endCap, (int)dashCap, (int)join, miterLimit, p, dashes.Count);
        }

        // There is no page for a pen, so null is passed.
        return UpdateBrush(stroke, opacity, true, null);
    }

    /// <summary>
    /// Send the brush of a fill (or of a pen) to the CDL; image and visual brushes
    /// send their bitmap first
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    private unsafe bool UpdateBrush(System.Windows.Media.Brush brush, double opacity, [MarshalAs(UnmanagedType.U1)] bool isPen, FixedPage page)
    {
        BrushType brushType;
        double* viewBox = stackalloc double[4];
        double* viewPort = stackalloc double[4];
        int tileMode;
        System.Windows.Media.ImageBrush imageBrush = null;
        System.Windows.Media.Color color;

        // GetBrushAttributes fills in the brush type, view box, viewport and tile mode that
        // CDL_SetBrush sends below.
        GetBrushAttributes(brush, &brushType, viewBox, viewPort, &tileMode);

        if (brush.GetType() == typeof(System.Windows.Media.SolidColorBrush))
        {
            mCurrentBrushColor = ((System.Windows.Media.SolidColorBrush)brush).Color;
        }
        else if (brush.GetType() == typeof(System.Windows.Media.ImageBrush))
        {
            imageBrush = (System.Windows.Media.ImageBrush)brush;
            SetRenderedTargetBitmap(BitmapSourceFromImageSource(imageBrush), imageBrush.Viewport, imageBrush.TileMode, isPen);
        }
        else if (brush.GetType() == typeof(System.Windows.Media.VisualBrush))
        {
            RenderVisualBrushToBitmap((System.Windows.Media.VisualBrush)brush, isPen);
        }

        // For image and visual brushes, mCurrentBrushColor still holds the colour of the last
        // solid brush. The alpha is scaled by both opacities and truncated, e.g. A 255, element
        // opacity 0.5 and brush opacity 1 gives 127.
        color = mCurrentBrushColor;
        color.A = (byte)(color.A * opacity * brush.Opacity);
        return NativeMethods.CDL_SetBrush(mCDLHandler, isPen, (int)brushType, ColorToArgb(color), viewBox, viewPort, tileMode);
    }

    /// <summary>
    /// Send the bitmap's pixels as 32 bit BGRA to the CDL as the image of the fill or pen
    /// </summary>
    private unsafe void SetRenderedTargetBitmap(BitmapSource bitmap, Rect bounds, TileMode tileMode, [MarshalAs(UnmanagedType.U1)] bool isPen)
    {
        int width = bitmap.PixelWidth;
        int height = bitmap.PixelHeight;
        int stride;
        // The output always has four bytes per pixel whatever the source format, e.g. a 10 by 3
        // bitmap needs 120 bytes.
        byte[] pixels = new byte[width * height * 4];
        byte[] source = null;
        System.Windows.Media.PixelFormat format = bitmap.Format;
        double* box = stackalloc double[4];

        if (format == PixelFormats.Indexed1 || format == PixelFormats.Indexed2 ||
            format == PixelFormats.Indexed4 || format == PixelFormats.Indexed8)
        {
            // Each row is rounded up to whole bytes, e.g. Indexed1 at width 10 gives (10 + 7) / 8
            // = 2 bytes per row.
            stride = (format.BitsPerPixel * width + 7) / 8;
            source = new byte[stride * height];
            bitmap.CopyPixels(source, stride, 0);
            fixed (byte* p = pixels)
            {
                ConvertPalettizedRaster(source, format.BitsPerPixel, width, height, bitmap.Palette.Colors, p);
            }
        }
        else
        {
            // Every other format is converted to Bgra32 and read with a stride of four bytes per
            // pixel.
            BitmapSourcetoBgra32Bitmap(bitmap).CopyPixels(pixels, width * 4, 0);
        }

        ConvertToLinearRect(bounds, box);
        fixed (byte* p = pixels)
        {
            NativeMethods.CDL_SetImage(mCDLHandler, isPen, p, width, height, box, (int)tileMode);
        }
    }

    /// <summary>
    /// Render the canvas and its children to a bitmap and send it as an image filled rectangle
    /// </summary>
    private void RenderCanvasToBitmap(Canvas canvas)
    {
        System.Windows.Media.PathGeometry geometry = new System.Windows.Media.PathGeometry();
        System.Windows.Rect bounds;
        int bitmapScaler;
        System.Windows.Media.DrawingVisual dv = null;
        System.Windows.Media.DrawingContext drawingContext = null;
        System.Windows.Media.Imaging.RenderTargetBitmap renderTargetBitmap = null;

        DetermineBounds(canvas.Children, ref geometry);
        bounds = geometry.Bounds;
        // Empty or zero-sized content sends nothing to the CDL.
        if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }

        dv = new System.Windows.Media.DrawingVisual();
        drawingContext = dv.RenderOpen();
        // The drawing is shifted so the top-left corner of the bounds lands at the bitmap origin.
        drawingContext.PushTransform(new System.Windows.Media.TranslateTransform(-(bounds.Left), -(bounds.Top)));
        RenderCanvasToDC(drawingContext, canvas);
        drawingContext.Pop();
        drawingContext.Close();

        bitmapScaler = ComputeBitmapScaler(bounds);
        // The pixel size and the DPI are both multiplied by the scaler, so the bitmap keeps its
        // size in device-independent units. For example, 100 by 50 bounds with scaler 2 give 200
        // by 100 pixels at 192 dpi, and fractional sizes are truncated.
        renderTargetBitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)(bounds.Width * bitmapScaler), (int)(bounds.Height * bitmapScaler),
                                         bitmapScaler * 96, bitmapScaler * 96, PixelFormats.Pbgra32);
        renderTargetBitmap.Render(dv);
        ProcessTargetBitmap(renderTargetBitmap, bounds, false);
    }
}
