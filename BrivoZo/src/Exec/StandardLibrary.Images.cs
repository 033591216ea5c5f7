/*
 * Registers four script-visible classes (Image, ImageFilter, Bitmap and Texture) with the
 * sandbox's class pool, and binds each of their methods to a static handler in ImageHandlers. Each
 * bind method follows the same order: look the class up by name, attach its base class, then add
 * one entry per method overload. Bitmap is attached under Image and Texture under Bitmap, so the
 * three form a chain under Document, while ImageFilter sits under Object and only works on an
 * Image it is given. Every addMethod call passes a class object, a method name, a parameter-list
 * string, a result class, LiquidClass.None and a handler.
 */
using LiquidCompiler;
using System;

namespace BrivoZo.Exec
{
  public partial class StandardLibrary
  {
    #region Bind image functions

    /// <summary>
    /// Binds the Image class, which the shown code attaches directly under Document and which
    /// Bitmap, and through it Texture, later extend.
    /// </summary>
    private void bindImage()
    {
      // The class is fetched by name from the sandbox's pool rather than built here, so this
      // method only adds a base class and methods to an entry the pool already holds.
      LiquidClass image = sandbox.ClassPool.Find("Image");
      // The base class is attached before any method is added, and the pairing is the same in all
      // four bind methods: Image under Document, ImageFilter under Object, Bitmap under Image and
      // Texture under Bitmap.
      sandbox.ClassPool.Extends(image, LiquidClass.Document);
      // Eight Constructor entries share one name and differ only in the parameter-list string, so
      // each overload has its own handler; for example "(string,int)" is served by
      // ImageConstructor4 and "(Image,int,int)" by ImageConstructor8.
      addMethod(image, "Constructor", "()", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageConstructor);
      addMethod(image, "Constructor", "(int,int)", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageConstructor2);
      addMethod(image, "Constructor", "(string)", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageConstructor3);
      addMethod(image, "Constructor", "(string,int)", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageConstructor4);
      addMethod(image, "Constructor", "(string,int,int)", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageConstructor5);
      addMethod(image, "Constructor", "(Image)", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageConstructor6);
      addMethod(image, "Constructor", "(Image,int)", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageConstructor7);
      addMethod(image, "Constructor", "(Image,int,int)", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageConstructor8);
      // CastFromBase64 takes a string and yields nothing (result class None), while CastToBase64
      // below takes nothing and yields a String, so the two form a pair that runs through string
      // values.
      addMethod(image, "CastFromBase64", "(string)", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageCastFromBase64);
      addMethod(image, "CastToBase64", "()", LiquidClass.String, LiquidClass.None, ImageHandlers.ImageCastToBase64);
      addMethod(image, "Clear", "()", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageClear);
      addMethod(image, "Clear", "(color)", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageClear2);
      addMethod(image, "DoubleBuffer", "()", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageDoubleBuffer);
      addMethod(image, "Flip", "()", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageFlip);
      // The fourth argument names the class of the value handed back: GetHeight, GetSize and
      // GetWidth yield Int, Peek yields Color and CastToBase64 yields String, while every method
      // with no result passes None.
      addMethod(image, "GetHeight", "()", LiquidClass.Int, LiquidClass.None, ImageHandlers.ImageGetHeight);
      addMethod(image, "GetSize", "()", LiquidClass.Int, LiquidClass.None, ImageHandlers.ImageGetSize);
      addMethod(image, "GetWidth", "()", LiquidClass.Int, LiquidClass.None, ImageHandlers.ImageGetWidth);
      addMethod(image, "LoadSheet", "(string)", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageLoadSheet);
      // Peek and Poke both address a pixel by one int, not by an x,y pair; Peek yields a color and
      // Poke takes the color to store.
      addMethod(image, "Peek", "(int)", LiquidClass.Color, LiquidClass.None, ImageHandlers.ImagePeek);
      addMethod(image, "Poke", "(int,color)", LiquidClass.None, LiquidClass.None, ImageHandlers.ImagePoke);
      addMethod(image, "ReplaceAlpha", "(color,float)", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageReplaceAlpha);
      addMethod(image, "ReplaceColor", "(color,color)", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageReplaceColor);
      addMethod(image, "Rescale", "(int)", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageRescale);
      addMethod(image, "Rescale", "(int,int)", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageRescale2);
      addMethod(image, "Resize", "(int,int)", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageResize);
      // The one-int Roll is bound to ImageRollHorizontal, a different handler from the five-int
      // Roll on the next line, so changing one overload does not change the other.
      addMethod(image, "Roll", "(int)", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageRollHorizontal);
      addMethod(image, "Roll", "(int,int,int,int,int)", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageRoll);
      // Scroll follows the same split as Roll: "(int)" goes to ImageScrollHorizontal and
      // "(int,int,int,int,int)" goes to ImageScroll.
      addMethod(image, "Scroll", "(int)", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageScrollHorizontal);
      addMethod(image, "Scroll", "(int,int,int,int,int)", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageScroll);
      // SingleBuffer, DoubleBuffer and SwapBuffers are all registered as parameterless methods
      // that yield nothing, each with its own handler.
      addMethod(image, "SingleBuffer", "()", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageSingleBuffer);
      addMethod(image, "Smooth", "(bool)", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageSmooth);
      addMethod(image, "SwapBuffers", "()", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageSwapBuffers);
    }

