using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Runtime.InteropServices;

// The page members of CXPSReader: the page header, the walk over a page's elements,
// transforms, path geometry, text and hyperlinks, each handed to the CDL as drawing commands.
partial class CXPSReader
{
    /// <summary>
    /// Store the page size and background and send the page header to the CDL,
    /// creating the display list on the first page
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    private unsafe bool SetDLHeader(FixedPage page, Rect bleedBox)
    {
        // Holds the bleed box as left, top, right, bottom, the order ConvertToLinearRect writes.
        double* box = stackalloc double[4];

        mPageSize = new Size(page.Width, page.Height);
        // White stays the background unless the page brush is exactly a SolidColorBrush; derived
        // types and gradient or image backgrounds are not read.
        mBackgroundColor = System.Windows.Media.Colors.White;
        if (page.Background != null && page.Background.GetType() == typeof(System.Windows.Media.SolidColorBrush))
        {
            mBackgroundColor = ((System.Windows.Media.SolidColorBrush)page.Background).Color;
        }

        // The display list is created on the first page and reused by every later page while the
        // handle stays non-zero.
        if (mCDLHandler == IntPtr.Zero)
        {
            mCDLHandler = NativeMethods.CDL_Create();
        }

        ConvertToLinearRect(bleedBox, box);
        return NativeMethods.CDL_PageHeader(mCDLHandler, page.Width, page.Height, box, ColorToArgb(mBackgroundColor));
    }

    /// <summary>
    /// Process every element of the collection in order, with its render transform and clip
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    private bool ProcessPageElements(UIElementCollection elements, FixedPage page)
    {
        int i;
        UIElement element = null;
        bool bNeedsTransform;

        for (i = 0; i < elements.Count; i++)
        {
            element = elements[i];
            // ProcessHyperlink reads this below, so it is set for each element before it is drawn.
            mElementHyperlink = FixedPage.GetNavigateUri(element);

            // a canvas that is rendered to a bitmap applies its own offset
            bNeedsTransform = false;
            // bNeedsTransform records whether a transform was pushed, so exactly that push is
            // undone after the element.
            if (ShouldTransformGlyphs(element.RenderTransform) &&
                !(element.GetType() == typeof(Canvas) && MustRenderToBitmap(element)))
            {
                ProcessTransform(element.RenderTransform);
                bNeedsTransform = true;
            }

            if (element.Clip != null)
            {
                // While the Clip type is on top, ProcessPathGeometry ends each path as a clip
                // instead of painting it. The clip stays in force until after the element is
                // drawn.
                PushElementType(ElementType.Clip);
                ProcessClip(element.Clip);
                PopElementType();
            }

            // Every element gets a Geometry type pushed and popped, so the type stack stays
            // balanced, and glyphs add Glyph above it. Only these exact types are drawn; any other
            // element sends nothing.
            PushElementType(ElementType.Geometry);
            if (element.GetType() == typeof(System.Windows.Shapes.Path))
            {
                ProcessShapePath((System.Windows.Shapes.Path)element, page);
            }
            else if (element.GetType() == typeof(Canvas))
            {
                ProcessCanvas((Canvas)element, page);
            }
            else if (element.GetType() == typeof(Glyphs))
            {
                PushElementType(ElementType.Glyph);
                ProcessGlyphs((Glyphs)element, page);
                PopElementType();
            }
            PopElementType();

            // The link is sent while the element's clip and transform are still active in the CDL,
            // and only for paths and glyphs.
            if ((element.GetType() == typeof(System.Windows.Shapes.Path) || element.GetType() == typeof(Glyphs)) &&
                (mElementHyperlink != null || mCanvasHyperlink != null))
            {
                ProcessHyperlink(element, page);
            }

            // This is tested again on the same element so the pop pairs with the push above. The
            // clip and the transform are undone in reverse of the order they were pushed.
            if (element.Clip != null)
            {
                PopClip();
                NativeMethods.CDL_PopClip(mCDLHandler);
            }

            if (bNeedsTransform == true)
            {
                ProcessTransform(null);
            }
        }
        return true;
    }

    /// <summary>
    /// Push the given transform, or pop the last one when it is null,
    /// and send the resulting current transform to the CDL
    /// </summary>
    private void ProcessTransform(System.Windows.Media.Transform t)
    {
        System.Windows.Media.Transform currentTransform = null;
        System.Windows.Media.Matrix m = System.Windows.Media.Matrix.Identity;

        if (t != null)
        {
            PushTransform(t);
        }
        else
        {
            PopTransform();
        }

        // The full current transform is sent each time, not the change, so a pop restores the
        // previous matrix. Identity is sent when GetCurrentTransform returns null.
        currentTransform = GetCurrentTransform();
        if (currentTransform != null)
        {
            m = currentTransform.Value;
        }
        NativeMethods.CDL_SetTransform(mCDLHandler, m.M11, m.M12, m.M21, m.M22, m.OffsetX, m.OffsetY);
    }

