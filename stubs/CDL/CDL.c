/*
 * CDL.c - a stand-in for the native display-list library ("CDL") that CXPSReader
 * hands every drawing command to. The real library is a renderer's input and is not
 * rebuilt here. This one records: each command prints one line to standard output
 * naming the command and all its arguments, so that a run shows a page's whole
 * display list. Colours are ARGB hex; images and font programs are shown by their
 * size and a checksum of their bytes; rects are left, top, right, bottom.
 *
 * Windows: cl /LD CDL.c (CDL.dll)    elsewhere: gcc -shared -fPIC -o libCDL.so CDL.c
 */
#include <stdio.h>
#include <stdlib.h>

#ifdef _WIN32
#define CDL_API __declspec(dllexport)
#else
#define CDL_API
#endif

typedef struct
{
    int pages;
} CDL;

/* FNV-1a over the bytes */
static unsigned int checksum(const unsigned char *data, long length)
{
    unsigned int hash = 2166136261u;
    long i;
    for (i = 0; i < length; i++)
    {
        hash = (hash ^ data[i]) * 16777619u;
    }
    return hash;
}

static void end_line(void)
{
    putchar('\n');
    fflush(stdout);
}

static void print_doubles(const double *values, int count)
{
    int i;
    for (i = 0; i < count; i++)
    {
        printf(" %g", values[i]);
    }
}

static void print_rect(const char *name, const double *rect)
{
    printf(" %s", name);
    print_doubles(rect, 4);
}

/* UTF-16 text, count code units (or up to the terminating zero when count < 0), as UTF-8 */
static void print_text(const unsigned short *text, int count)
{
    int i;
    unsigned long c;
    putchar('"');
    for (i = 0; text != NULL && (count < 0 ? text[i] != 0 : i < count); i++)
    {
        c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && (count < 0 || i + 1 < count) && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        }
        if (c < 0x80)
            putchar((int)c);
        else if (c < 0x800)
            printf("%c%c", (int)(0xC0 | (c >> 6)), (int)(0x80 | (c & 0x3F)));
        else if (c < 0x10000)
            printf("%c%c%c", (int)(0xE0 | (c >> 12)), (int)(0x80 | ((c >> 6) & 0x3F)), (int)(0x80 | (c & 0x3F)));
        else
            printf("%c%c%c%c", (int)(0xF0 | (c >> 18)), (int)(0x80 | ((c >> 12) & 0x3F)),
                   (int)(0x80 | ((c >> 6) & 0x3F)), (int)(0x80 | (c & 0x3F)));
    }
    putchar('"');
}

static void print_points(const char *name, const double *pointList, int numPoints)
{
    int i;
    printf("%s %d", name, numPoints);
    for (i = 0; i < numPoints; i++)
    {
        printf(" %g,%g", pointList[2 * i], pointList[2 * i + 1]);
    }
    end_line();
}

CDL_API void *CDL_Create(void)
{
    CDL *cdl = (CDL *)calloc(1, sizeof(CDL));
    printf("create");
    end_line();
    return cdl;
}

CDL_API void CDL_Delete(void *handle)
{
    printf("delete pages %d", handle != NULL ? ((CDL *)handle)->pages : 0);
    end_line();
    free(handle);
}

CDL_API unsigned char CDL_PageHeader(void *handle, double width, double height, const double *bleedBox, unsigned int backgroundArgb)
{
    if (handle == NULL)
        return 0;
    ((CDL *)handle)->pages++;
    printf("page %d size %g %g", ((CDL *)handle)->pages, width, height);
    print_rect("bleed", bleedBox);
    printf(" background %08X", backgroundArgb);
    end_line();
    return 1;
}

CDL_API void CDL_SetTransform(void *handle, double m11, double m12, double m21, double m22, double offsetX, double offsetY)
{
    printf("transform %g %g %g %g %g %g", m11, m12, m21, m22, offsetX, offsetY);
    end_line();
}