    #endregion Bind image functions

    #region Bind imagefilter functions

    /// <summary>
    /// Registers ImageFilter. It extends Object, not Image, so a filter is not itself an image. It
    /// takes an Image in its only constructor and hands an Image back through GetImage.
    /// </summary>
    private void bindImageFilter()
    {
      // As with Image, the class comes from the pool by name and only gains its base class and
      // methods here.
      LiquidClass imageFilter = sandbox.ClassPool.Find("ImageFilter");
      sandbox.ClassPool.Extends(imageFilter, LiquidClass.Object);
      // ImageFilter has a single constructor overload, so a script can only create a filter by
      // passing an Image.
      addMethod(imageFilter, "Constructor", "(Image)", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageFilterConstructor);
      // All the filter operations yield None; GetImage further down is the only ImageFilter method
      // with a result class other than None.
      addMethod(imageFilter, "AdjustHSV", "(float,float,float)", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageFilterAdjustHSV);
      addMethod(imageFilter, "AdjustRGB", "(float,float,float)", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageFilterAdjustRGB);
      addMethod(imageFilter, "Blur", "()", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageFilterBlur);
      addMethod(imageFilter, "Dilate", "()", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageFilterDilate);
      addMethod(imageFilter, "EdgeHorizontal", "()", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageFilterEdgeHorizontal);
      addMethod(imageFilter, "EdgeVertical", "()", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageFilterEdgeVertical);
      addMethod(imageFilter, "Emboss", "()", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageFilterEmboss);
      addMethod(imageFilter, "EqualizeFull", "()", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageFilterEqualizeFull);
      addMethod(imageFilter, "EqualizeStretch", "()", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageFilterEqualizeStretch);
      addMethod(imageFilter, "Erode", "()", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageFilterErode);
      // GetImage's result class is LiquidClass.Image, the same Image whose methods bindImage
      // registers.
      addMethod(imageFilter, "GetImage", "()", LiquidClass.Image, LiquidClass.None, ImageHandlers.ImageFilterGetImage);
      addMethod(imageFilter, "GrayScale", "()", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageFilterGrayScale);
      addMethod(imageFilter, "Invert", "()", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageFilterInvert);
      addMethod(imageFilter, "Kaleidoscope", "(int)", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageFilterKaleidoscope);
      addMethod(imageFilter, "LogPolar", "()", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageFilterLogPolar);
      addMethod(imageFilter, "MakeTileable", "(int)", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageFilterMakeTileable);
      addMethod(imageFilter, "MedianCut", "()", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageFilterMedianCut);
      addMethod(imageFilter, "MotionBlur", "(int)", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageFilterMotionBlur);
      addMethod(imageFilter, "MoveDistort", "(int,int)", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageFilterMoveDistort);
      addMethod(imageFilter, "Noise", "(int,int)", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageFilterNoise);
      addMethod(imageFilter, "Pixels", "(color,int)", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageFilterPixels);
      addMethod(imageFilter, "ScaleHSV", "(float,float,float)", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageFilterScaleHSV);
      addMethod(imageFilter, "ScaleRGB", "(float,float,float)", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageFilterScaleRGB);
      addMethod(imageFilter, "Sculpture", "()", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageFilterSculpture);
      addMethod(imageFilter, "Sepia", "()", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageFilterSepia);
      addMethod(imageFilter, "Sharpen", "()", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageFilterSharpen);
      // SineDistort, Tunnel and Twirl take double parameters, while AdjustHSV, AdjustRGB,
      // ScaleHSV, ScaleRGB and SineRGB take floats; the parameter-list string here must use the
      // same type names as the signature the handler expects.
      addMethod(imageFilter, "SineDistort", "(double,double,double,double)", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageFilterSineDistort);
      addMethod(imageFilter, "SineRGB", "(float,float,float)", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageFilterSineRGB);
      addMethod(imageFilter, "Tile", "()", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageFilterTile);
      addMethod(imageFilter, "Tunnel", "(double)", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageFilterTunnel);
      addMethod(imageFilter, "Twirl", "(double,double)", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageFilterTwirl);
      addMethod(imageFilter, "Wood", "(int)", LiquidClass.None, LiquidClass.None, ImageHandlers.ImageFilterWood);
    }