    /// <summary>
    /// Send each figure of the geometry, then end the path as a clip or as a painted path
    /// depending on the current element type
    /// </summary>
    private void ProcessPathGeometry(System.Windows.Media.PathGeometry g, [MarshalAs(UnmanagedType.U1)] bool fill, [MarshalAs(UnmanagedType.U1)] bool stroke)
    {
        int i;
        int j;
        PathFigure figure = null;

        for (i = 0; i < g.Figures.Count; i++)
        {
            figure = g.Figures[i];
            // Each figure restarts the current point, which the segment senders use as the first
            // point of every list.
            mCurrentPoint = figure.StartPoint;
            NativeMethods.CDL_MoveTo(mCDLHandler, mCurrentPoint.X, mCurrentPoint.Y);

            for (j = 0; j < figure.Segments.Count; j++)
            {
                ProcessPathSegment(figure.Segments[j]);
            }

            if (figure.IsClosed)
            {
                NativeMethods.CDL_CloseFigure(mCDLHandler);
            }
        }

        // Under a clip the fill and stroke flags are ignored and the path becomes the clip.
        // FillRule goes as its enum value, 0 for EvenOdd and 1 for Nonzero.
        if (GetCurrentElementType() == ElementType.Clip)
        {
            NativeMethods.CDL_EndPath(mCDLHandler, false, false, true, (int)g.FillRule);
        }
        else
        {
            NativeMethods.CDL_EndPath(mCDLHandler, fill, stroke, false, (int)g.FillRule);
        }
    }

    /// <summary>
    /// Send one segment from the current point: lines as a poly-line, curves as a poly-Bezier
    /// and arcs flattened to lines
    /// </summary>
    private unsafe void ProcessPathSegment(PathSegment segment)
    {
        int i;
        int j;
        PointCollection points = null;
        PathFigure figure = null;
        PathGeometry flattened = null;
        double[] pointList = null;

        // Types are matched exactly, so a segment of any other type sends nothing and leaves the
        // current point where it was.
        if (segment.GetType() == typeof(LineSegment))
        {
            // A single point is wrapped in a list so one sender serves both the single and the
            // poly forms.
            points = new PointCollection();
            points.Add(((LineSegment)segment).Point);
            SendPointList(points, false);
        }
        else if (segment.GetType() == typeof(PolyLineSegment))
        {
            SendPointList(((PolyLineSegment)segment).Points, false);
        }
        else if (segment.GetType() == typeof(BezierSegment))
        {
            points = new PointCollection();
            points.Add(((BezierSegment)segment).Point1);
            points.Add(((BezierSegment)segment).Point2);
            points.Add(((BezierSegment)segment).Point3);
            SendPointList(points, true);
        }
        else if (segment.GetType() == typeof(PolyBezierSegment))
        {
            SendPointList(((PolyBezierSegment)segment).Points, true);
        }
        else if (segment.GetType() == typeof(QuadraticBezierSegment) || segment.GetType() == typeof(PolyQuadraticBezierSegment))
        {
            if (segment.GetType() == typeof(QuadraticBezierSegment))
            {
                points = new PointCollection();
                points.Add(((QuadraticBezierSegment)segment).Point1);
                points.Add(((QuadraticBezierSegment)segment).Point2);
            }
            else
            {
                points = ((PolyQuadraticBezierSegment)segment).Points;
            }

            // each control point and end point pair becomes one cubic curve
            pointList = new double[2 + 3 * points.Count];
            // The array holds the start point, then six doubles per curve; curve k starts at 2 +
            // 6k, which is 2 + 3 * i for i = 2k.
            fixed (double* p = pointList)
            {
                *p = mCurrentPoint.X;
                *(p + 1) = mCurrentPoint.Y;
                // An odd last point has no partner and is skipped. Each end point becomes the
                // start of the next curve.
                for (i = 0; i + 1 < points.Count; i += 2)
                {
                    QuadraticToCubic(mCurrentPoint, points[i], points[i + 1], p + 2 + 3 * i);
                    mCurrentPoint = points[i + 1];
                }
                // The count is in points: two quadratics (four points) give 1 + 3 * 2 = 7 points,
                // or 14 doubles.
                NativeMethods.CDL_PolyBezier(mCDLHandler, p, 1 + 3 * (points.Count / 2));
            }
        }
        else if (segment.GetType() == typeof(ArcSegment))
        {
            // The arc is wrapped in an open figure starting at the current point, so flattening
            // keeps the same start. The flattened segments are sent through this method and move
            // the current point as they go.
            figure = new PathFigure(mCurrentPoint, new PathSegment[] { segment }, false);
            flattened = new PathGeometry(new PathFigure[] { figure }).GetFlattenedPathGeometry();
            for (i = 0; i < flattened.Figures.Count; i++)
            {
                for (j = 0; j < flattened.Figures[i].Segments.Count; j++)
                {
                    ProcessPathSegment(flattened.Figures[i].Segments[j]);
                }
            }
        }
    }

