/*
 * Reads an XPS document with the WPF XPS classes and walks each requested fixed page through
 * SetDLHeader and ProcessPageElements; NativeMethods declares the native CDL display-list entry
 * points used with the handle held here. Elements that MustRenderToBitmap flags, such as
 * gradient-filled or masked paths, are drawn into a RenderTargetBitmap and passed on as an image.
 * Fields carry shared state: cumulative transform and clip stacks, opacity, hyperlink and a
 * document-wide font-name list. Callers set the file name, call OpenXPSFile, then ReadPage per
 * page, then CloseFile or Dispose; errors come back as text in a caller buffer.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Xps.Packaging;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging; 
using System.Windows.Shapes;
using System.Windows.Xps;
using System.Windows.Xps.Serialization;
using System.Runtime.InteropServices; // For DllImport
using System.Security;
using System.Globalization;
using System.Printing;
using System.IO.Packaging;
using System.Collections;              // For IEnumerator
using System.Collections.Generic;

/// <summary>
/// One CDL font name and the character-to-glyph-index map assigned to it. Several entries may share
/// one xpsFontName when the same character needs different glyph indices in different runs;
/// IsUniqueGlyphSet creates the entries and DetermineLongestSameFontString reads them.
/// </summary>
class CUniqueGlyphFont
{
     /// <summary>
     /// Last segment of the font part's URI, as computed in IsUniqueGlyphSet; entries with equal
     /// values belong to the same font file.
     /// </summary>
     public string xpsFontName;
     /// <summary>
     /// Name under which this glyph set is known to CDL: the XPS font name for the first entry, and
     /// the font name with the list count appended for later entries.
     /// </summary>
     public string cdlFontName;
     /// <summary>
     /// Each character maps to exactly one glyph index; a character that needs another index goes
     /// into a different entry.
     /// </summary>
     public Dictionary<Char, int> map = new Dictionary<Char, int>();
}

/// <summary>
/// P/Invoke declarations for the native display-list library, plus FreeLibrary for the module
/// handle kept in mCDLModule.
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// Releases the loaded CDL module; DisposeResources and CloseFile call it only after
    /// CDL_Delete, because the deletion code lives in that module.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool FreeLibrary(IntPtr hModule);

    // The native display-list library (CDL): one function a kind of drawing command.
    // Point lists hold x,y pairs that start at the current point; rects hold left, top, right, bottom.
    [DllImport("CDL", CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr CDL_Create();

    /// <summary>
    /// Destroys a display list; callers reset their handle to IntPtr.Zero afterwards so a second
    /// cleanup skips it.
    /// </summary>
    [DllImport("CDL", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void CDL_Delete(IntPtr handle);

    /// <summary>
    /// bleedBox points to four doubles in left, top, right, bottom order, matching the rect layout
    /// described above.
    /// </summary>
    [DllImport("CDL", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern unsafe bool CDL_PageHeader(IntPtr handle, double width, double height, double* bleedBox, uint backgroundArgb);

    /// <summary>
    /// The six arguments follow the order of the WPF Matrix members M11, M12, M21, M22, OffsetX,
    /// OffsetY.
    /// </summary>
    [DllImport("CDL", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void CDL_SetTransform(IntPtr handle, double m11, double m12, double m21, double m22, double offsetX, double offsetY);

    /// <summary>
    /// Sets the start of a new figure; it is also the point that ConvertToLinearPointList writes
    /// first into every point list.
    /// </summary>
    [DllImport("CDL", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void CDL_MoveTo(IntPtr handle, double x, double y);

    /// <summary>
    /// numPoints counts x,y pairs, so the buffer holds twice that many doubles.
    /// </summary>
    [DllImport("CDL", CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe void CDL_PolyLine(IntPtr handle, double* pointList, int numPoints);

    /// <summary>
    /// Takes the same layout as CDL_PolyLine; a quadratic segment can be passed after
    /// QuadraticToCubic turns it into three cubic points.
    /// </summary>
    [DllImport("CDL", CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe void CDL_PolyBezier(IntPtr handle, double* pointList, int numPoints);

    [DllImport("CDL", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void CDL_CloseFigure(IntPtr handle);

    /// <summary>
    /// The three flags choose whether the current path is filled, stroked or used as a clip;
    /// fillRule is passed as an integer.
    /// </summary>
    [DllImport("CDL", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void CDL_EndPath(IntPtr handle, [MarshalAs(UnmanagedType.U1)] bool fill, [MarshalAs(UnmanagedType.U1)] bool stroke,
                                            [MarshalAs(UnmanagedType.U1)] bool clip, int fillRule);

    [DllImport("CDL", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void CDL_PopClip(IntPtr handle);

    /// <summary>
    /// dashes points to numDashes doubles taken from a stroke dash array.
    /// </summary>
    [DllImport("CDL", CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe void CDL_SetPen(IntPtr handle, double thickness, int endCap, int dashCap, int lineJoin, double miterLimit,
                                                  double* dashes, int numDashes);

    /// <summary>
    /// brushType takes the BrushType values, and viewBox and viewPort take the four-double rects
    /// that GetBrushAttributes fills; tileMode is -1 for brushes that are not tile brushes.
    /// </summary>
    [DllImport("CDL", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern unsafe bool CDL_SetBrush(IntPtr handle, [MarshalAs(UnmanagedType.U1)] bool isPen, int brushType, uint argb,
                                                    double* viewBox, double* viewPort, int tileMode);

    /// <summary>
    /// bgraPixels holds width times height pixels of four bytes each in blue, green, red, alpha
    /// order, the layout BitmapSourcetoBgra32Bitmap produces.
    /// </summary>
    [DllImport("CDL", CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe void CDL_SetImage(IntPtr handle, [MarshalAs(UnmanagedType.U1)] bool isPen, byte* bgraPixels, int width, int height,
                                                    double* bounds, int tileMode);

    /// <summary>
    /// Registers font bytes under fontName so CDL_Text can refer to them.
    /// </summary>
    [DllImport("CDL", CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe void CDL_FontProgram(IntPtr handle, [MarshalAs(UnmanagedType.LPWStr)] string fontName, byte* fontData, int length);

    /// <summary>
    /// xpsFontName and cdlFontName correspond to the two name fields of CUniqueGlyphFont;
    /// advanceWidths and glyphOffsets are double arrays for the glyphs passed.
    /// </summary>
    [DllImport("CDL", CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe void CDL_Text(IntPtr handle, [MarshalAs(UnmanagedType.LPWStr)] string xpsFontName,
                                                [MarshalAs(UnmanagedType.LPWStr)] string cdlFontName, ushort* characters, ushort* glyphIndices,
                                                int numGlyphs, double originX, double originY, double emSize, double* advanceWidths,
                                                double* glyphOffsets, int bidiLevel, [MarshalAs(UnmanagedType.LPWStr)] string languageTag);

    // bounds are on the page; pageIndex is the page of the link target, or -1
    [DllImport("CDL", CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe void CDL_Hyperlink(IntPtr handle, double* bounds, [MarshalAs(UnmanagedType.LPWStr)] string uri, int pageIndex);
}

partial class CXPSReader : IDisposable
{
    #region Private Enums
    /// <summary>
    /// The integer values go to CDL_SetBrush as brushType, so the numbering has to match what the
    /// native side expects.
    /// </summary>
    private enum BrushType
    {
        SolidColor = 0,
        Image = 1,
        Visual = 2,
        LinearGradient = 3,
        RadialGradient = 4,
        Block = 5
    }

    /// <summary>
    /// Kind of element being emitted, kept on m_elementType; RenderTextToBitmap and
    /// ProcessTargetBitmap push Geometry before ProcessPathGeometry and pop it afterwards, so
    /// pushes and pops must pair.
    /// </summary>
    private enum ElementType
    {
        Geometry,
        Clip,
        Glyph
    }
    #endregion

    #region Private Fields

    /// <summary>
    /// Absolute flattening tolerance passed to GetRenderBounds, in device-independent units.
    /// </summary>
    private const double RenderBoundsErrorTolerance = 0.01;

    /// <summary>
    /// Path given to the XpsDocument constructor; it must be set before OpenXPSFile or
    /// OpenDocReadPage runs.
    /// </summary>
    private string m_fileName;
    private System.Windows.Xps.Packaging.XpsDocument m_XPSDoc;
    /// <summary>
    /// Stays null in memory-optimized mode; ReadPage takes that null as the signal to go through
    /// OpenDocReadPage.
    /// </summary>
    private System.Windows.Documents.FixedDocumentSequence m_fixedDocumentSequence;
    /// <summary>
    /// Native display-list handle; nonzero means CDL_Delete still has to be called.
    /// </summary>
    private IntPtr m_CDLHandler;
    /// <summary>
    /// Module handle released with FreeLibrary after the display list is deleted.
    /// </summary>
    private IntPtr mCDLModule;
    /// <summary>
    /// ConvertToLinearPointList writes it as the first pair of every point list.
    /// </summary>
    private Point m_currentPoint;
    private System.Windows.Media.Color m_currentBrushColor;
    /// <summary>
    /// Colour painted under bitmaps rendered for pens, in RenderPathToBitmap and
    /// RenderVisualBrushToBitmap.
    /// </summary>
    private System.Windows.Media.Color m_backgroundColor;
    /// <summary>
    /// Reset to zero at the start of each page read.
    /// </summary>
    private int m_debugCounter;
    /// <summary>
    /// Link target name to zero-based page index across the whole sequence, rebuilt by
    /// MakeLinkTargetCollection when a document opens.
    /// </summary>
    private Dictionary<string, int> m_linkTargetCollectionDict; // To support quick look up in future
    /// <summary>
    /// Must be non-empty before GetCurrentElementType or PopElementType is called, since Stack.Peek
    /// and Pop throw on an empty stack.
    /// </summary>
    private readonly Stack<ElementType> m_elementType = new Stack<ElementType>();
    private bool m_isTiledImageFill; 
    private Size m_pageSize; // used to store page dimensions
    /// <summary>
    /// Holds clones made by PushClip; cleared after each page by CleanUp.
    /// </summary>
    private readonly Stack<System.Windows.Media.PathGeometry> m_clipStack = new Stack<System.Windows.Media.PathGeometry>(); // used to store clipping data
    /// <summary>
    /// Set from the paginator in OpenXPSFile; zero means no document or a failed open.
    /// </summary>
    private int m_numPages;
    /// <summary>
    /// Opacity of the canvas being processed; ProcessCanvas replaces it with each canvas's own
    /// opacity and sets it back to 1.0 on exit.
    /// </summary>
    private double m_currentOpacity;
    /// <summary>
    /// Link of the innermost canvas that has one, saved and restored by ProcessCanvas around each
    /// canvas.
    /// </summary>
    private Uri m_canvasHyperlink;
    private Uri m_elementHyperlink;
    /// <summary>
    /// Each entry is the full product of all enclosing transforms, so the top alone gives the
    /// transform to the page.
    /// </summary>
    private readonly Stack<System.Windows.Media.Transform> m_transform = new Stack<System.Windows.Media.Transform>();
    /// <summary>
    /// Created lazily by IsUniqueGlyphSet and emptied in CloseFile, so font-name numbering starts
    /// over for each document.
    /// </summary>
    List<CUniqueGlyphFont> mUniqueFontList = null;
    /// <summary>
    /// Read once per open by OpenXPSFile through IsOptomizeProcessingForMemory; set it before
    /// opening.
    /// </summary>
    bool m_bOptomizeProcessingFormemory = false;
    /// <summary>
    /// Collects messages from steps that catch their own exceptions, such as
    /// BitmapSourceFromImageSource; ReadPage copies it into the result buffer.
    /// </summary>
    private string m_sError = ""; //save any error message
    /// <summary>
    /// IETF tag of the current culture, for example en-US, refreshed for every page.
    /// </summary>
    private string m_languageTag;
    /// <summary>
    /// Reset to 1 when a document opens and at the start of each page read.
    /// </summary>
    double m_fontheight = 1;
    #endregion

    #region Public Methods

    /// <summary>
    /// Goes through the property setters; the file name starts empty, so mFileName has to be
    /// assigned before opening.
    /// </summary>
    public CXPSReader()
    {
        mFileName = "";
        mCDLHandler = IntPtr.Zero;
        mCDLModule = IntPtr.Zero;
    }

    /// <summary>
    /// Releases native resources in dependency order (display list, then the module that owns it),
    /// then closes the document.
    /// </summary>
    private void DisposeResources()
    {
        if (m_CDLHandler != IntPtr.Zero)
        {
            NativeMethods.CDL_Delete(m_CDLHandler);
            m_CDLHandler = IntPtr.Zero;
        }
        if (mCDLModule != IntPtr.Zero)
        {
            NativeMethods.FreeLibrary(mCDLModule);
            mCDLModule = IntPtr.Zero;
        }

        // Any exception from Close, including one thrown when no document was ever opened, is
        // ignored so the remaining cleanup still runs.
        try
        {
            mXPSDoc.Close();
        }
        catch (System.Exception )
        {
        }

        // The first collection queues finalizers, the wait lets them run, and the second
        // collection reclaims the objects they released, so memory held by the closed package is
        // given back before returning.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();

    }

    // bool openXPSFile(wchar_t* result);
    // Description: Returns true if a given XPS document can be opened
    // Input:  n/a (error message returned on result)
    // Output: bolean indicating whether we can open the XPS file
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool OpenXPSFile(ushort * result)
    {
        // Opens mFileName read-only, counts its pages and indexes its link targets, returning true
        // on success. In memory-optimized mode the fixed document sequence is only a local, so
        // later page reads load it again through OpenDocReadPage; otherwise it is kept in
        // mFixedDocumentSequence for ReadPage. Any exception closes the document, writes its
        // message into result and gives false; result must hold at least 255 UTF-16 units, as
        // MakeErrorMessage requires.
        FixedDocumentSequence xpsFixedDocSequence;
        DocumentPaginator paginator = null;
        bool bReturnStatus;
        xpsFixedDocSequence = null;
        bReturnStatus = false;
        // Cleared first so GetNumPages reports an error if this open fails.
        m_numPages = 0;
        mXPSDoc = null; //Initialize so that we dispose the old one
        mFixedDocumentSequence = null; //Initialize so that we dispose the old one
        m_fontheight = 1f;
        // Read once so the fetch and the reference lookup below use the same branch even if the
        // option changes meanwhile.
        bool optomizeProcessingForMemory = IsOptomizeProcessingForMemory();
        try
        {
            mXPSDoc = new System.Windows.Xps.Packaging.XpsDocument(mFileName, FileAccess.Read);
            if (mXPSDoc != null)
            {
                if (optomizeProcessingForMemory == true)
                {
                    // Memory mode keeps the sequence local, leaving mFixedDocumentSequence null so
                    // ReadPage will reopen per page.
                    xpsFixedDocSequence = mXPSDoc.GetFixedDocumentSequence();
                    if (xpsFixedDocSequence != null)
                    {
                      paginator = xpsFixedDocSequence.DocumentPaginator;
                    }
                }
                else
                {
                    // Cached here so each ReadPage can go straight to the paginator.
                    mFixedDocumentSequence = mXPSDoc.GetFixedDocumentSequence();
                    if (mFixedDocumentSequence != null)
                    {
                      paginator = mFixedDocumentSequence.DocumentPaginator;
                    }
                }

                if (paginator != null)
                {
                    // PageCount is what GetNumPages later returns and what bounds valid page
                    // numbers for ReadPage.
                    m_numPages = paginator.PageCount;
                    DocumentReferenceCollection xpsDocRefCollection = null;

                    if (optomizeProcessingForMemory == true)
                    {
                        xpsDocRefCollection = xpsFixedDocSequence.References;
                    }
                    else
                    {
                        xpsDocRefCollection = mFixedDocumentSequence.References;
                    }
                    // Compares every pair of references by Source; with three references that is
                    // three comparisons, and a match aborts the open through the catch below.
                    for (int i = 0; i < xpsDocRefCollection.Count; i++)
                    {
                        for (int j = i + 1; j < xpsDocRefCollection.Count; j++)
                        {
                            if (xpsDocRefCollection[i].Source == xpsDocRefCollection[j].Source)
                            {
                                throw new Exception("Document with multiple <DocumentReference> elements references the same fixed document");
                            }
                        }
                    }
                    
                    // Runs only after the duplicate check, so every reference is indexed once.
                    MakeLinkTargetCollection(xpsDocRefCollection);
                    bReturnStatus = true;
                }
                else
                {
                    throw new Exception("Invalid document structure");

                }


            }
            else
            {
                throw new Exception("Invalid document structure - xpsDoc");
            }
        }
        catch (System.Exception e)
        {
            // On failure the document is closed so the file is not left open.
            if (mXPSDoc != null)
            {
                mXPSDoc.Close(); // if we fail we should close the file
            }
            bReturnStatus = false;
            // The exception text becomes the caller's error message.
            MakeErrorMessage(e.Message, result);
        }
        finally
        {
            // Runs after success and failure alike, collecting twice around the finalizer wait as
            // in DisposeResources.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }
        return bReturnStatus;
    }

    // int getNumPages(wchar_t* result);
    // Description: Returns the number of pages we have on the given XPS file
    // Input:  None
    // Output: Integer signifying number of pages in XPS file
    public unsafe int GetNumPages(ushort * result)
    {
        // With no pages an error message is written, but the count, zero or less, is still
        // returned; otherwise result is left untouched.
        if (m_numPages < 1)
        {
            MakeErrorMessage("No valid pages or content on page is invalid", result);
        }
        return m_numPages;
    }

    // bool readPage(wchar_t* result);
    // Description: Reads the given page and processes its elements
    // Input:  page number and 'result' pointer that receives any error message
    // Output: Bolean signifying success
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool ReadPage(int number, ushort * result)
    {

        // Renders the page with the given zero-based index, the index DocumentPaginator.GetPage
        // expects. If no sequence is cached (memory mode, or nothing opened yet) the whole job
        // goes to OpenDocReadPage. Otherwise per-page state is reset, the page's FixedPage visual
        // receives the header from its bleed box and then its children are processed; the returned
        // status is the one from ProcessPageElements.
        FixedPage currentPage = null;
        DocumentPage page = null;
        bool bReturnStatus;
        DocumentPaginator readerPag = null;
        m_fontheight = 1;

        // A null cached sequence is the memory-optimized path; OpenDocReadPage opens the file if
        // needed.
        if ( mFixedDocumentSequence == null)
        {
            bReturnStatus = OpenDocReadPage(number, result);
        }
        else
        {
            bReturnStatus = false;
            m_debugCounter = 0;
            // Cleared so messages from an earlier page are not reported again.
            m_sError = "";
            try
            {
                // Resets colour, opacity, transform stack and language tag before the page's
                // elements are walked.
                InitializePageProperties();

                readerPag = mFixedDocumentSequence.DocumentPaginator;
                page = readerPag.GetPage(number);

                if (page != null)
                {
                    // The cast throws if the page visual is not a FixedPage, and the catch turns
                    // that into an error message.
                    currentPage = (FixedPage)page.Visual;

                    if (currentPage != null)
                    {
                        Rect bleedBox = new Rect();
                        bleedBox = page.BleedBox;
                        // The header must come before the children so the page size and background
                        // are in place first.
                        bReturnStatus = SetDLHeader(currentPage, bleedBox);
                        UIElementCollection p = currentPage.Children;

                        bReturnStatus = ProcessPageElements(p, currentPage);

                        currentPage.UpdateLayout();

                        // Empties the transform and clip stacks so nothing carries over to the
                        // next page.
                        CleanUp();
                    }

                }
            }
            catch (System.Exception e)
            {
                bReturnStatus = false;
                MakeErrorMessage(e.Message, result);
            }
            finally
            {
                // Messages collected in m_sError are written after the catch, so they replace any
                // exception text written there; a message of one character is not reported.
                if( m_sError.Length > 1 )
                {
                  MakeErrorMessage( m_sError, result );
                  m_sError.Remove( 0 );
                }  
                // Forces collection after each page so the page's visuals are reclaimed before the
                // next one.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
        }
        return bReturnStatus;
    }

    // bool closeFile(wchar_t* result);
    // Description: Close the given XPS file
    // Input:  n/a (error message returned on result)
    // Output: bolean indicating whether we can close the XPS file
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool CloseFile()
    {
        // Clearing the font list lets a later document restart the font-name suffix count, and
        // clearing the link dictionary drops the old page indices.
        if ( mUniqueFontList != null )
            mUniqueFontList.Clear();
        if ( m_linkTargetCollectionDict != null )
            m_linkTargetCollectionDict.Clear();
        // Drops any transforms and clips left from the last page.
        CleanUp();
        // Exceptions from Close are ignored so the native cleanup below still runs.
        try
        {
            mXPSDoc.Close();
        }
        catch (System.Exception )
        {
        }

        // Same order as DisposeResources: the display list is deleted before the module that
        // provides CDL_Delete is freed.
        if (m_CDLHandler != IntPtr.Zero)
        {
            NativeMethods.CDL_Delete(m_CDLHandler);
            m_CDLHandler = IntPtr.Zero;
        }
        if (mCDLModule != IntPtr.Zero)
        {
            NativeMethods.FreeLibrary(mCDLModule);
            mCDLModule = IntPtr.Zero;
        }

        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        // Reports success whatever happened above.
        return true;

    }

    /// <summary>
    /// Only affects the next OpenXPSFile, which is where the flag is read.
    /// </summary>
    public void SetOptomizeProcessingForMemory([MarshalAs(UnmanagedType.U1)] bool bOptomizeProcessingFormemory)
    {
        // useful for fixed page documents with 1000's of pages
        m_bOptomizeProcessingFormemory = bOptomizeProcessingFormemory;
    }

#endregion

    #region Properties
    /// <summary>
    /// Read by the XpsDocument constructor in OpenXPSFile and OpenDocReadPage.
    /// </summary>
    public string mFileName
    {
        get { return m_fileName; }
        set { m_fileName = value; }
    }
    /// <summary>
    /// Exposes the accumulated error text that ReadPage reports.
    /// </summary>
    public string msError
    {
        get { return m_sError; }
        set { m_sError = value; }
    }

    #endregion
    #region OpenDocument Methods
    /// <summary>
    /// Page read for the memory-optimized path: the document is opened if no instance is held, and
    /// the fixed document sequence is fetched afresh into a local for this page only, so it becomes
    /// collectable after the page is processed. Rendering then follows the same order as ReadPage:
    /// reset page state, header from the bleed box, children, layout update, stack cleanup. On
    /// failure the document is closed and released so the next call starts from a fresh open.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    private unsafe bool OpenDocReadPage(int number, ushort* result)
    {
        FixedDocumentSequence xpsFixedDocSequence = null;
        FixedPage currentPage = null;
        DocumentPage page = null;
        bool bReturnStatus;
        DocumentPaginator readerPag = null;
        bReturnStatus = false;
        m_debugCounter = 0;
        
        try
        {
            if (mXPSDoc == null)
            {
                // Reached on the first page of a memory-optimized session or after an earlier
                // failure released the document.
                mXPSDoc = new System.Windows.Xps.Packaging.XpsDocument(mFileName, FileAccess.Read);
            }
            if (mXPSDoc != null)
            {
                // Fetched on every call and never stored, which keeps the parsed pages of earlier
                // calls unreferenced.
                xpsFixedDocSequence = mXPSDoc.GetFixedDocumentSequence();
                if (xpsFixedDocSequence != null)
                {
                    readerPag = xpsFixedDocSequence.DocumentPaginator;

                    if (readerPag != null)
                    {
                        // Reset before GetPage so a page taken from the paginator starts with
                        // default colour, opacity and transforms.
                        InitializePageProperties();
                        page = readerPag.GetPage(number);

                        if (page != null)
                        {
                            currentPage = (FixedPage)page.Visual;

                            if (currentPage != null)
                            {
                                Rect bleedBox = new Rect();
                                bleedBox = page.BleedBox;
                                // As in ReadPage, the header is written before any page element.
                                bReturnStatus = SetDLHeader(currentPage, bleedBox);
                                UIElementCollection p = currentPage.Children;

                                bReturnStatus = ProcessPageElements(p, currentPage);

                                currentPage.UpdateLayout();

                                // Clears transform and clip stacks; skipped on an exception, but
                                // the next page's InitializePageProperties clears the transform
                                // stack again.
                                CleanUp();
                            }
                        }
                    }
                    else
                    {
                        throw new Exception("Invalid document structure");

                    }

                }
                else
                {
                    throw new Exception("Invalid document structure - reader");
                }
            }
            else
            {
                throw new Exception("Invalid document structure - xpsDoc");
            }
        }
        catch (System.Exception e)
        {
            if (mXPSDoc != null)
            {
                mXPSDoc.Close();
                // Setting the field to null makes the next call open the file again instead of
                // using a closed document.
                mXPSDoc = null; // the next page opens the file again
            }
            bReturnStatus = false;
            MakeErrorMessage(e.Message, result);
        }
        finally
        {
            // Collects after each page so the local sequence and its pages can be reclaimed.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }
        return bReturnStatus;

    }
    #endregion

#region Properties
    private System.Windows.Xps.Packaging.XpsDocument mXPSDoc
    {
        get { return m_XPSDoc; }
        set { m_XPSDoc = value; }
    }

    private System.Windows.Documents.FixedDocumentSequence mFixedDocumentSequence
    {
        get { return m_fixedDocumentSequence; }
        set { m_fixedDocumentSequence = value; }
    }

    private Point mCurrentPoint
    {
        get { return m_currentPoint; }
        set { m_currentPoint = value; }
    }

    private System.Windows.Media.Color mCurrentBrushColor
    {
        get { return m_currentBrushColor; }
        set { m_currentBrushColor = value; }
    }
    private System.Windows.Media.Color mBackgroundColor
    {
        get { return m_backgroundColor; }
        set { m_backgroundColor = value; }
    }

    private IntPtr mCDLHandler
    {
        get { return m_CDLHandler; }
        set { m_CDLHandler = value; }
    }
    private Dictionary<string, int> mLinkTargetCollectionDict
    {
        get { return m_linkTargetCollectionDict; }
        set { m_linkTargetCollectionDict = value; }
    }


    /// <summary>
    /// Marshalled as a one-byte boolean on both accessors.
    /// </summary>
    private bool mIsTiledImageFill
    {
        [return: MarshalAs(UnmanagedType.U1)]
        get { return m_isTiledImageFill; }
        [param: MarshalAs(UnmanagedType.U1)]
        set { m_isTiledImageFill = value; }
    }

    private Size mPageSize
    {
        get { return m_pageSize; }
        set { m_pageSize = value; }
    }
    private double mCurrentOpacity
    {
        get { return m_currentOpacity; }
        set { m_currentOpacity = value; }
    }
    /// <summary>
    /// A hyperlink for the whole canvas 
    /// </summary>
    private Uri mCanvasHyperlink
    {
        get { return m_canvasHyperlink; }
        set { m_canvasHyperlink = value; }
    }
    /// <summary>
    /// The hyperlink for the current element 
    /// </summary>
    private Uri mElementHyperlink
    {
        get { return m_elementHyperlink; }
        set { m_elementHyperlink = value; }
    }
    #endregion
    #region Support Methods
    /// <summary>
    /// reset the global page properties
    /// </summary>
    private void InitializePageProperties()
    {
        Point resetPoint = mCurrentPoint;
        resetPoint.X = 0;
        resetPoint = mCurrentPoint;
        resetPoint.Y = 0;

        // Gray is the default current brush colour for every new page.
        mCurrentBrushColor = System.Windows.Media.Colors.Gray;

        // Opacity starts fully opaque; ProcessCanvas changes it per canvas.
        mCurrentOpacity = 1.0;
        // An empty stack means GetCurrentTransform returns null, so the first PushTransform stores
        // its transform unchanged.
        m_transform.Clear();
        // Read per page, so a change of the current culture between pages is picked up.
        m_languageTag = CultureInfo.CurrentCulture.IetfLanguageTag;
    }

    /// <summary>
    /// Called after each page and from CloseFile.
    /// </summary>
    private void CleanUp()
    {
        // clean the transforms and clip stack for the next page.
        m_transform.Clear();
        m_clipStack.Clear();
    }

    /// <summary>
    /// Process the 'Path' UIElements (Graphics?)
    /// Process Clipping and Transforms for the element
    /// Convert to path geometry and add to Total Geometry
    /// </summary>
    /// <param name="path"></param>
    private void ProcessShapePath( System.Windows.Shapes.Path path, FixedPage lfp)
    {

        // Paths that need a bitmap go to RenderPathToBitmap as a whole. Others have pen and brush
        // set first (the return values record whether stroke and fill are active), then any
        // geometry transform is applied, the geometry is emitted, and the transform is undone.
        System.Windows.Media.Geometry geometry = null;
        bool retPen;
        bool retBrush;
        bool bNeedsTransform;
        System.Windows.Media.PathGeometry vecGeometry = null;
        if (path != null && path.Data != null)
        {
            // check if the path needs to be rendered to a bitmap
            if (MustRenderToBitmap(path))
            {
                RenderPathToBitmap(path);
            }
            else
            {
                // Stays false when the path has no stroke, so ProcessPathGeometry emits it without
                // a stroke.
                retPen = false;
                if (path.Stroke != null)
                {
                    retPen = UpdatePen(
                            path.Stroke,
                            path.StrokeDashArray,
                            path.StrokeEndLineCap,
                            path.StrokeDashCap,
                            path.StrokeLineJoin,
                            path.StrokeMiterLimit,
                            path.StrokeThickness,
                            path.Opacity);
                }
                else
                {
                    retPen = false;
                }

                // A path without a fill is emitted with filling turned off.
                retBrush = false;
                if(path.Fill != null)
                    retBrush = UpdateBrush(path.Fill, path.Opacity, false,lfp);

                geometry = path.Data;

                bNeedsTransform = false;
                if (geometry.Transform != null)
                {
                    // Identity transforms are skipped, and so are non-invertible ones, for which
                    // Transform.Inverse is null; such a geometry is emitted without its transform.
                    if (geometry.Transform.Value.IsIdentity == false && geometry.Transform.Inverse != null)
                    {
                        // do the transform
                        bNeedsTransform = true;

                        ProcessTransform(geometry.Transform);
                    }
                }

                // ProcessPathGeometry works only on PathGeometry, so rectangles, ellipses and
                // other geometries are converted first.
                vecGeometry = GetPathGeometryFromGeometry(geometry);

                ProcessPathGeometry(vecGeometry, retBrush, retPen);
               
                // ProcessTransform(null) is called only when a transform was applied above,
                // keeping the two calls paired.
                if (bNeedsTransform == true)
                {
                    ProcessTransform(null);
                }
            }
        }
    }
    /// <summary>
    /// This processes Canvas elements
    /// Will mainly be used as containers
    /// for groups of graphics
    /// </summary>
    /// <param name="canvas"></param>
    private void ProcessCanvas( Canvas canvas, FixedPage lfp)
    {
        // Walks one canvas: it saves the enclosing canvas's hyperlink, takes the canvas's own link
        // or inherits that one, and then either renders the canvas as a bitmap or recurses into
        // its children with ProcessPageElements.
        bool bNeedsTransform;
        System.Windows.Media.Transform tempTransform = null;
        Uri outerHyperlink = mCanvasHyperlink;
        if (canvas != null)
        {

            // The canvas's opacity replaces the current value; it is not multiplied with an
            // enclosing canvas's opacity.
            mCurrentOpacity = canvas.Opacity;

            mCanvasHyperlink = FixedPage.GetNavigateUri(canvas);
            if (mCanvasHyperlink == null)
            {
                mCanvasHyperlink = outerHyperlink; // a nested canvas keeps the link of the canvas around it
            }

            // dont render a hidden canvas
            if (mCurrentOpacity > 0)
            {
                // Translucent or masked canvases are flattened to a bitmap instead of being
                // walked.
                if (MustRenderToBitmap(canvas))
                {
                    bNeedsTransform = false;
                    // canvas with render transform needs to be pre-rendered
                    // to account for changes
                    if (!canvas.RenderTransform.Value.IsIdentity)
                    {
                        // This is used to move any transform that moves the canvas back to the origin
                        // and apply it after the rendering is completed
                        tempTransform = new TranslateTransform(canvas.RenderTransform.Value.OffsetX, canvas.RenderTransform.Value.OffsetY);
                        ProcessTransform(tempTransform);
                        // do the transform
                        bNeedsTransform = true;
                    }

                    RenderCanvasToBitmap(canvas);

                    // The translation is undone only if it was applied, keeping ProcessTransform
                    // calls paired.
                    if (bNeedsTransform == true)
                    {
                        ProcessTransform(null);
                    }
                }
                else
                {
                    // Children use the same FixedPage, and the canvas's hyperlink and opacity stay
                    // in effect while they are processed.
                    ProcessPageElements(canvas.Children, lfp);
                }
            }

            // reset state at the exit of the current canvas; the link goes back to the enclosing canvas's
            mCanvasHyperlink = outerHyperlink;
            mCurrentOpacity = 1.0;
        }
    }

    /// <summary>
    /// Writes the current point followed by every point of the collection as x,y doubles, so
    /// pointList must hold 2 times (points.Count + 1) doubles; for two points that is 6 doubles:
    /// current x, y, then p0 and p1.
    /// </summary>
    private unsafe void ConvertToLinearPointList(PointCollection points, double* pointList)
    {
        int i;
        int j;

        *pointList = mCurrentPoint.X;
        *((pointList)+1) = mCurrentPoint.Y;

        i = 0;
        j = 2;

        // i walks the points and j the doubles, advancing by two per point after the two slots
        // taken by the current point.
        while (i < points.Count)
        {
            *(pointList+j) = points[i].X;
            ++j;
            *(pointList + j) = points[i++].Y;
            ++j;
        }
    }

    /// <summary>
    /// Degree elevation of a quadratic Bezier: each cubic control point lies two thirds of the way
    /// from an end point to b1. With b0 (0,0), b1 (3,3), b2 (6,0) the output is (2,2), (4,2),
    /// (6,0). b0 itself is not written because it is the current point, so pointList must hold 6
    /// doubles.
    /// </summary>
    private unsafe void QuadraticToCubic(Point b0, Point b1, Point b2, double* pointList)
    {
        // the cubic's control points lie two thirds of the way from each end point to b1
        double twoThirds = 2.0 / 3;
        // Half of two thirds, giving one third.
        double oneThird = twoThirds / 2;

        //first control point
        *pointList = oneThird * b0.X + twoThirds * b1.X;
        *(pointList + 1) = oneThird * b0.Y + twoThirds * b1.Y;


        //second control point
        *(pointList + 2) = twoThirds * b1.X + oneThird * b2.X;
        *(pointList + 3) = twoThirds * b1.Y + oneThird * b2.Y;

        //new start point
        *(pointList + 4) = b2.X;
        *(pointList + 5) = b2.Y;

    }

    /// <summary>
    /// Determine if requires to be rendered to bitmap
    /// Must do this for the following cases:
    /// 
    /// 1. Using LinearGradientBrush / RadialGradientBrush
    /// 2. Using OpacityMask
    /// 3. Semi-transparencies
    /// 
    /// </summary>
    /// <param name="element"></param>
    /// <returns></returns>
    /// 
    [return: MarshalAs(UnmanagedType.U1)]
    private bool MustRenderToBitmap(System.Windows.UIElement element)
    {
        // Returns true when an element cannot be drawn with plain vector commands. Types are
        // compared exactly, so only Path, Canvas and Glyphs are tested and every other element
        // returns false. Conditions are checked independently and any one of them sets the result.
        System.Windows.Shapes.Path path = null;
        bool returnValue = false;
        Glyphs glyphs;
        Canvas canvas;
        System.Windows.Media.SolidColorBrush solidBrush;
        System.Windows.Media.SolidColorBrush solidStroke = null;

        solidBrush = null;
        canvas = null;
        glyphs = null;
        if (element.GetType() == typeof(System.Windows.Shapes.Path))
        {
            path = (System.Windows.Shapes.Path)element;

            // Gradient fills force a bitmap.
            if (path.Fill != null)
            {
                // for first condition
                if (path.Fill.GetType() == typeof(System.Windows.Media.LinearGradientBrush) ||
                    path.Fill.GetType() == typeof(System.Windows.Media.RadialGradientBrush))
                {
                    returnValue = true;
                }
            }

            // for second condition
            if (path.OpacityMask != null)
            {
                returnValue = true;
            }

            // for third condition
            if (path.Opacity < 1.0 && path.Fill != null && path.Fill.GetType() == typeof(System.Windows.Media.VisualBrush))
            {
                returnValue = true;
            }

            // for transparent strokes
            if (path.Stroke != null && path.Stroke.GetType() != (typeof(System.Windows.Media.VisualBrush)))
            {
                if (path.Fill == null && path.Stroke.GetType() == typeof(System.Windows.Media.SolidColorBrush))
                {
                    solidStroke = (SolidColorBrush)path.Stroke;
                    // Alpha below 255 on an unfilled solid stroke forces a bitmap: #80FF0000 has
                    // alpha 128 and qualifies.
                    if (solidStroke.Color.A < 255)
                    {
                        returnValue = true;
                    }
                }
                else if (path.Fill == null && path.Stroke.GetType() != typeof(System.Windows.Media.SolidColorBrush))
                {
                    // An unfilled path whose stroke is a gradient, image or other non-solid brush
                    // also goes to a bitmap.
                    returnValue = true;
                }
                else if (path.Fill != null && path.Fill.GetType() == typeof(System.Windows.Media.SolidColorBrush))
                {
                    solidBrush = (SolidColorBrush)path.Fill;
                    // A nearly transparent solid fill with a stroke forces a bitmap: alpha 10
                    // (#0AFFFFFF) qualifies, alpha 11 does not.
                    if (solidBrush.Color.A <= 10)
                    {
                        returnValue = true;
                    }
                }
            }
        }
        else if (element.GetType() == typeof(System.Windows.Controls.Canvas))
        {
            canvas = (System.Windows.Controls.Canvas)element;
            // Any canvas opacity below 1, or any opacity mask, sends the whole canvas to a bitmap.
            if (canvas.Opacity < 1.0 || canvas.OpacityMask != null)
            {
                returnValue = true;
            }
        }
        else if (element.GetType() == typeof(System.Windows.Documents.Glyphs))
        {
            glyphs = (System.Windows.Documents.Glyphs)element;
            if (glyphs.OpacityMask != null)
            {
                // Glyph opacity masks other than VisualBrush force a bitmap.
                if (glyphs.OpacityMask.GetType() != (typeof(System.Windows.Media.VisualBrush)))
                {
                    returnValue = true;
                }
            }

            if (glyphs.Fill != null)
            {
                // Any glyph fill other than a solid colour, such as a gradient or image, forces a
                // bitmap.
                if (glyphs.Fill.GetType() != (typeof(System.Windows.Media.SolidColorBrush)))
                {
                    returnValue = true;
                }
            }
        }
        return returnValue;
    }

    /// <summary>
    /// Obtain PathGeometry reference by converting given geometry
    /// </summary>
    /// <param name="geometry"></param>
    /// <returns>PathGeometry</returns>
    private System.Windows.Media.PathGeometry GetPathGeometryFromGeometry(System.Windows.Media.Geometry geometry)
    {
        // A PathGeometry is returned as the same instance, so later changes to it affect the
        // element's own geometry; any other type is converted with
        // PathGeometry.CreateFromGeometry.
        System.Windows.Media.PathGeometry returnGeometry = null;
        System.Type geomType = null;

        geomType = geometry.GetType();

        if (typeof(System.Windows.Media.PathGeometry) == geomType)
        {
            returnGeometry = (System.Windows.Media.PathGeometry)geometry;
        }
        else
        {
            returnGeometry = System.Windows.Media.PathGeometry.CreateFromGeometry(geometry);
        }

        return returnGeometry;
    }

    /// <summary>
    /// The clip is pushed on the clip stack before it is emitted with fill and stroke turned off.
    /// </summary>
    void ProcessClip(System.Windows.Media.Geometry geometry)
    {
        System.Windows.Media.PathGeometry clipGeometry = null;
        clipGeometry = GetPathGeometryFromGeometry(geometry);

        PushClip(clipGeometry);
        ProcessPathGeometry(clipGeometry, false, false);
    }


    /// <summary>
    /// Converts the given bitmap to the Bgra32 pixel format.
    /// </summary>
    /// <param name="srcBitmap"></param>
    /// <returns></returns>
    System.Windows.Media.Imaging.BitmapSource BitmapSourcetoBgra32Bitmap(System.Windows.Media.Imaging.BitmapSource srcBitmap)
    {
        // Converts through FormatConvertedBitmap between BeginInit and EndInit; Bgra32 stores four
        // bytes per pixel in blue, green, red, alpha order, the layout CDL_SetImage takes.
        System.Windows.Media.Imaging.FormatConvertedBitmap newBitmap = null;

        newBitmap = new System.Windows.Media.Imaging.FormatConvertedBitmap();
        newBitmap.BeginInit();
        newBitmap.Source = srcBitmap;
        newBitmap.DestinationFormat = System.Windows.Media.PixelFormats.Bgra32;
        newBitmap.EndInit();
        return newBitmap;
    }


    private void PushElementType(ElementType t)
    {
        m_elementType.Push(t);
    }

    /// <summary>
    /// Throws InvalidOperationException on an empty stack, so every pop needs a matching earlier
    /// push.
    /// </summary>
    private ElementType PopElementType()
    {
        return m_elementType.Pop();
    }

    /// <summary>
    /// Same precondition as PopElementType: the stack must not be empty.
    /// </summary>
    private ElementType GetCurrentElementType()
    {
        return m_elementType.Peek();
    }

    /// <summary>
    /// Concatenates the given transform with the current one and pushes the result on the stack
    /// </summary>
    /// <param name="t"></param>
    private void PushTransform(System.Windows.Media.Transform t)
    {
        // A null transform is ignored and nothing is pushed. Matrix.Multiply(t, current) applies t
        // first and then the accumulated transform: with current translate (10,0) and t scale 2,
        // the point (1,1) goes to (2,2) and then to (12,2).
        System.Windows.Media.Transform currentTransform = null;
        System.Windows.Media.Matrix currentMatrix;
        System.Windows.Media.Matrix concatenatedMatrix;

        if (t != null)
        {
            currentTransform = GetCurrentTransform();
            if (currentTransform == null)
            {
                m_transform.Push(t);
            }
            else
            {
                currentMatrix = currentTransform.Value;
                concatenatedMatrix = System.Windows.Media.Matrix.Multiply(t.Value, currentMatrix);
                m_transform.Push(new MatrixTransform(concatenatedMatrix));
            }
        }
    }

    /// <summary>
    /// Throws on an empty stack; each pop must follow a push that actually happened, which a null
    /// argument to PushTransform does not do.
    /// </summary>
    private System.Windows.Media.Transform PopTransform()
    {
        return m_transform.Pop();
    }

    //peek at transform instead of pop in case we need the current transform
    // as we call process page from different elements while the hierarchy is still valid
    private System.Windows.Media.Transform GetCurrentTransform()
    {
        System.Windows.Media.Transform currentTransform;
        if (m_transform.Count > 0)
        {
            currentTransform = m_transform.Peek();
        }
        else
        {
            currentTransform = null;
        }
        return currentTransform;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    private unsafe bool ValidateFixedPage(FixedPage fp, DocumentPage page, ushort* result)
    {
        return true;
    }

    /// <summary>
    /// Push cliping region- pathgeometry stored in clip stack
    /// This is done in a screen coordinate sytem
    /// </summary>
    /// <param name="p"></param>
    /// <returns></returns>
    private void PushClip(System.Windows.Media.PathGeometry p)
    {
        // CloneCurrentValue stores a snapshot, so later changes to the source geometry do not
        // alter the saved clip.
        m_clipStack.Push(p.CloneCurrentValue());
    }

    /// <summary>
    /// Pop cliping region- pathgeometry stored in clip stack
    /// This is done in a screen coordinate sytem
    /// </summary>
    private System.Windows.Media.PathGeometry PopClip()
    {
        // Returns null on an empty stack instead of throwing.
        System.Windows.Media.PathGeometry retElem;

        if (m_clipStack.Count > 0)
        {
            retElem = m_clipStack.Pop();
        }
        else
        {
            retElem = null;
        }

        return retElem;
    }

    /// <summary>
    /// Peeking instead of popping in case we need to still get a clip
    /// after closing a canvas
    /// This is done in a screen coordinate sytem
    /// </summary>
    private System.Windows.Media.PathGeometry GetCurrentClip()
    {
        // Leaves the clip on the stack; null when no clip is active.
        System.Windows.Media.PathGeometry retElem;

        if (m_clipStack.Count > 0)
        {
            retElem = m_clipStack.Peek();
        }
        else
        {
            retElem = null;
        }

        return retElem;

    }

    /// <summary>
    /// Reurn size of the clip stack
    /// </summary>
    /// <returns></returns>
    private int GetClipStackSize()
    {
        return m_clipStack.Count;
    }

    /// <summary>
    /// Fills the out parameters for CDL_SetBrush. Brushes other than image, visual and the two
    /// gradients are reported as SolidColor. Only image and visual brushes write viewBox and
    /// viewPort (left, top, right, bottom) and a TileMode value; for all others tileMode is -1 and
    /// both rect buffers are left as the caller gave them.
    /// </summary>
    private unsafe void GetBrushAttributes(System.Windows.Media.Brush brush, BrushType* brushType, double* viewBox,
                                          double* viewPort, int* tileMode)
    {
        System.Windows.Media.TileBrush tileBrush = null;

        *brushType = BrushType.SolidColor;

        if (brush.GetType() == typeof(System.Windows.Media.ImageBrush))
        {
            *brushType = BrushType.Image;
        }
        else if (brush.GetType() == typeof(System.Windows.Media.VisualBrush))
        {
            *brushType = BrushType.Visual;
        }
        else if (brush.GetType() == typeof(System.Windows.Media.LinearGradientBrush))
        {
            *brushType = BrushType.LinearGradient;
        }
        else if (brush.GetType() == typeof(System.Windows.Media.RadialGradientBrush))
        {
            *brushType = BrushType.RadialGradient;
        }

        *tileMode = -1;
        if (brush.GetType() == typeof(System.Windows.Media.VisualBrush) || brush.GetType() == typeof(System.Windows.Media.ImageBrush))
        {
            tileBrush = (System.Windows.Media.TileBrush)brush;

            System.Windows.Rect viewboxRect = tileBrush.Viewbox;
            System.Windows.Rect viewportRect = tileBrush.Viewport;
            *tileMode = (int)tileBrush.TileMode;

            *((viewBox)) = viewboxRect.Left;
            *((viewBox) + 1) = viewboxRect.Top;
            *((viewBox) + 2) = viewboxRect.Right;
            *((viewBox) + 3) = viewboxRect.Bottom;

            *((viewPort)) = viewportRect.Left;
            *((viewPort) + 1) = viewportRect.Top;
            *((viewPort) + 2) = viewportRect.Right;
            *((viewPort) + 3) = viewportRect.Bottom;
        }
    }

    /// <summary>
    /// Expands packed palette indices into 4-byte BGRA pixels, taking the high bits of each byte
    /// first. Each source row must occupy exactly numBytesInRow bytes, and destination must hold
    /// width times height times 4 bytes. The switch handles 1, 2, 4 and 8 bits per pixel.
    /// </summary>
    private unsafe void ConvertPalettizedRaster(byte[] source, int bitsPerPixel, int bitmapWidth, int bitmapHeight, IList<System.Windows.Media.Color> colors, byte* destination)
    {
        int col = 0;
        int row = 0;
        uint mask = 0;
        int i;
        int j;
        int l;
        byte packedPixels;
        byte q;
        // With 2 bits per pixel one byte holds 4 pixels.
        int pixelsPerByte = 8 / bitsPerPixel;

        // Shifting the masked top bits down by this count turns them into an index between 0 and
        // 2^bitsPerPixel minus 1.
        int subsequentshiftCount = 8 - bitsPerPixel;

        switch (bitsPerPixel)
        {
            case 1:
                mask = 0x80;
                break;
            case 2:
                mask = 0xC0;
                break;
            case 4:
                mask = 0xF0;
                break;
            case 8:
                mask = 0xFF;
                break;

        }

        // Rows are rounded up to whole bytes: 10 pixels at 1 bit need (10 + 7) / 8 = 2 bytes, and
        // the 6 unused bits are skipped by the width check below.
        int numBytesInRow = (bitsPerPixel * bitmapWidth + 7) / 8;

        j = 0;
        i = 0;
        while (row < bitmapHeight)
        {
            col = 0;
            for (l = 0; l < numBytesInRow; ++l)
            {
                packedPixels = source[row * numBytesInRow + l];
                for (q = 0; q < pixelsPerByte; ++q)
                {
                    // Stops at the row's width so padding bits in the last byte never become
                    // pixels.
                    if (col >= bitmapWidth)
                        break;
                    // For 2 bits per pixel the byte 0xD2 yields indices 3, 1, 0, 2, because each
                    // pass takes the top two bits and then shifts the byte left by two.
                    j = packedPixels & (int)mask;
                    j = j >> subsequentshiftCount;
                    *(destination + i) = colors[j].B;
                    *(destination + i+1) = colors[j].G;
                    *(destination + i+2) = colors[j].R;
                    *(destination + i+3) = colors[j].A;
                    i = i + 4;
                    packedPixels <<= bitsPerPixel;
                    ++col;
                }
            }
            ++row;
        }

        return;
    }

    /// 
    /// <param name="mystring"></param>
    /// <param name="charArray"></param>
    private unsafe void ConvertToCharArray(string mystring, ushort * charArray)
    {
        // Copies UTF-16 code units without a terminating zero; charArray must hold mystring.Length
        // units, and callers write the terminator themselves.
        int i;
        for (i = 0; i < mystring.Length; i++)
        {
            *(charArray + i) = mystring[i];
        }
    }

    #region RenderToBitmap Methods

    /// <summary>
    /// Draws the whole path (fill, stroke and opacity mask) into a bitmap whose top-left corner is
    /// the top-left of the path's render bounds, then ProcessTargetBitmap places that bitmap back
    /// at those bounds. Any exception drops the path without a message.
    /// </summary>
    private void RenderPathToBitmap(System.Windows.Shapes.Path path)
    {
        System.Windows.Media.DrawingContext drawingContext;
        int bitmapScaler;
        System.Windows.Rect bounds;
        System.Windows.Media.PathGeometry pathGeometry;
        System.Windows.Media.Pen pen;
        System.Windows.Media.Imaging.RenderTargetBitmap renderTargetBitmap;
        System.Windows.Media.DrawingVisual dv = null;

        drawingContext = null;
        pen = null;
        

        System.Windows.Media.GeometryDrawing geometryDrawing;

        System.Windows.Media.TranslateTransform translateTransform;
        System.Windows.Media.Geometry g = null;


        pathGeometry = null;
        translateTransform = null;
        renderTargetBitmap = null;
        geometryDrawing = null;

        dv = new System.Windows.Media.DrawingVisual();
        try
        {
            drawingContext = dv.RenderOpen();

            pen = MakePenFromPath(path);
            g = path.Data;
            pathGeometry = GetPathGeometryFromGeometry(g);


            bounds = new Rect();
            if (pen != null)
            {
                // Bounds with the pen include the stroke width, so the stroke is not cut off at
                // the bitmap edges.
                bounds = pathGeometry.GetRenderBounds(pen, RenderBoundsErrorTolerance, ToleranceType.Absolute);
            }
            else
            {
                bounds = pathGeometry.Bounds;
            }

            // Moving the bounds to the origin makes the bitmap start exactly at the drawing.
            translateTransform = new System.Windows.Media.TranslateTransform(-(bounds.Left), -(bounds.Top));
            drawingContext.PushTransform(translateTransform);

            if (path.OpacityMask != null)
            {
                drawingContext.PushOpacityMask(path.OpacityMask);
            }

            // Bounds of 10.7 by 5.2 have area 55, giving a scaler of 3 and a bitmap of 32 by 15
            // pixels at 288 DPI.
            bitmapScaler = ComputeBitmapScaler(bounds);

            System.Windows.Media.PixelFormat pixelFormat = System.Windows.Media.PixelFormats.Pbgra32;
            // A DPI of 96 times the scaler makes one device-independent unit cover scaler pixels,
            // and the sizes are truncated to whole pixels.
            renderTargetBitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)(bounds.Width * bitmapScaler), (int)(bounds.Height * bitmapScaler), bitmapScaler * 96, bitmapScaler * 96, pixelFormat);

            geometryDrawing = new System.Windows.Media.GeometryDrawing(path.Fill, pen, pathGeometry);

            drawingContext.DrawDrawing(geometryDrawing);
            drawingContext.Close();

            renderTargetBitmap.Render(dv);
            // Passes false, so the bitmap is handled as a fill and a covering rectangle is
            // emitted.
            ProcessTargetBitmap(renderTargetBitmap, bounds, false);

        }
        catch (System.Exception )
        {
        }
    }

    /// <summary>
    /// Same bitmap route as the Path overload, but the caller supplies geometry, brush, pen and
    /// mask. For pens the bitmap is first filled with mBackgroundColor and isPen is passed on to
    /// ProcessTargetBitmap, which then skips the covering rectangle. Exceptions are swallowed and
    /// the returned brush is null.
    /// </summary>
    private System.Windows.Media.ImageBrush RenderPathToBitmap(
        System.Windows.Media.Geometry pathGeometry,
        System.Windows.Media.Brush opacityMask,
        System.Windows.Media.Brush b,
        System.Windows.Media.Pen p,
        [MarshalAs(UnmanagedType.U1)] bool isPen)
    {
        System.Windows.Media.DrawingContext drawingContext;
        System.Windows.Rect bounds;
        int bitmapScaler;
        System.Windows.Media.Imaging.RenderTargetBitmap renderTargetBitmap;
        System.Windows.Media.DrawingVisual dv;

        System.Windows.Media.GeometryDrawing geometryDrawing;

        System.Windows.Media.TranslateTransform translateTransform;
        System.Windows.Media.ImageBrush retBrush = null;

        dv = null;
        drawingContext = null;
        translateTransform = null;
        geometryDrawing = null;
        renderTargetBitmap = null;
        dv = new System.Windows.Media.DrawingVisual();
        try
        {
            drawingContext = dv.RenderOpen();
            bounds = new Rect();

            if (p != null)
            {
                // A pen widens the bounds by its stroke; without one the plain geometry bounds are
                // used.
                bounds = pathGeometry.GetRenderBounds(p, RenderBoundsErrorTolerance, ToleranceType.Absolute);
            }
            else
            {
                bounds = pathGeometry.Bounds;
            }

            translateTransform = new System.Windows.Media.TranslateTransform(-(bounds.Left), -(bounds.Top));
            drawingContext.PushTransform(translateTransform);

            if (isPen)
            {
                // Drawn after the translation, so the rectangle given in page coordinates lands at
                // the bitmap origin and covers the whole bitmap.
                drawingContext.DrawRectangle(
                                            new System.Windows.Media.SolidColorBrush(mBackgroundColor),
                                            null,
                                            bounds);
            }

            if (opacityMask != null)
            {
                drawingContext.PushOpacityMask(opacityMask);
            }

            geometryDrawing = new System.Windows.Media.GeometryDrawing(b, p, pathGeometry);
            drawingContext.DrawDrawing(geometryDrawing);
            drawingContext.Close();

            // The scaler is computed from the same bounds that size the bitmap.
            bitmapScaler = ComputeBitmapScaler(bounds);
            System.Windows.Media.PixelFormat pixelFormat = System.Windows.Media.PixelFormats.Pbgra32;
            renderTargetBitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)(bounds.Width * bitmapScaler), (int)(bounds.Height * bitmapScaler), bitmapScaler * 96, bitmapScaler * 96, pixelFormat);


            renderTargetBitmap.Render(dv);
            ProcessTargetBitmap(renderTargetBitmap, bounds, isPen);

        }
        catch (System.Exception )
        {
        }
        return retBrush;
    }

    /// <summary>
    /// Renders the visual of a VisualBrush into a bitmap and returns true when the visual is a
    /// Path, Canvas or Glyphs; a null or other visual returns false. Paths and glyphs use their own
    /// bitmap routines, while a canvas is drawn here and handed to SetRenderedTargetBitmap with the
    /// brush's viewport and tile mode.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    private bool RenderVisualBrushToBitmap(System.Windows.Media.VisualBrush brush, [MarshalAs(UnmanagedType.U1)] bool isPen)
    {
        System.Windows.Media.Visual vis = null;
        System.Windows.Media.DrawingContext drawingContext = null;
        Canvas canvas = null;
        System.Windows.Shapes.Path p;
        Geometry g;
        PathGeometry pg = null;
        System.Windows.UIElement child = null;
        int bitmapScaler;
        System.Collections.IEnumerator childEnum = null;
        DrawingVisual tempDV = null;
        System.Windows.Media.SolidColorBrush bkBrush = null;
        bool bReturnStatus = false;
        Pen pen = null;
        System.Windows.Media.Imaging.RenderTargetBitmap renderTargetBitmap;

        System.Windows.Media.GeometryDrawing gDrawing;
        System.Windows.Media.TranslateTransform translateTransform;

        vis = brush.Visual;
        if (vis != null)
        {
            if (vis.GetType() == typeof(System.Windows.Shapes.Path))
            {
                RenderPathToBitmap((System.Windows.Shapes.Path)vis);
                bReturnStatus = true;
            }
            else if (vis.GetType() == typeof(Canvas))
            {
                canvas = (Canvas)vis;

                //Create a new DrawingVisual
                tempDV = new System.Windows.Media.DrawingVisual();
                drawingContext = tempDV.RenderOpen();

                // Create a background brush
                if (!isPen)
                {
                    bkBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent);
                }
                else
                {
                    bkBrush = new System.Windows.Media.SolidColorBrush(mBackgroundColor);
                }

                System.Windows.Rect bgRect = brush.Viewbox;

                // The background covers the brush's Viewbox.
                drawingContext.DrawRectangle(bkBrush, null, bgRect);

                childEnum = canvas.Children.GetEnumerator();

                while (childEnum.MoveNext())
                {
                    child = (System.Windows.UIElement)childEnum.Current;

                    // Only Path children are drawn; other child types are skipped.
                    if (child.GetType() == typeof(System.Windows.Shapes.Path))
                    {
                        p = (System.Windows.Shapes.Path)child;
                        g = p.Data;
                        pg = GetPathGeometryFromGeometry(g);
                        pen = MakePenFromPath(p);


                        // Each child is shifted so its own render bounds start at the origin, and
                        // the shift is popped after the child is drawn.
                        System.Windows.Rect bounds = pg.GetRenderBounds(pen, RenderBoundsErrorTolerance, ToleranceType.Absolute);
                        translateTransform = new System.Windows.Media.TranslateTransform(-(bounds.Left), -(bounds.Top));
                        drawingContext.PushTransform(translateTransform);

                        if (p.OpacityMask != null)
                        {
                            drawingContext.PushOpacityMask(p.OpacityMask);
                        }

                        gDrawing = new System.Windows.Media.GeometryDrawing(p.Fill, pen, pg);

                        drawingContext.DrawDrawing(gDrawing);

                        // Pops run in reverse order of the pushes: the mask first, then the
                        // translation.
                        if (p.OpacityMask != null)
                        {
                            drawingContext.Pop();
                        }

                        drawingContext.Pop();

                    }
                }
                drawingContext.Close();

                // The bitmap size comes from the Viewport, the rectangle one tile covers.
                bitmapScaler = ComputeBitmapScaler(brush.Viewport);
                System.Windows.Media.PixelFormat pixelFormat = System.Windows.Media.PixelFormats.Pbgra32;
                renderTargetBitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)(brush.Viewport.Width * bitmapScaler), (int)(brush.Viewport.Height * bitmapScaler), bitmapScaler * 96, bitmapScaler * 96, pixelFormat);

                renderTargetBitmap.Render(tempDV);

                SetRenderedTargetBitmap(renderTargetBitmap, brush.Viewport, brush.TileMode, isPen);

                bReturnStatus = true;
            }
            else if (vis.GetType() == typeof(Glyphs))
            {
                RenderTextToBitmap((Glyphs)vis, isPen);
                bReturnStatus = true;
            }
        }

        return bReturnStatus;
    }

    /// <summary>
    /// Builds the outline geometry of the glyph run and renders it into a bitmap, through the
    /// visual brush when the fill is a VisualBrush and through RenderPathToBitmap otherwise. For
    /// fills that rendered, the outline is then emitted as a filled path between a Geometry element
    /// push and pop.
    /// </summary>
    private void RenderTextToBitmap(Glyphs glyphs, [MarshalAs(UnmanagedType.U1)] bool isPen)
    {
        System.Windows.Media.PathGeometry path;
        System.Windows.Media.Geometry geometry;

        bool bRenderToBitmap;
        System.Windows.Media.GlyphRun run = null;

        geometry = null;
        path = null;

        run = glyphs.ToGlyphRun();
        geometry = run.BuildGeometry();
        path = GetPathGeometryFromGeometry(geometry);

        bRenderToBitmap = true;

        // glyphs painted with a visual brush are rendered through the visual brush
        if (glyphs.Fill.GetType() == typeof(System.Windows.Media.VisualBrush))
        {
            bRenderToBitmap = RenderVisualBrushToBitmap((System.Windows.Media.VisualBrush)glyphs.Fill, isPen);
        }
        else
        {
            RenderPathToBitmap(geometry, glyphs.OpacityMask, glyphs.Fill, null, isPen);
        }

        // Skipped for pens and for visual brushes that RenderVisualBrushToBitmap did not handle.
        if (bRenderToBitmap && (!isPen) && path != null)
        {
            PushElementType(ElementType.Geometry);
            ProcessPathGeometry(path, true, false);
            PopElementType();
        }
    }

    /// <summary>
    /// Hands the bitmap and its bounds to SetRenderedTargetBitmap without tiling. For fills, a
    /// rectangle equal to the bounds is emitted as a filled path, bracketed by a Geometry element
    /// type; for pens only the bitmap is set.
    /// </summary>
    private void ProcessTargetBitmap(System.Windows.Media.Imaging.BitmapSource rtb, System.Windows.Rect bounds, [MarshalAs(UnmanagedType.U1)] bool isPen)
    {
        System.Windows.Media.PathGeometry resultPath;
        System.Windows.Media.RectangleGeometry r = null;
        resultPath = null;
        SetRenderedTargetBitmap(rtb, bounds, System.Windows.Media.TileMode.None, isPen);

        if (!isPen)
        {
            r = new System.Windows.Media.RectangleGeometry(bounds);
            resultPath = System.Windows.Media.PathGeometry.CreateFromGeometry(r);

            PushElementType(ElementType.Geometry);
            ProcessPathGeometry(resultPath, true, false);
            PopElementType();
        }
    }

    /// <summary>
    /// Unions one rectangle per non-canvas element into totalGeometry, recursing into canvases.
    /// Every rectangle starts at (0,0) with the element's RenderSize, so positions are ignored:
    /// elements of 100 by 50 and 30 by 80 give a union whose bounds are 100 by 80.
    /// </summary>
    private void DetermineBounds(System.Windows.Controls.UIElementCollection collection, ref System.Windows.Media.PathGeometry totalGeometry)
    {
        System.Windows.UIElement runningElement;
        System.Collections.IEnumerator eColl = null;

        runningElement = null;
        eColl = collection.GetEnumerator();
        while (eColl.MoveNext())
        {
            runningElement = (UIElement)eColl.Current;
            if (runningElement.GetType() == typeof(System.Windows.Controls.Canvas))
            {
                Canvas canvas = (System.Windows.Controls.Canvas)runningElement;
                DetermineBounds(canvas.Children, ref totalGeometry);
            }

            else
            {
                System.Windows.Rect bounds;
                System.Windows.Point startPoint;
                System.Windows.Size size;
                size = new System.Windows.Size(runningElement.RenderSize.Width, runningElement.RenderSize.Height);
                startPoint = new System.Windows.Point(0, 0);
                bounds = new System.Windows.Rect(startPoint, size);
                System.Windows.Media.RectangleGeometry rg = null;
                rg = new System.Windows.Media.RectangleGeometry(bounds);
                totalGeometry = System.Windows.Media.Geometry.Combine(totalGeometry, rg, System.Windows.Media.GeometryCombineMode.Union, System.Windows.Media.Transform.Identity);

            }
        }
    }

    /// <summary>
    /// Copies the path's stroke settings into a Pen, including start and end caps, join, miter
    /// limit and a dash style built from the dash array and offset; a path without a stroke gets a
    /// pen with a null brush.
    /// </summary>
    private System.Windows.Media.Pen MakePenFromPath(System.Windows.Shapes.Path path)
    {
        System.Windows.Media.Pen pen = null;
        pen = new System.Windows.Media.Pen(path.Stroke, path.StrokeThickness);

        pen.DashCap = path.StrokeDashCap;
        pen.EndLineCap = path.StrokeEndLineCap;
        pen.LineJoin = path.StrokeLineJoin;
        pen.MiterLimit = path.StrokeMiterLimit;
        pen.StartLineCap = path.StrokeStartLineCap;

        pen.DashStyle = new System.Windows.Media.DashStyle(path.StrokeDashArray, path.StrokeDashOffset);
        return pen;
    }

    /// <summary>
    /// Draws a canvas and its descendants into a DrawingContext. Paths become geometry drawings;
    /// glyphs are laid out again as FormattedText from their Unicode string and font family, so the
    /// XPS glyph indices and advance widths are not used.
    /// </summary>
    private void RenderCanvasToDC(System.Windows.Media.DrawingContext dc, Canvas canvas)
    {
        System.Windows.Documents.Glyphs glyphs;
        System.Windows.UIElement elem;
        System.Windows.Media.GlyphTypeface glyphTypeface;
        System.Windows.Shapes.Path p;

        System.Type elemType;

        System.Windows.FontWeight fwUse;
        System.Windows.FontStyle fontStyleUse;
        System.Collections.IEnumerator childEnum = null;

        elem = null;
        elemType = null;
        p = null;
        System.Windows.FlowDirection fd;
        System.Windows.Media.FormattedText ftext;
        System.Windows.Media.Typeface typeface;
        System.Windows.Media.FontFamily fontfamily;
        System.Uri fontUri;
        System.Collections.Generic.IDictionary<CultureInfo, string> fontDict;
        System.Windows.Media.GlyphRun run;
        string str;
        System.Windows.Media.GeometryDrawing gd;
        System.Windows.Media.Pen pen;
        System.Windows.Media.PathGeometry pg;
        System.Windows.Media.Geometry g = null;

        pg = null;
        pen = null;
        gd = null;
        glyphs = null;
        str = null;
        run = null;
        glyphTypeface = null;
        fontDict = null;
        System.Windows.Point newOrigin;
        System.Windows.FontStretch fontStretch;
        string fontName = null;
        fontUri = null;
        fontfamily = null;
        typeface = null;
        ftext = null;


        if (canvas != null && dc != null)
        {
            // Canvas clip, mask and opacity are pushed once for all children.
            dc.PushClip(canvas.Clip);
            dc.PushOpacityMask(canvas.OpacityMask);
            dc.PushOpacity(canvas.Opacity);

            childEnum = canvas.Children.GetEnumerator();

            while (childEnum.MoveNext())
            {
                elem = (UIElement)childEnum.Current;
                elemType = elem.GetType();
                // Four pushes per child, matched by the four Pop calls after the child is drawn,
                // so each child's transform, clip, mask and opacity apply only to that child.
                dc.PushTransform(elem.RenderTransform);
                dc.PushClip(elem.Clip);
                dc.PushOpacityMask(elem.OpacityMask);
                dc.PushOpacity(elem.Opacity);

                if (elemType == typeof(System.Windows.Shapes.Path))
                {
                    p = (System.Windows.Shapes.Path)elem;
                    g = p.Data;
                    pg = GetPathGeometryFromGeometry(g);
                    pen = MakePenFromPath(p);
                    gd = new System.Windows.Media.GeometryDrawing(p.Fill, pen, pg);
                    dc.DrawDrawing(gd);

                }
                else if (elemType == typeof(Canvas))
                {
                    RenderCanvasToDC(dc, (Canvas)elem);
                }
                else if (elemType == typeof(System.Windows.Documents.Glyphs))
                {
                    glyphs = (System.Windows.Documents.Glyphs)elem;
                    str = glyphs.UnicodeString;

                    fd = FlowDirection.LeftToRight;

                    // Odd bidi levels read right to left: level 1 gives RightToLeft, level 2
                    // LeftToRight.
                    if (((glyphs.BidiLevel) % 2) == 1)
                    {
                        fd = FlowDirection.RightToLeft;
                    }

                    run = glyphs.ToGlyphRun();
                    glyphTypeface = run.GlyphTypeface;


                    fontDict = glyphTypeface.FamilyNames;
                    // Uses the family name for the current culture, otherwise the first name the
                    // font lists.
                    if (!fontDict.TryGetValue(CultureInfo.CurrentCulture, out fontName))
                    {
                        foreach (string familyName in fontDict.Values)
                        {
                            fontName = familyName;
                            break;
                        }
                    }
                    fontUri = glyphTypeface.FontUri;

                    // The font file URI serves as the base location for the family name.
                    fontfamily = new System.Windows.Media.FontFamily(fontUri, fontName);

                    fontStyleUse = System.Windows.FontStyles.Normal;
                    fwUse = System.Windows.FontWeights.Normal;

                    // Bold and italic simulations of the glyph typeface become bold weight and
                    // italic style on the new typeface.
                    if (glyphTypeface.StyleSimulations == System.Windows.Media.StyleSimulations.BoldItalicSimulation)
                    {
                        fontStyleUse = System.Windows.FontStyles.Italic;
                        fwUse = System.Windows.FontWeights.Bold;
                    }
                    else if (glyphTypeface.StyleSimulations == System.Windows.Media.StyleSimulations.ItalicSimulation)
                    {
                        fontStyleUse = System.Windows.FontStyles.Italic;
                    }
                    else if (glyphTypeface.StyleSimulations == System.Windows.Media.StyleSimulations.BoldSimulation)
                    {
                        fwUse = System.Windows.FontWeights.Bold;
                    }

                    fontStretch = FontStretches.Normal;

                    typeface = new System.Windows.Media.Typeface(fontfamily, fontStyleUse, fwUse, fontStretch);

                    ftext = new System.Windows.Media.FormattedText(str, CultureInfo.CurrentCulture, fd, typeface, glyphs.FontRenderingEmSize, glyphs.Fill);

                    // XPS glyph origins are on the baseline while DrawText takes the top-left
                    // corner, so the origin moves up 0.9 em: with em size 20 and OriginY 100 text
                    // is drawn at y 82.
                    newOrigin = (new System.Windows.Point(glyphs.OriginX, glyphs.OriginY - (glyphs.FontRenderingEmSize * (0.9))));
                    dc.DrawText(ftext, newOrigin);

                }
                // Matches the four pushes made before this child.
                dc.Pop();
                dc.Pop();
                dc.Pop();
                dc.Pop();
            }
        }
    }

    /// <summary>
    /// Chooses how many pixels per device-independent unit a bitmap gets: small shapes get more so
    /// they stay legible. The checks run in order and the first match wins; the result is truncated
    /// to an integer.
    /// </summary>
    private int ComputeBitmapScaler(System.Windows.Rect bounds)
    {
        double bitmapScaler = 1;

        double largeArea = 861696;

        int area = (int)(bounds.Width * bounds.Height);

        // Width below 1 scales it to about two pixels: 0.25 gives 8, while 0.3 gives 6.67, which
        // truncates to 6. Width is tested before height.
        if (bounds.Width < 1)
        {
            bitmapScaler = 2 / bounds.Width;
        }
        else if (bounds.Height < 1)
        {
            bitmapScaler = 2 / bounds.Height;
        }
        else if (area < 10)
        {
            bitmapScaler = 6;
        }
        else if (area < 10000)
        {
            bitmapScaler = 3;
        }
        else if (area < largeArea)
        {
            bitmapScaler = 2;
        }
        return (int)bitmapScaler;
    }


    /// <summary>
    /// Given a font name from the xps file and a set of unique characters we build a new unique font name or name to use to reference a glyph.
    /// </summary>
    /// <param name="run"></param>
    /// <param name="text"></param>
    /// <param name="fontNameToUse"></param>
    /// <returns></returns>
    [return: MarshalAs(UnmanagedType.U1)]
    unsafe bool IsUniqueGlyphSet(System.Windows.Media.GlyphRun run, string text, ref string fontNameToUse)
    {
        // Decides which CDL font name can draw the run's characters. Each character is looked up
        // among the list entries for the same font file; a matching glyph or an absent character
        // (added on the spot) assigns it to that entry. Characters no entry can take go into a new
        // entry. Returns true when all characters share one entry and fontNameToUse names it;
        // false means the text spans several names and the caller must split it. Characters index
        // GlyphIndices directly, so text needs one glyph per character.
        int i;
        int j;
        int k, l;
        int *glyphIndex;
        string font;
        CUniqueGlyphFont itFontMap;
        CUniqueGlyphFont checkFontMap;
        CUniqueGlyphFont newFontMap;
        System.Uri fontUri = null;
        font = null;
        System.Collections.Generic.IList<ushort> glyphUshort = null;
        int mapIndex;
        System.Collections.IEnumerator eColl = null;
        bool bReturnStatus = true;
        CUniqueGlyphFont aUniqueFont;
        int localOldIndex;
        bool bDecideUniqueFromInside;
        string clearFontNameToUse = null;
        string changeFontNameToUse;

        checkFontMap = null;
        itFontMap = null;
        aUniqueFont = null;
        changeFontNameToUse = null;
        // A null text leaves fontNameToUse unchanged.
        if (text == null)
        {
            return true; // no text to check, so we assume all is fine
        }
        
        glyphUshort = run.GlyphIndices;
        fontUri = run.GlyphTypeface.FontUri;
        // The last URI segment identifies the font file; all entries with this name belong to the
        // same font.
        font = fontUri.Segments[fontUri.Segments.Length - 1];
        fontNameToUse = font;

        if ( mUniqueFontList == null )
            mUniqueFontList = new List<CUniqueGlyphFont>();
        eColl = mUniqueFontList.GetEnumerator();

        bool bFound = false;
        while ( bFound == false && eColl.MoveNext())
        {
            aUniqueFont = (CUniqueGlyphFont)eColl.Current;
            if ( font.Equals(aUniqueFont.xpsFontName) )
            {
                bFound = true;
                itFontMap = aUniqueFont;
            }
        }
        // First run with this font: the entry keeps the plain font name and records each
        // character's first glyph; later repeats of a character are ignored here.
        if ( bFound == false )
        {
            
            itFontMap = new CUniqueGlyphFont();

            itFontMap.xpsFontName = font;
            mUniqueFontList.Add(itFontMap);
            itFontMap.cdlFontName = font;

            for ( i = 0; i < text.Length; i++ )
            {
                if ( itFontMap.map.ContainsKey(text[i]) == false )
                {
                    itFontMap.map.Add(text[i], glyphUshort[i]); // build up the old map
                }
            }
        }
        else // found a matching font
        {

            // One int per character: 10 characters take 40 bytes. Lengths above 0x3FFFFFFF would
            // overflow the multiplication, so they are capped.
            uint bytes = (uint)text.Length;
            if (bytes <= 0x3FFFFFFF)
            {
                bytes = bytes*4;
            } 
            else
            {
                bytes  = uint.MaxValue;
            } 
            glyphIndex = (int*)Marshal.AllocHGlobal(new IntPtr(bytes)).ToPointer();

            // -1 marks a character not yet assigned to any list entry.
            for ( i = 0; i < text.Length; i++ ) // up the old map and build another map that contains unique glyphs not found in the old map 
            {
                *((glyphIndex) + i) = -1;
            }
            // glyphIndex now contains -1 in every location until we fill in values found in our map
            newFontMap = itFontMap;
            bDecideUniqueFromInside = false;
            localOldIndex = 0;
            mapIndex = 0;
            // Emptied so that a run needing a new entry takes that entry's name below.
            fontNameToUse = "";
            for ( k = 0; k < text.Length; k++ ) // for each entry in the glyph array 
            {
                // Each character restarts the search at the first entry, so characters prefer the
                // oldest entry that fits.
                eColl.Reset();
                while (*((glyphIndex) + k) == -1 && eColl.MoveNext()) // if we don't have a match
                {
                    newFontMap = (CUniqueGlyphFont)eColl.Current;
                    if ( font.Equals(newFontMap.xpsFontName) ) // we are looking at our aggregation of unique Xps fontNames 
                    {
                        mapIndex = mUniqueFontList.IndexOf(newFontMap);
                        if ( newFontMap.map.ContainsKey(text[k]) ) // this fonts map contains the charactor 
                        {
                            if (newFontMap.map.TryGetValue(text[k], out localOldIndex) && localOldIndex == glyphUshort[k])
                            {
                                *((glyphIndex) + k) = mapIndex; // we found it in an existing map so it is not unique! 
                            }
                        }
                        else
                        {
                            // An entry that has never seen the character takes it, so later runs
                            // find it there.
                            newFontMap.map.Add(text[k], glyphUshort[k]);
                            *((glyphIndex) + k) = mapIndex; // fortunately we have a unique map
                        }
                    }
                }
                // Still -1 means the character maps to another glyph in every existing entry, so a
                // new entry is needed.
                if (*((glyphIndex) + k) == -1)
                {
                    bDecideUniqueFromInside = true;
                }
            }

            // All characters must sit in the same entry as the first one, otherwise the run cannot
            // use a single name.
            for (l = 1; l < text.Length && bReturnStatus; ++l)
            {
                if (*((glyphIndex) + l) != *glyphIndex) // so we better have them all the same
                {
                    bReturnStatus = false; // for sure we need a unique font so return false!
                }
            }
            if ( bReturnStatus == true && bDecideUniqueFromInside == false )
                fontNameToUse = mUniqueFontList[*glyphIndex].cdlFontName;

            if (bDecideUniqueFromInside)
            { //  we found unique gylph = fontName representation  
                
                newFontMap = new CUniqueGlyphFont();
                newFontMap.xpsFontName = font;
                mUniqueFontList.Add(newFontMap);
                // The suffix is the list count after adding: with one entry already present the
                // new one is named after the font with 2 appended. Example: entry one holds a as
                // 5; a later run with a as 9 matches nothing, so this entry gets a as 9, and the
                // run returns true under that name.
                clearFontNameToUse = font + mUniqueFontList.Count;

                newFontMap.cdlFontName = clearFontNameToUse;

                // we'll choose this as our representative for the given set of charactors that use this ....

                if ( fontNameToUse.Length == 0 )
                {
                    // Only taken when no single existing entry was chosen above.
                    fontNameToUse = clearFontNameToUse;
                }
                
                //build a new combined font that accounts for the new combination  -- use the first nonrepresentive
                for (j = 0; j < text.Length; j++)
                {

                    if (*((glyphIndex) + j) == -1) // non representitve charactor
                    {

                        // Now that we have represented this character in our first try
                        if (newFontMap.map.ContainsKey(text[j]) == false)
                        {
                            newFontMap.map.Add(text[j], glyphUshort[j]);
                        }
                        else if ( newFontMap.map.TryGetValue(text[j], out localOldIndex) )
                        { // It is our second or more try to represent this charactor...
                            // The same character with two different glyphs in this run cannot
                            // share one entry, so yet another entry is created for it and the run
                            // is reported as needing a split.
                            if ( localOldIndex != glyphUshort[j] )
                            {
                                //take over the old font as our core font.  Create or push aside this and start fresh

                                checkFontMap = new CUniqueGlyphFont();
                                checkFontMap.xpsFontName = font;
                                mUniqueFontList.Add(checkFontMap);

                                changeFontNameToUse = font + mUniqueFontList.Count;

                                checkFontMap.cdlFontName = changeFontNameToUse;

                                checkFontMap.map.Add(text[j], glyphUshort[j]);

                                bReturnStatus = false;
                            }
                        }
                    }
                }
            }
            // Frees the index buffer allocated above.
            Marshal.FreeHGlobal(new IntPtr(glyphIndex));
        }

        return bReturnStatus;
    }

    /// <summary>
    /// Copies x,y offsets of glyphs startIndex through endIndex inclusive into glyphOffsets, which
    /// must hold 2 times (endIndex - startIndex + 1) doubles; 2 to 4 needs 6. Returns false if any
    /// offset is nonzero, and true when all are zero or the run has no offsets, in which case the
    /// buffer is not written.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    unsafe bool MakeLinearGlyphOffsetArray(System.Windows.Media.GlyphRun run, double* glyphOffsets, int startIndex, int endIndex)
    {
        int i;
        int j;
        bool ret = true;

        if (run.GlyphOffsets != null)
        {
            j = startIndex;
            for (i = 0; j <= endIndex; j++)
            {
                *(glyphOffsets + i) = run.GlyphOffsets[j].X;
                ++i;
                *(glyphOffsets + i) = run.GlyphOffsets[j].Y;
                ++i;
                if (*((glyphOffsets) + i - 2) != 0 || *((glyphOffsets) + i - 1) != 0)
                {
                    ret = false;
                }

            }
        }
        return ret;
    }


    /// <summary>
    /// True for a non-identity transform with a negative M11 or M22: ScaleTransform(-1,1) and a 180
    /// degree rotation are mirrored, a 90 degree rotation (both zero) is not.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    bool CheckTransformForMirror(System.Windows.Media.Transform transform)
    {
        bool retVal = false;

        if (transform != null)
        {
            if (transform.Value.IsIdentity == false)
            {
                if (transform.Value.M11 < 0)
                {
                    retVal = true;
                }

                if (retVal == false)
                {
                    if (transform.Value.M22 < 0)
                    {
                        retVal = true;
                    }
                }
            }
        }
        return retVal;
    }

    /// <summary>
    /// Compare the values of the cluster map.  If the values in the map are equal to 
    /// the index then there is a 1-to-1 mapping such that no two items in the clusterMap
    /// contain duplicate values and there are no missing values.
    /// </summary>
    /// <param name="clusterMap"></param>
    /// <returns></returns>
    [return: MarshalAs(UnmanagedType.U1)]
    private bool IsOneToOneMapping(IList<ushort> clusterMap)
    {
        // True only when clusterMap[i] equals i for every i, meaning each character has its own
        // glyph cluster; {0,1,1} fails at index 2. An empty map counts as one to one.
        int i;
        bool isOneToOne = true;
        for (i = 0; i < clusterMap.Count; i++)
        {
            if (clusterMap[i] != i)
            {
                isOneToOne = false;
            }
        }
        return isOneToOne;
    }

    /// <summary>
    /// Same test as ProcessShapePath uses for geometry transforms: non-identity and invertible.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    private bool ShouldTransformGlyphs(System.Windows.Media.Transform transform)
    {
        bool retVal = false;

        if (transform != null)
        {
            if (transform.Value.IsIdentity == false && transform.Inverse != null)
            {
                retVal = true;
            }
        }

        return retVal;
    }


    /// <summary>
    /// Determines whether a segment of characters is all in the same font.  This is done by comparing the glyph indices of each letter with the known unique fonts.
    /// </summary>
    /// <param name="text"></param>
    /// <param name="run"></param>
    /// <param name="startIndex"></param>
    /// <param name="fontName"></param>
    /// <returns></returns>
    private int DetermineLongestSameFontString(string text, System.Windows.Media.GlyphRun run, int startIndex, ref string fontName)
    {
        // Starting at startIndex, finds the first list entry for this font file whose map gives
        // the character the run's glyph, then extends while following characters map to the same
        // glyphs in that entry. Returns the last matching index inclusive, or -1 when nothing
        // matches or startIndex is past the text. mUniqueFontList must exist, which
        // IsUniqueGlyphSet ensures for a non-null text.
        int stopIndex;
        CUniqueGlyphFont aFontGlyph;
        bool match;
        System.Collections.IEnumerator eColl = null;

        int localOldIndex = 0;
        System.Uri fontUri = null;
        string font = null;

        aFontGlyph = null;
        stopIndex = -1;

        fontUri = run.GlyphTypeface.FontUri;
        font = fontUri.Segments[fontUri.Segments.Length - 1];
        eColl = mUniqueFontList.GetEnumerator();
        match = false;
        if ( startIndex < text.Length )
        {
            // only check glpyh data for already defined fonts
            while (match == false && eColl.MoveNext())
            {
                aFontGlyph = (CUniqueGlyphFont)eColl.Current;
                if ( font.Equals(aFontGlyph.xpsFontName) )
                {
                    if (aFontGlyph.map.ContainsKey(text[startIndex]) )
                    {
                        if ((aFontGlyph.map.TryGetValue(text[startIndex], out localOldIndex)) && (localOldIndex == run.GlyphIndices[startIndex]))
                        {
                            match = true;
                            // fontName is only written on a match; on -1 it keeps the caller's
                            // value.
                            fontName = aFontGlyph.cdlFontName;
                        }
                    }
                }
            }
        }
        
        if ( match == true )
        {
            stopIndex = startIndex + 1;
            // With an entry holding a as 5 and b as 6, the text abx with glyphs 5, 6, 9 from index
            // 0 stops at x, and the decrement below returns 1.
            while (stopIndex < text.Length  && aFontGlyph.map.ContainsKey(text[stopIndex])  )
            {
                if ((aFontGlyph.map.TryGetValue(text[stopIndex], out localOldIndex)) && (localOldIndex == run.GlyphIndices[stopIndex]))
                {
                    ++stopIndex;
                }
                else
                    break;
            }
            // stopIndex ends one past the last match, so it is stepped back to make the range
            // inclusive.
            --stopIndex;
        }


        return stopIndex; // return the index
    }

    /// <summary>
    /// Copies the message into the result buffer, truncating long messages
    /// with "..." so that they fit
    /// </summary>
    /// <param name="message"></param>
    /// <param name="result"></param>
    unsafe private void MakeErrorMessage(string message, ushort * result)
    {
        // result must hold 255 UTF-16 units for long messages. A message over 255 characters keeps
        // its first 251, gets three dots at 251 to 253 and a zero at 254; the dots are written
        // first and survive because the copy only fills 0 to 250. A message of exactly 255
        // characters is copied whole and needs 256 units.
        int len = message.Length;
        if (len > 255)
        {
            message = message.Substring(0, 251);
            *(result + 251) = (ushort)'.';
            *(result + 252) = (ushort)'.';
            *(result + 253) = (ushort)'.';
            len = 254;
        }
        ConvertToCharArray(message, result);
         *(result + len) = 0;
    }


    /// <summary>
    /// Maps each link target name to the zero-based index of its page across all documents in
    /// order: with three pages in the first document, a target on the first page of the second gets
    /// index 3. The first occurrence of a name wins, and the dictionary is replaced on every call.
    /// </summary>
    private  void    MakeLinkTargetCollection(DocumentReferenceCollection drc)
    {
        int counter;
        System.Collections.IEnumerator eColl = null;
        System.Collections.IEnumerator eCollpgCont = null;
        System.Collections.IEnumerator eCollLinkTargets = null;
        DocumentReference dr = null;
        FixedDocument fd = null;
        PageContentCollection pgContents = null;
        PageContent pgCont = null;
        LinkTargetCollection lk;
        string name;
        LinkTarget lTarg;

        lk = null;
        lTarg = null;
        name = null;
        if (drc != null)
        {
            counter = 0;
            this.mLinkTargetCollectionDict = new Dictionary<string, int>();
            eColl = drc.GetEnumerator();

            while (eColl.MoveNext())
            {
                dr = (DocumentReference)eColl.Current;
                // false asks for the cached document rather than forcing a reload.
                fd = dr.GetDocument(false);
                pgContents = fd.Pages;
                eCollpgCont = pgContents.GetEnumerator();
                while (eCollpgCont.MoveNext())
                {
                    pgCont = (PageContent)eCollpgCont.Current;
                    if (pgCont != null)
                    {
                        lk = pgCont.LinkTargets;
                        eCollLinkTargets = lk.GetEnumerator();
                        while (eCollLinkTargets.MoveNext())
                        {
                            lTarg = (LinkTarget)eCollLinkTargets.Current;
                            name = lTarg.Name;
                            if (!this.mLinkTargetCollectionDict.ContainsKey(name))
                            {
                                this.mLinkTargetCollectionDict.Add(name, counter);
                            }
                        }
                    }
                    // Counts every page content, including null ones, so indices follow page order
                    // in the whole sequence.
                    ++counter;
                }
            }
        }
    }

    /// <summary>
    /// This function returns a bolean which describes whether CXPReader should optomize
    /// itself, to load each page on demand, for the memory concerns about DocumentSequences 
    /// that contain thousands of pages.
    /// 
    /// </summary>
    /// <returns></returns>
    [return: MarshalAs(UnmanagedType.U1)]
    bool  IsOptomizeProcessingForMemory()
    {
        // Returns the flag set through SetOptomizeProcessingForMemory.
        return m_bOptomizeProcessingFormemory;
    }
    /// <summary>
    /// Make a bitmapsource from a given imagebrush's imagesource
    /// </summary>
    /// <param name="brush"></param>
    /// <returns></returns>
    private System.Windows.Media.Imaging.BitmapSource BitmapSourceFromImageSource(System.Windows.Media.ImageBrush brush)
    {
        // Starts with the brush's image source cast to BitmapSource, then tries to reload it from
        // the URI its ToString gives into a frozen BitmapImage. If reloading fails, the message is
        // appended to m_sError and the cast source is returned instead.
        System.Windows.Media.Imaging.BitmapImage bImageSrc;
        System.Windows.Media.Imaging.BitmapSource returnValue;
        System.Windows.Media.ImageSource imageSrc = null;
        bImageSrc = null;
        returnValue = null;
        string uriString = null;
        Uri uri = null;
        imageSrc = brush.ImageSource;
        returnValue = (System.Windows.Media.Imaging.BitmapSource)imageSrc;
        try
        {
            uriString = imageSrc.ToString();
            uri = new System.Uri(uriString, System.UriKind.RelativeOrAbsolute);
            bImageSrc = new System.Windows.Media.Imaging.BitmapImage();
            bImageSrc.BeginInit();
            bImageSrc.UriSource = uri;
            bImageSrc.EndInit();
            // Freezing makes the bitmap read-only and usable from any thread.
            bImageSrc.Freeze();
            returnValue = bImageSrc;
        }
        catch (System.Exception e)
        {
            m_sError += e.Message;
        }


        return returnValue;
    }


    #endregion
    #endregion        
    #region Methods
    /// <summary>
    /// Standard dispose pattern: resources are released only when called with true.
    /// </summary>
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool b)
    {
        if (b)
        {
            DisposeResources();
        }
    }

    /// <summary>
    /// SuppressFinalize tells the runtime no finalizer needs to run for this object once resources
    /// have been released.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    #endregion
}