    #endregion Bind imagefilter functions

    #region Bind bitmap functions

    /// <summary>
    /// Binds the Bitmap class as a subclass of Image.
    /// </summary>
    private void bindBitmap()
    {
      LiquidClass bitmap = sandbox.ClassPool.Find("Bitmap");
      // Bitmap is attached under LiquidClass.Image, so its class sits one level below Image in the
      // chain that leads up to Document.
      sandbox.ClassPool.Extends(bitmap, LiquidClass.Image);
      // Bitmap registers five Constructor overloads, the same shapes as Image's first five; none
      // of them takes an Image argument.
      addMethod(bitmap, "Constructor", "()", LiquidClass.None, LiquidClass.None, ImageHandlers.BitmapConstructor);
      addMethod(bitmap, "Constructor", "(int,int)", LiquidClass.None, LiquidClass.None, ImageHandlers.BitmapConstructor2);
      addMethod(bitmap, "Constructor", "(string)", LiquidClass.None, LiquidClass.None, ImageHandlers.BitmapConstructor3);
      addMethod(bitmap, "Constructor", "(string,int)", LiquidClass.None, LiquidClass.None, ImageHandlers.BitmapConstructor4);
      addMethod(bitmap, "Constructor", "(string,int,int)", LiquidClass.None, LiquidClass.None, ImageHandlers.BitmapConstructor5);
      addMethod(bitmap, "BezierCurve", "(int,int,int,int,int,int,int,int)", LiquidClass.None, LiquidClass.None, ImageHandlers.BitmapBezierCurve);
      addMethod(bitmap, "Blend", "()", LiquidClass.None, LiquidClass.None, ImageHandlers.BitmapBlend);
      addMethod(bitmap, "Circle", "(int,int,int)", LiquidClass.None, LiquidClass.None, ImageHandlers.BitmapCircle);
      addMethod(bitmap, "CircleFill", "(int,int,int)", LiquidClass.None, LiquidClass.None, ImageHandlers.BitmapCircleFill);
      addMethod(bitmap, "Clip", "(int,int,int,int)", LiquidClass.None, LiquidClass.None, ImageHandlers.BitmapClip);
      // Copy yields a String from a four-int region, and Paste and StampTiles further down take a
      // string, so a region copied out can be passed back in as a string argument.
      addMethod(bitmap, "Copy", "(int,int,int,int)", LiquidClass.String, LiquidClass.None, ImageHandlers.BitmapCopy);
      addMethod(bitmap, "Ellipse", "(int,int,int,int)", LiquidClass.None, LiquidClass.None, ImageHandlers.BitmapEllipse);
      addMethod(bitmap, "EllipseFill", "(int,int,int,int)", LiquidClass.None, LiquidClass.None, ImageHandlers.BitmapEllipseFill);
      addMethod(bitmap, "Fill", "(color)", LiquidClass.None, LiquidClass.None, ImageHandlers.BitmapFill);
      addMethod(bitmap, "FloodFill", "(int,int)", LiquidClass.None, LiquidClass.None, ImageHandlers.BitmapFloodFill);
      // Several getters here mirror a setter further down, with the getter's result class matching
      // the setter's parameter type: GetFont with SetFont (Font), GetInk with Ink (color),
      // GetTileSet with SetTileSet (TileSet), and GetPixelMask and GetPixelOperator with PixelMask
      // and PixelOperator (int).
      addMethod(bitmap, "GetFont", "()", LiquidClass.Font, LiquidClass.None, ImageHandlers.BitmapGetFont);
      // Bitmap registers its own GetHeight, GetSize and GetWidth with Bitmap handlers, beside the
      // same-named methods that Image already binds to Image handlers.
      addMethod(bitmap, "GetHeight", "()", LiquidClass.Int, LiquidClass.None, ImageHandlers.BitmapGetHeight);
      addMethod(bitmap, "GetInk", "()", LiquidClass.Color, LiquidClass.None, ImageHandlers.BitmapGetInk);
      addMethod(bitmap, "GetPixelMask", "()", LiquidClass.Int, LiquidClass.None, ImageHandlers.BitmapGetPixelMask);
      addMethod(bitmap, "GetPixelOperator", "()", LiquidClass.Int, LiquidClass.None, ImageHandlers.BitmapGetPixelOperator);
      addMethod(bitmap, "GetSize", "()", LiquidClass.Int, LiquidClass.None, ImageHandlers.BitmapGetSize);
      addMethod(bitmap, "GetTileSet", "()", LiquidClass.TileSet, LiquidClass.None, ImageHandlers.BitmapGetTileSet);
      addMethod(bitmap, "GetWidth", "()", LiquidClass.Int, LiquidClass.None, ImageHandlers.BitmapGetWidth);
      addMethod(bitmap, "HLine", "(int,int,int)", LiquidClass.None, LiquidClass.None, ImageHandlers.BitmapHLine);
      addMethod(bitmap, "Ink", "(color)", LiquidClass.None, LiquidClass.None, ImageHandlers.BitmapInk);
      addMethod(bitmap, "Line", "(int,int,int,int)", LiquidClass.None, LiquidClass.None, ImageHandlers.BitmapLine);
      addMethod(bitmap, "LineStipple", "(int)", LiquidClass.None, LiquidClass.None, ImageHandlers.BitmapLineStipple);
      addMethod(bitmap, "Paste", "(int,int,string)", LiquidClass.None, LiquidClass.None, ImageHandlers.BitmapPaste);
      addMethod(bitmap, "PixelMask", "(int)", LiquidClass.None, LiquidClass.None, ImageHandlers.BitmapPixelMask);
      addMethod(bitmap, "PixelOperator", "(int)", LiquidClass.None, LiquidClass.None, ImageHandlers.BitmapPixelOperator);
      addMethod(bitmap, "Plot", "(int,int)", LiquidClass.None, LiquidClass.None, ImageHandlers.BitmapPlot);
      addMethod(bitmap, "Point", "(int,int)", LiquidClass.Color, LiquidClass.None, ImageHandlers.BitmapPoint);
      // Print has two overloads: "(int,int,string)" goes to BitmapPrint and
      // "(int,int,string,int,int)" goes to BitmapPrint2.
      addMethod(bitmap, "Print", "(int,int,string)", LiquidClass.None, LiquidClass.None, ImageHandlers.BitmapPrint);
      addMethod(bitmap, "Print", "(int,int,string,int,int)", LiquidClass.None, LiquidClass.None, ImageHandlers.BitmapPrint2);
      addMethod(bitmap, "Radial", "(int,int,double,double)", LiquidClass.None, LiquidClass.None, ImageHandlers.BitmapRadial);
      addMethod(bitmap, "Rectangle", "(int,int,int,int)", LiquidClass.None, LiquidClass.None, ImageHandlers.BitmapRectangle);
      addMethod(bitmap, "RectangleFill", "(int,int,int,int)", LiquidClass.None, LiquidClass.None, ImageHandlers.BitmapRectangleFill);
      addMethod(bitmap, "Reset", "()", LiquidClass.None, LiquidClass.None, ImageHandlers.BitmapReset);
      addMethod(bitmap, "SetFont", "(Font)", LiquidClass.None, LiquidClass.None, ImageHandlers.BitmapSetFont);
      addMethod(bitmap, "SetTileSet", "(TileSet)", LiquidClass.None, LiquidClass.None, ImageHandlers.BitmapSetTileSet);
      addMethod(bitmap, "SmoothLine", "(int,int,int,int)", LiquidClass.None, LiquidClass.None, ImageHandlers.BitmapSmoothLine);
      // StampImage takes an Image, so any instance whose class descends from Image can be passed,
      // and the second overload adds a string parameter with its own handler.
      addMethod(bitmap, "StampImage", "(int,int,Image)", LiquidClass.None, LiquidClass.None, ImageHandlers.BitmapStampImage);
      addMethod(bitmap, "StampImage", "(int,int,Image,string)", LiquidClass.None, LiquidClass.None, ImageHandlers.BitmapStampImage2);
      addMethod(bitmap, "StampTile", "(int,int,int)", LiquidClass.None, LiquidClass.None, ImageHandlers.BitmapStampTile);
      addMethod(bitmap, "StampTileMap", "(int,int,TileMap)", LiquidClass.None, LiquidClass.None, ImageHandlers.BitmapStampTileMap);
      addMethod(bitmap, "StampTiles", "(int,int,string)", LiquidClass.None, LiquidClass.None, ImageHandlers.BitmapStampTiles);
      addMethod(bitmap, "Triangle", "(int,int,int,int,int,int)", LiquidClass.None, LiquidClass.None, ImageHandlers.BitmapTriangle);
      addMethod(bitmap, "TriangleFill", "(int,int,int,int,int,int)", LiquidClass.None, LiquidClass.None, ImageHandlers.BitmapTriangleFill);
      addMethod(bitmap, "VLine", "(int,int,int)", LiquidClass.None, LiquidClass.None, ImageHandlers.BitmapVLine);
      // Write is registered with no parameters and no result.
      addMethod(bitmap, "Write", "()", LiquidClass.None, LiquidClass.None, ImageHandlers.BitmapWrite);
    }