    /// <summary>
    /// Send the points after the current point as a poly-line or poly-Bezier
    /// and move the current point to the last of them
    /// </summary>
    private unsafe void SendPointList(PointCollection points, [MarshalAs(UnmanagedType.U1)] bool isBezier)
    {
        // There is one pair more than the collection holds, sent as points.Count + 1 points. Three
        // Bezier points make 8 doubles and a count of 4.
        double[] pointList = new double[2 + 2 * points.Count];

        fixed (double* p = pointList)
        {
            ConvertToLinearPointList(points, p);
            if (isBezier)
            {
                NativeMethods.CDL_PolyBezier(mCDLHandler, p, points.Count + 1);
            }
            else
            {
                NativeMethods.CDL_PolyLine(mCDLHandler, p, points.Count + 1);
            }
        }

        // An empty list still sends its single leading point but leaves the current point
        // unchanged.
        if (points.Count > 0)
        {
            mCurrentPoint = points[points.Count - 1];
        }
    }

    /// <summary>
    /// Send the glyphs as text, or as outlines where the characters do not map one to one
    /// onto the glyphs or the glyphs are mirrored
    /// </summary>
    private void ProcessGlyphs(Glyphs glyphs, FixedPage page)
    {
        int i;
        int startIndex;
        int stopIndex;
        bool bFontKnown;
        System.Windows.Media.GlyphRun run = null;
        System.Uri fontUri = null;
        string text = null;
        string font = null;
        string fontName = null;

        // With no fill the glyphs draw nothing, neither as text nor as outlines.
        if (glyphs.Fill == null)
        {
            return;
        }
        if (MustRenderToBitmap(glyphs))
        {
            RenderTextToBitmap(glyphs, false);
            return;
        }

        UpdateBrush(glyphs.Fill, glyphs.Opacity, false, page);
        run = glyphs.ToGlyphRun();
        text = glyphs.UnicodeString;

        // Text commands pair each character with the glyph at the same index. Any run where that
        // pairing fails, or where the glyphs are mirrored, goes out as filled outlines instead.
        if (string.IsNullOrEmpty(text) || text.Length != run.GlyphIndices.Count ||
            (run.ClusterMap != null && !IsOneToOneMapping(run.ClusterMap)) || CheckTransformForMirror(glyphs.RenderTransform))
        {
            ProcessPathGeometry(GetPathGeometryFromGeometry(run.BuildGeometry()), true, false);
            return;
        }

        // the font program goes to the CDL once, the first time the font is met
        fontUri = run.GlyphTypeface.FontUri;
        font = fontUri.Segments[fontUri.Segments.Length - 1];
        bFontKnown = false;
        // With no list, every font counts as unknown.
        for (i = 0; mUniqueFontList != null && i < mUniqueFontList.Count; i++)
        {
            if (font.Equals(mUniqueFontList[i].xpsFontName))
            {
                bFontKnown = true;
            }
        }
        if (bFontKnown == false)
        {
            SendFontProgram(run.GlyphTypeface, font);
        }

        fontName = font;
        // IsUniqueGlyphSet may replace fontName with the CDL font to use.
        if (IsUniqueGlyphSet(run, text, ref fontName))
        {
            SendText(run, text, font, fontName, 0, text.Length - 1);
        }
        else
        {
            startIndex = 0;
            while (startIndex < text.Length)
            {
                stopIndex = DetermineLongestSameFontString(text, run, startIndex, ref fontName);
                // This forces at least one character per pass, so the loop always ends.
                if (stopIndex < startIndex)
                {
                    stopIndex = startIndex;
                }
                SendText(run, text, font, fontName, startIndex, stopIndex);
                startIndex = stopIndex + 1;
            }
        }
    }

    /// <summary>
    /// Sends the whole font stream of the typeface under the given name. The bytes are pinned only
    /// for the call.
    /// </summary>
    private unsafe void SendFontProgram(System.Windows.Media.GlyphTypeface glyphTypeface, string fontName)
    {
        System.IO.MemoryStream fontStream = new System.IO.MemoryStream();
        byte[] fontData;

        using (System.IO.Stream stream = glyphTypeface.GetFontStream())
        {
            stream.CopyTo(fontStream);
        }
        fontData = fontStream.ToArray();
        fixed (byte* p = fontData)
        {
            NativeMethods.CDL_FontProgram(mCDLHandler, fontName, p, fontData.Length);
        }
    }