CDL_API void CDL_MoveTo(void *handle, double x, double y)
{
    printf("moveto %g,%g", x, y);
    end_line();
}

CDL_API void CDL_PolyLine(void *handle, const double *pointList, int numPoints)
{
    print_points("polyline", pointList, numPoints);
}

CDL_API void CDL_PolyBezier(void *handle, const double *pointList, int numPoints)
{
    print_points("polybezier", pointList, numPoints);
}

CDL_API void CDL_CloseFigure(void *handle)
{
    printf("closefigure");
    end_line();
}

CDL_API void CDL_EndPath(void *handle, unsigned char fill, unsigned char stroke, unsigned char clip, int fillRule)
{
    if (clip)
        printf("clip");
    else
        printf("endpath%s%s", fill ? " fill" : "", stroke ? " stroke" : "");
    printf(" %s", fillRule == 0 ? "evenodd" : "nonzero");
    end_line();
}

CDL_API void CDL_PopClip(void *handle)
{
    printf("popclip");
    end_line();
}

CDL_API void CDL_SetPen(void *handle, double thickness, int endCap, int dashCap, int lineJoin, double miterLimit,
                        const double *dashes, int numDashes)
{
    printf("pen thickness %g endcap %d dashcap %d join %d miterlimit %g dashes %d", thickness, endCap, dashCap, lineJoin,
           miterLimit, numDashes);
    print_doubles(dashes, numDashes);
    end_line();
}

CDL_API unsigned char CDL_SetBrush(void *handle, unsigned char isPen, int brushType, unsigned int argb,
                                   const double *viewBox, const double *viewPort, int tileMode)
{
    if (handle == NULL)
        return 0;
    printf("brush %s type %d color %08X", isPen ? "pen" : "fill", brushType, argb);
    print_rect("viewbox", viewBox);
    print_rect("viewport", viewPort);
    printf(" tile %d", tileMode);
    end_line();
    return 1;
}

CDL_API void CDL_SetImage(void *handle, unsigned char isPen, const unsigned char *bgraPixels, int width, int height,
                          const double *bounds, int tileMode)
{
    printf("image %s %dx%d checksum %08X", isPen ? "pen" : "fill", width, height,
           checksum(bgraPixels, 4L * width * height));
    print_rect("bounds", bounds);
    printf(" tile %d", tileMode);
    end_line();
}

CDL_API void CDL_FontProgram(void *handle, const unsigned short *fontName, const unsigned char *fontData, int length)
{
    printf("font ");
    print_text(fontName, -1);
    printf(" length %d checksum %08X", length, checksum(fontData, length));
    end_line();
}

CDL_API void CDL_Text(void *handle, const unsigned short *xpsFontName, const unsigned short *cdlFontName,
                      const unsigned short *characters, const unsigned short *glyphIndices, int numGlyphs,
                      double originX, double originY, double emSize, const double *advanceWidths,
                      const double *glyphOffsets, int bidiLevel, const unsigned short *languageTag)
{
    int i;
    printf("text ");
    print_text(xpsFontName, -1);
    putchar(' ');
    print_text(cdlFontName, -1);
    putchar(' ');
    print_text(characters, numGlyphs);
    printf(" glyphs");
    for (i = 0; i < numGlyphs; i++)
    {
        printf(" %u", glyphIndices[i]);
    }
    printf(" origin %g,%g size %g advances", originX, originY, emSize);
    print_doubles(advanceWidths, numGlyphs);
    printf(" offsets");
    if (glyphOffsets != NULL)
        print_doubles(glyphOffsets, 2 * numGlyphs);
    else
        printf(" none");
    printf(" bidi %d lang ", bidiLevel);
    print_text(languageTag, -1);
    end_line();
}

CDL_API void CDL_Hyperlink(void *handle, const double *bounds, const unsigned short *uri, int pageIndex)
{
    printf("link");
    print_rect("bounds", bounds);
    printf(" uri ");
    print_text(uri, -1);
    printf(" page %d", pageIndex);
    end_line();
}