    #endregion Bind bitmap functions

    #region Bind texture functions

    /// <summary>
    /// Binds the Texture class as a subclass of Bitmap.
    /// </summary>
    private void bindTexture()
    {
      LiquidClass texture = sandbox.ClassPool.Find("Texture");
      // Texture is attached under LiquidClass.Bitmap, making the chain Texture, Bitmap, Image,
      // Document.
      sandbox.ClassPool.Extends(texture, LiquidClass.Bitmap);
      // Texture registers only two Constructor overloads, "()" and "(string)", and neither takes
      // width and height ints as Bitmap's "(int,int)" overload does.
      addMethod(texture, "Constructor", "()", LiquidClass.None, LiquidClass.None, ImageHandlers.TextureConstructor);
      addMethod(texture, "Constructor", "(string)", LiquidClass.None, LiquidClass.None, ImageHandlers.TextureConstructor2);
      // Each Texture method yields None, and several of them end with a bool parameter (Blobs,
      // PerlinNoise, SubPlasma).
      addMethod(texture, "Blobs", "(int,int,bool)", LiquidClass.None, LiquidClass.None, ImageHandlers.TextureBlobs);
      addMethod(texture, "CellMachine", "(int,int)", LiquidClass.None, LiquidClass.None, ImageHandlers.TextureCellMachine);
      addMethod(texture, "Checkerboard", "(int,int,color,color)", LiquidClass.None, LiquidClass.None, ImageHandlers.TextureCheckerboard);
      // Mandelbrot and SinePlasma take doubles, while Checkerboard takes two ints and two colors.
      addMethod(texture, "Mandelbrot", "(double,double,double,double)", LiquidClass.None, LiquidClass.None, ImageHandlers.TextureMandelbrot);
      addMethod(texture, "Particle", "(double)", LiquidClass.None, LiquidClass.None, ImageHandlers.TextureParticle);
      addMethod(texture, "PerlinNoise", "(int,int,int,int,int,bool)", LiquidClass.None, LiquidClass.None, ImageHandlers.TexturePerlinNoise);
      addMethod(texture, "SinePlasma", "(double,double,double)", LiquidClass.None, LiquidClass.None, ImageHandlers.TextureSinePlasma);
      addMethod(texture, "SubPlasma", "(int,int,int,bool)", LiquidClass.None, LiquidClass.None, ImageHandlers.TextureSubPlasma);
    }

    #endregion Bind texture functions
  }
}
