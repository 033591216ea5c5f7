using LiquidCompiler;
using System;

namespace BrivoZo.Exec
{
  public partial class StandardLibrary
  {
    #region Bind image functions

    /// <summary>
    /// Registers the Image class and its script-visible methods. Each addMethod call pairs a method
    /// name and a parameter signature string with a virtual machine handler. The first LiquidClass
    /// argument is the declared return type, as GetHeight returning Int shows. Overloads share a
    /// name and differ only by signature string, so each signature must be unique within a name.
    /// </summary>
    private void bindImage()
    {
      LiquidClass image = sandbox.ClassPool.Find("Image");
      // Image extends Document, and both Bitmap and Texture inherit from Image. Changing this
      // parent changes what every drawable class in the chain inherits.
      sandbox.ClassPool.Extends(image, LiquidClass.Document);
      // There are eight constructor overloads: empty, size, file name with optional size, and copy
      // from another Image with optional size. Each overload has its own handler, so a new
      // signature needs a new handler, not just a new line here.
      addMethod(image, "Constructor", "()", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageConstructor);
      addMethod(image, "Constructor", "(int,int)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageConstructor2);
      addMethod(image, "Constructor", "(string)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageConstructor3);
      addMethod(image, "Constructor", "(string,int)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageConstructor4);
      addMethod(image, "Constructor", "(string,int,int)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageConstructor5);
      addMethod(image, "Constructor", "(Image)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageConstructor6);
      addMethod(image, "Constructor", "(Image,int)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageConstructor7);
      addMethod(image, "Constructor", "(Image,int,int)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageConstructor8);
      // Base64 conversion is registered in both directions, so CastFromBase64 and CastToBase64
      // should stay symmetric.
      addMethod(image, "CastFromBase64", "(string)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageCastBase64);
      addMethod(image, "CastToBase64", "()", LiquidClass.String, LiquidClass.None, LiquidVirtualMachine.ImageCastToBase64);
      addMethod(image, "Clear", "()", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageClear);
      addMethod(image, "Clear", "(color)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageClear2);
      // DoubleBuffer, SingleBuffer, SwapBuffers and Flip are registered as separate calls. Scripts
      // switch buffering mode and present frames through them.
      addMethod(image, "DoubleBuffer", "()", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageDoubleBuffer);
      addMethod(image, "Flip", "()", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageFlip);
      addMethod(image, "GetHeight", "()", LiquidClass.Int, LiquidClass.None, LiquidVirtualMachine.ImageGetHeight);
      addMethod(image, "GetSize", "()", LiquidClass.Int, LiquidClass.None, LiquidVirtualMachine.ImageGetSize);
      addMethod(image, "GetWidth", "()", LiquidClass.Int, LiquidClass.None, LiquidVirtualMachine.ImageGetWidth);
      addMethod(image, "LoadSheet", "(string)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageLoadSheet);
      // Peek and Poke address a pixel by a single int rather than by x and y.
      addMethod(image, "Peek", "(int)", LiquidClass.Color, LiquidClass.None, LiquidVirtualMachine.ImagePeek);
      addMethod(image, "Poke", "(int,color)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImagePoke);
      addMethod(image, "ReplaceAlpha", "(color,float)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageReplaceAlpha);
      addMethod(image, "ReplaceColor", "(color,color)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageReplaceColor);
      addMethod(image, "Rescale", "(int)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageRescale);
      addMethod(image, "Rescale", "(int,int)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageRescale2);
      addMethod(image, "Resize", "(int,int)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageResize);
      // The one-argument Roll and Scroll overloads are bound to the horizontal-only handlers. The
      // five-argument overloads go to the general handlers.
      addMethod(image, "Roll", "(int)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageRollHorizontal);
      addMethod(image, "Roll", "(int,int,int,int,int)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageRoll);
      addMethod(image, "Scroll", "(int)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageScrollHorizontal);
      addMethod(image, "Scroll", "(int,int,int,int,int)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageScroll);
      addMethod(image, "SingleBuffer", "()", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageSingleBuffer);
      addMethod(image, "Smooth", "(bool)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageSmooth);
      addMethod(image, "SwapBuffers", "()", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageSwapBuffers);
    }

    #endregion Bind image functions

    #region Bind imagefilter functions

    /// <summary>
    /// Registers ImageFilter. It extends Object, not Image, so a filter is not itself an image. It
    /// takes an Image in its only constructor and hands an Image back through GetImage. The local
    /// variable is named image but holds the ImageFilter class.
    /// </summary>
    private void bindImageFilter()
    {
      LiquidClass image = sandbox.ClassPool.Find("ImageFilter");
      sandbox.ClassPool.Extends(image, LiquidClass.Object);
      // This is the only constructor, so a filter can't be created without an Image.
      addMethod(image, "Constructor", "(Image)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageFilterConstructor);
      // The Adjust and Scale variants for HSV and RGB each take three floats, one per channel.
      addMethod(image, "AdjustHSV", "(float,float,float)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageFilterAdjustHSV);
      addMethod(image, "AdjustRGB", "(float,float,float)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageFilterAdjustRGB);
      addMethod(image, "Blur", "()", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageFilterBlur);
      addMethod(image, "Dilate", "()", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageFilterDilate);
      addMethod(image, "EdgeHorizontal", "()", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageFilterEdgeHorizontal);
      addMethod(image, "EdgeVertical", "()", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageFilterEdgeVertical);
      addMethod(image, "Emboss", "()", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageFilterEmboss);
      addMethod(image, "EqualizeFull", "()", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageFilterEqualizeFull);
      addMethod(image, "EqualizeStretch", "()", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageFilterEqualizeStretch);
      addMethod(image, "Erode", "()", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageFilterErode);
      // GetImage is the only filter method with a non-None return type. Every other filter returns
      // nothing and acts on the filter's own state.
      addMethod(image, "GetImage", "()", LiquidClass.Image, LiquidClass.None, LiquidVirtualMachine.ImageFilterGetImage);
      addMethod(image, "GrayScale", "()", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageFilterGrayScale);
      addMethod(image, "Invert", "()", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageFilterInvert);
      addMethod(image, "Kaleidoscope", "(int)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageFilterKaleidoscope);
      addMethod(image, "LogPolar", "()", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageFilterLogPolar);
      addMethod(image, "MakeTileable", "(int)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageFilterMakeTileable);
      addMethod(image, "MedianCut", "()", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageFilterMedianCut);
      addMethod(image, "MotionBlur", "(int)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageFilterMotionBlur);
      addMethod(image, "MoveDistort", "(int,int)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageFilterMoveDistort);
      addMethod(image, "Noise", "(int,int)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageFilterNoise);
      addMethod(image, "Pixels", "(color,int)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageFilterPixels);
      addMethod(image, "ScaleHSV", "(float,float,float)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageFilterScaleHSV);
      addMethod(image, "ScaleRGB", "(float,float,float)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageFilterScaleRGB);
      addMethod(image, "Sculpture", "()", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageFilterSculpture);
      addMethod(image, "Sepia", "()", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageFilterSepia);
      addMethod(image, "Sharpen", "()", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageFilterSharpen);
      // SineDistort, Tunnel and Twirl take double parameters, while most filters take int or
      // float. A script passing an int relies on whatever conversion the signature matching
      // allows.
      addMethod(image, "SineDistort", "(double,double,double,double)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageFilterSineDistort);
      addMethod(image, "SineRGB", "(float,float,float)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageFilterSineRGB);
      addMethod(image, "Tile", "()", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageFilterTile);
      addMethod(image, "Tunnel", "(double)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageFilterTunnel);
      addMethod(image, "Twirl", "(double,double)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageFilterTwirl);
      addMethod(image, "Wood", "(int)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.ImageFilterWood);
    }

    #endregion Bind imagefilter functions

    #region Bind bitmap functions

    /// <summary>
    /// Registers Bitmap, which extends Image and adds drawing state: ink, font, tile set, pixel
    /// mask, pixel operator and stipple. Texture in turn extends Bitmap.
    /// </summary>
    private void bindBitmap()
    {
      LiquidClass bitmap = sandbox.ClassPool.Find("Bitmap");
      sandbox.ClassPool.Extends(bitmap, LiquidClass.Image);
      // Bitmap declares five constructors matching Image's first five. The two copy-from-Image
      // forms are not repeated for Bitmap.
      addMethod(bitmap, "Constructor", "()", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.BitmapConstructor);
      addMethod(bitmap, "Constructor", "(int,int)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.BitmapConstructor2);
      addMethod(bitmap, "Constructor", "(string)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.BitmapConstructor3);
      addMethod(bitmap, "Constructor", "(string,int)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.BitmapConstructor4);
      addMethod(bitmap, "Constructor", "(string,int,int)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.BitmapConstructor5);
      addMethod(bitmap, "BezierCurve", "(int,int,int,int,int,int,int,int)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.BitmapBezierCurve);
      addMethod(bitmap, "Blend", "()", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.BitmapBlend);
      addMethod(bitmap, "Circle", "(int,int,int)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.BitmapCircle);
      addMethod(bitmap, "CircleFill", "(int,int,int)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.BitmapCircleFill);
      addMethod(bitmap, "Clip", "(int,int,int,int)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.BitmapClip);
      // Copy returns a string, and Paste and StampTiles take a string. A region taken out through
      // Copy is passed back in as a string.
      addMethod(bitmap, "Copy", "(int,int,int,int)", LiquidClass.String, LiquidClass.None, LiquidVirtualMachine.BitmapCopy);
      addMethod(bitmap, "Ellipse", "(int,int,int,int)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.BitmapEllipse);
      addMethod(bitmap, "EllipseFill", "(int,int,int,int)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.BitmapEllipseFill);
      // Fill takes a colour explicitly, while FloodFill takes only a position. The colour for the
      // other drawing calls comes from the state set by Ink.
      addMethod(bitmap, "Fill", "(color)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.BitmapFill);
      addMethod(bitmap, "FloodFill", "(int,int)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.BitmapFloodFill);
      addMethod(bitmap, "GetFont", "()", LiquidClass.Font, LiquidClass.None, LiquidVirtualMachine.BitmapGetFont);
      // GetHeight, GetSize and GetWidth are registered again with Bitmap-specific handlers instead
      // of being inherited from Image.
      addMethod(bitmap, "GetHeight", "()", LiquidClass.Int, LiquidClass.None, LiquidVirtualMachine.BitmapGetHeight);
      addMethod(bitmap, "GetInk", "()", LiquidClass.Color, LiquidClass.None, LiquidVirtualMachine.BitmapGetInk);
      addMethod(bitmap, "GetPixelMask", "()", LiquidClass.Int, LiquidClass.None, LiquidVirtualMachine.BitmapGetPixelMask);
      addMethod(bitmap, "GetPixelOperator", "()", LiquidClass.Int, LiquidClass.None, LiquidVirtualMachine.BitmapGetPixelOperator);
      addMethod(bitmap, "GetSize", "()", LiquidClass.Int, LiquidClass.None, LiquidVirtualMachine.BitmapGetSize);
      addMethod(bitmap, "GetTileSet", "()", LiquidClass.TileSet, LiquidClass.None, LiquidVirtualMachine.BitmapGetTileSet);
      addMethod(bitmap, "GetWidth", "()", LiquidClass.Int, LiquidClass.None, LiquidVirtualMachine.BitmapGetWidth);
      addMethod(bitmap, "HLine", "(int,int,int)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.BitmapHLine);
      // Ink, SetFont, SetTileSet, PixelMask, PixelOperator and LineStipple set state that later
      // drawing calls read. Each setter except LineStipple has a matching getter registered.
      addMethod(bitmap, "Ink", "(color)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.BitmapInk);
      addMethod(bitmap, "Line", "(int,int,int,int)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.BitmapLine);
      addMethod(bitmap, "LineStipple", "(int)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.BitmapLineStipple);
      addMethod(bitmap, "Paste", "(int,int,string)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.BitmapPaste);
      addMethod(bitmap, "PixelMask", "(int)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.BitmapPixelMask);
      addMethod(bitmap, "PixelOperator", "(int)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.BitmapPixelOperator);
      addMethod(bitmap, "Plot", "(int,int)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.BitmapPlot);
      addMethod(bitmap, "Point", "(int,int)", LiquidClass.Color, LiquidClass.None, LiquidVirtualMachine.BitmapPoint);
      addMethod(bitmap, "Print", "(int,int,string)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.BitmapPrint);
      // The second Print overload adds two ints after the text. Overload selection depends only on
      // argument count and types.
      addMethod(bitmap, "Print", "(int,int,string,int,int)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.BitmapPrint2);
      addMethod(bitmap, "Radial", "(int,int,double,double)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.BitmapRadial);
      addMethod(bitmap, "Rectangle", "(int,int,int,int)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.BitmapRectangle);
      addMethod(bitmap, "RectangleFill", "(int,int,int,int)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.BitmapRectangleFill);
      // Reset is registered with no arguments alongside the state setters. Its handler decides
      // which drawing state it restores.
      addMethod(bitmap, "Reset", "()", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.BitmapReset);
      addMethod(bitmap, "SetFont", "(Font)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.BitmapSetFont);
      addMethod(bitmap, "SetTileSet", "(TileSet)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.BitmapSetTileSet);
      addMethod(bitmap, "SmoothLine", "(int,int,int,int)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.BitmapSmoothLine);
      // The StampImage overload with a string argument is bound to a separate handler from the
      // three-argument form.
      addMethod(bitmap, "StampImage", "(int,int,Image)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.BitmapStampImage);
      addMethod(bitmap, "StampImage", "(int,int,Image,string)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.BitmapStampImage2);
      addMethod(bitmap, "StampTile", "(int,int,int)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.BitmapStampTile);
      addMethod(bitmap, "StampTileMap", "(int,int,TileMap)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.BitmapStampTileMap);
      addMethod(bitmap, "StampTiles", "(int,int,string)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.BitmapStampTiles);
      addMethod(bitmap, "Triangle", "(int,int,int,int,int,int)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.BitmapTriangle);
      addMethod(bitmap, "TriangleFill", "(int,int,int,int,int,int)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.BitmapTriangleFill);
      addMethod(bitmap, "VLine", "(int,int,int)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.BitmapVLine);
      addMethod(bitmap, "Write", "()", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.BitmapWrite);
    }

    #endregion Bind bitmap functions

    #region Bind texture functions

    /// <summary>
    /// Registers Texture, which extends Bitmap, so every drawing method is also available on
    /// textures. Its own methods are procedural generators that write into the texture.
    /// </summary>
    private void bindTexture()
    {
      LiquidClass texture = sandbox.ClassPool.Find("Texture");
      sandbox.ClassPool.Extends(texture, LiquidClass.Bitmap);
      // Texture has only the empty and string constructors. The size and file-plus-size forms from
      // Bitmap are not declared here.
      addMethod(texture, "Constructor", "()", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.TextureConstructor);
      addMethod(texture, "Constructor", "(string)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.TextureConstructor2);
      addMethod(texture, "Blobs", "(int,int,bool)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.TextureBlobs);
      addMethod(texture, "CellMachine", "(int,int)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.TextureCellMachine);
      addMethod(texture, "Checkerboard", "(int,int,color,color)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.TextureCheckerboard);
      addMethod(texture, "Mandelbrot", "(double,double,double,double)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.TextureMandelbrot);
      addMethod(texture, "Particle", "(double)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.TextureParticle);
      // PerlinNoise takes five ints and a bool. Blobs and SubPlasma also end with a bool, so
      // argument order must match the signature string exactly.
      addMethod(texture, "PerlinNoise", "(int,int,int,int,int,bool)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.TexturePerlinNoise);
      addMethod(texture, "SinePlasma", "(double,double,double)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.TextureSinePlasma);
      addMethod(texture, "SubPlasma", "(int,int,int,bool)", LiquidClass.None, LiquidClass.None, LiquidVirtualMachine.TextureSubPlasma);
    }

    #endregion Bind texture functions
  }
}