    /// <summary>
    /// Send the characters startIndex to stopIndex of the run as one text command in the given CDL font
    /// </summary>
    private unsafe void SendText(System.Windows.Media.GlyphRun run, string text, string xpsFontName, string cdlFontName, int startIndex, int stopIndex)
    {
        int i;
        // The range is inclusive: characters 2 to 4 make 3 glyphs.
        int numGlyphs = stopIndex - startIndex + 1;
        double advance = 0;
        bool bOffsetsZero;
        ushort[] characters = new ushort[numGlyphs];
        ushort[] glyphIndices = new ushort[numGlyphs];
        double[] advanceWidths = new double[numGlyphs];
        double[] glyphOffsets = new double[2 * numGlyphs];

        // the origin moves past the glyphs before the run, leftwards for right to left text
        for (i = 0; i < startIndex; i++)
        {
            advance += run.AdvanceWidths[i];
        }
        // For example, widths 5 and 6 before startIndex 2 give an advance of 11, or -11 at an odd
        // bidi level.
        if (run.BidiLevel % 2 == 1)
        {
            advance = -advance;
        }

        for (i = 0; i < numGlyphs; i++)
        {
            // Glyph i pairs with character startIndex + i. ProcessGlyphs calls this only with one
            // glyph per character.
            glyphIndices[i] = run.GlyphIndices[startIndex + i];
            advanceWidths[i] = run.AdvanceWidths[startIndex + i];
        }

        fixed (ushort* pCharacters = characters, pGlyphIndices = glyphIndices)
        fixed (double* pAdvanceWidths = advanceWidths, pGlyphOffsets = glyphOffsets)
        {
            ConvertToCharArray(text.Substring(startIndex, numGlyphs), pCharacters);
            bOffsetsZero = MakeLinearGlyphOffsetArray(run, pGlyphOffsets, startIndex, stopIndex);
            // All-zero offsets are sent as a null pointer.
            NativeMethods.CDL_Text(mCDLHandler, xpsFontName, cdlFontName, pCharacters, pGlyphIndices, numGlyphs,
                                   run.BaselineOrigin.X + advance, run.BaselineOrigin.Y, run.FontRenderingEmSize, pAdvanceWidths,
                                   bOffsetsZero ? null : pGlyphOffsets, run.BidiLevel, m_languageTag);
        }
    }

    /// <summary>
    /// Send the link of the element, or of its canvas, with the element's bounds on the page
    /// and the page of the link target
    /// </summary>
    private unsafe void ProcessHyperlink(UIElement element, FixedPage page)
    {
        Uri uri = mElementHyperlink;
        string uriString;
        string linkTarget;
        int hashIndex;
        int pageIndex = -1;
        double* box = stackalloc double[4];

        // The element's own link wins over the canvas link. The caller ensures at least one of
        // them is set.
        if (uri == null)
        {
            uri = mCanvasHyperlink;
        }
        uriString = uri.OriginalString;
        hashIndex = uriString.IndexOf('#');
        // Only the text after the first '#' is looked up. Without a fragment, a target table or a
        // match, the page index stays -1.
        if (hashIndex >= 0 && mLinkTargetCollectionDict != null)
        {
            linkTarget = uriString.Substring(hashIndex + 1);
            if (mLinkTargetCollectionDict.ContainsKey(linkTarget))
            {
                pageIndex = mLinkTargetCollectionDict[linkTarget];
            }
        }

        // This gives the element's layout rectangle in page coordinates, as the axis-aligned box
        // around it after any rotation.
        ConvertToLinearRect(element.TransformToAncestor(page).TransformBounds(new Rect(element.RenderSize)), box);
        NativeMethods.CDL_Hyperlink(mCDLHandler, box, uriString, pageIndex);
    }

    /// <summary>
    /// Writes four doubles, so box must have room for them.
    /// </summary>
    private unsafe void ConvertToLinearRect(Rect rect, double* box)
    {
        *box = rect.Left;
        *(box + 1) = rect.Top;
        *(box + 2) = rect.Right;
        *(box + 3) = rect.Bottom;
    }

    private uint ColorToArgb(System.Windows.Media.Color color)
    {
        // For example, A=0x80, R=0xFF, G=0x00, B=0x10 packs to 0x80FF0010.
        return ((uint)color.A << 24) | ((uint)color.R << 16) | ((uint)color.G << 8) | (uint)color.B;
    }
}
