/*
 * Script calls on Image, ImageFilter, Bitmap and Texture objects arrive here as FunctionDelegate
 * fields, which the bind methods in StandardLibrary.Images.cs pair with a method name and a
 * signature string. Each lambda gets the target object o and the call context c. It reads the
 * arguments by position through typed accessors and forwards them to the matching method on o.
 * Handlers wrapped by get also carry the LiquidClass result type, while those wrapped by call
 * return nothing to the script. All fields are static readonly, so they are built once by the type
 * initializer of ImageHandlers and shared by every registration that names them.
 */
using System;
using BrivoZo.Liquid;

namespace BrivoZo.Exec
{
    public partial class StandardLibrary
    {
        /// <summary>
        /// The native routines StandardLibrary.Images.cs registers for Image, ImageFilter, Bitmap
        /// and Texture, each calling the class's own method in the VM's convention.
        /// </summary>
        private static class ImageHandlers
        {
            // Image

            public static readonly FunctionDelegate ImageConstructor = call<Image>((o, c) => o.Constructor());
            /// <summary>
            /// The index in c.Int(n), c.String(n) and the other accessors is the argument's
            /// position in the signature registered for this handler. ImageConstructor4 is bound to
            /// "(string,int)", so it reads String(0) and then Int(1). A changed signature needs
            /// matching indices and accessor types here.
            /// </summary>
            public static readonly FunctionDelegate ImageConstructor2 = call<Image>((o, c) => o.Constructor(c.Int(0), c.Int(1)));
            public static readonly FunctionDelegate ImageConstructor3 = call<Image>((o, c) => o.Constructor(c.String(0)));
            public static readonly FunctionDelegate ImageConstructor4 = call<Image>((o, c) => o.Constructor(c.String(0), c.Int(1)));
            public static readonly FunctionDelegate ImageConstructor5 = call<Image>((o, c) => o.Constructor(c.String(0), c.Int(1), c.Int(2)));
            /// <summary>
            /// The as operator yields null, not an exception, when argument 0 holds an object of
            /// some other class, so Constructor then receives null. The same language rule applies
            /// to every as-cast below, for Font, TileSet, TileMap and Image.
            /// </summary>
            public static readonly FunctionDelegate ImageConstructor6 = call<Image>((o, c) => o.Constructor(c.Object(0) as Image));
            public static readonly FunctionDelegate ImageConstructor7 = call<Image>((o, c) => o.Constructor(c.Object(0) as Image, c.Int(1)));
            public static readonly FunctionDelegate ImageConstructor8 = call<Image>((o, c) => o.Constructor(c.Object(0) as Image, c.Int(1), c.Int(2)));
            public static readonly FunctionDelegate ImageCastFromBase64 = call<Image>((o, c) => o.CastFromBase64(c.String(0)));
            /// <summary>
            /// Here get receives the LiquidClass that bindImage declares as this method's return
            /// type, String for CastToBase64. Each get handler in this class matches a registration
            /// with that same non-None type, and each call handler matches a None one. A changed
            /// return type must be changed in both places.
            /// </summary>
            public static readonly FunctionDelegate ImageCastToBase64 = get<Image>(LiquidClass.String, (o, c) => o.CastToBase64());
            public static readonly FunctionDelegate ImageClear = call<Image>((o, c) => o.Clear());
            public static readonly FunctionDelegate ImageClear2 = call<Image>((o, c) => o.Clear(c.Color(0)));
            public static readonly FunctionDelegate ImageDoubleBuffer = call<Image>((o, c) => o.DoubleBuffer());
            public static readonly FunctionDelegate ImageFlip = call<Image>((o, c) => o.Flip());
            /// <summary>
            /// The three size getters simply forward properties. They are registered with an Int
            /// return type, so the value reaches the script as an int.
            /// </summary>
            public static readonly FunctionDelegate ImageGetHeight = get<Image>(LiquidClass.Int, (o, c) => o.Height);
            public static readonly FunctionDelegate ImageGetSize = get<Image>(LiquidClass.Int, (o, c) => o.Size);
            public static readonly FunctionDelegate ImageGetWidth = get<Image>(LiquidClass.Int, (o, c) => o.Width);
            public static readonly FunctionDelegate ImageLoadSheet = call<Image>((o, c) => o.LoadSheet(c.String(0)));
            /// <summary>
            /// Peek returns a Color through get and takes its single int position from argument 0.
            /// </summary>
            public static readonly FunctionDelegate ImagePeek = get<Image>(LiquidClass.Color, (o, c) => o.Peek(c.Int(0)));
            /// <summary>
            /// Poke reads the int position first and the colour second, following "(int,color)".
            /// </summary>
            public static readonly FunctionDelegate ImagePoke = call<Image>((o, c) => o.Poke(c.Int(0), c.Color(1)));
            /// <summary>
            /// ReplaceAlpha reads the colour at index 0 and the float at index 1, matching
            /// "(color,float)".
            /// </summary>
            public static readonly FunctionDelegate ImageReplaceAlpha = call<Image>((o, c) => o.ReplaceAlpha(c.Color(0), c.Float(1)));
            public static readonly FunctionDelegate ImageReplaceColor = call<Image>((o, c) => o.ReplaceColor(c.Color(0), c.Color(1)));
            public static readonly FunctionDelegate ImageRescale = call<Image>((o, c) => o.Rescale(c.Int(0)));
            /// <summary>
            /// Each Rescale overload has its own field because the VM chooses a handler by
            /// signature, and this one reads two ints where ImageRescale reads one.
            /// </summary>
            public static readonly FunctionDelegate ImageRescale2 = call<Image>((o, c) => o.Rescale(c.Int(0), c.Int(1)));
            public static readonly FunctionDelegate ImageResize = call<Image>((o, c) => o.Resize(c.Int(0), c.Int(1)));
            // The one-argument forms move the whole image sideways by count pixels: right when
            // positive, left when negative. The five-argument forms take a ScrollDirection and the
            // rectangle's corners.
            public static readonly FunctionDelegate ImageRollHorizontal = call<Image>((o, c) => o.Roll(c.Int(0) < 0 ? ScrollDirection.Left : ScrollDirection.Right, Math.Abs(c.Int(0))));
            /// <summary>
            /// The cast (ScrollDirection)c.Int(0) never throws in C#. Any int passes through,
            /// including values with no named member. The four ints that follow are read in
            /// signature order, indices 1 to 4.
            /// </summary>
            public static readonly FunctionDelegate ImageRoll = call<Image>((o, c) => o.Roll((ScrollDirection)c.Int(0), c.Int(1), c.Int(2), c.Int(3), c.Int(4)));
            /// <summary>
            /// This uses the same mapping as the one-argument Roll. An argument of -3 gives Left
            /// with a count of 3, 5 gives Right with 5, and 0 gives Right with 0. Math.Abs throws
            /// OverflowException for int.MinValue, so that value fails before Scroll runs.
            /// </summary>
            public static readonly FunctionDelegate ImageScrollHorizontal = call<Image>((o, c) => o.Scroll(c.Int(0) < 0 ? ScrollDirection.Left : ScrollDirection.Right, Math.Abs(c.Int(0))));
            /// <summary>
            /// This mirrors ImageRoll: an unchecked enum cast at index 0 followed by four ints, all
            /// forwarded to Scroll.
            /// </summary>
            public static readonly FunctionDelegate ImageScroll = call<Image>((o, c) => o.Scroll((ScrollDirection)c.Int(0), c.Int(1), c.Int(2), c.Int(3), c.Int(4)));
            public static readonly FunctionDelegate ImageSingleBuffer = call<Image>((o, c) => o.SingleBuffer());
            /// <summary>
            /// Smooth reads its single bool through c.Bool(0).
            /// </summary>
            public static readonly FunctionDelegate ImageSmooth = call<Image>((o, c) => o.Smooth(c.Bool(0)));
            public static readonly FunctionDelegate ImageSwapBuffers = call<Image>((o, c) => o.SwapBuffers());

            // ImageFilter

            public static readonly FunctionDelegate ImageFilterConstructor = call<ImageFilter>((o, c) => o.Constructor(c.Object(0) as Image));
            /// <summary>
            /// The Image comes in through ImageFilterConstructor. The filter handlers from here on
            /// pass only their own parameters to the ImageFilter object o, and the result is read
            /// back through GetImage.
            /// </summary>
            public static readonly FunctionDelegate ImageFilterAdjustHSV = call<ImageFilter>((o, c) => o.AdjustHSV(c.Float(0), c.Float(1), c.Float(2)));
            public static readonly FunctionDelegate ImageFilterAdjustRGB = call<ImageFilter>((o, c) => o.AdjustRGB(c.Float(0), c.Float(1), c.Float(2)));
            public static readonly FunctionDelegate ImageFilterBlur = call<ImageFilter>((o, c) => o.Blur());
            public static readonly FunctionDelegate ImageFilterDilate = call<ImageFilter>((o, c) => o.Dilate());
            public static readonly FunctionDelegate ImageFilterEdgeHorizontal = call<ImageFilter>((o, c) => o.EdgeHorizontal());
            public static readonly FunctionDelegate ImageFilterEdgeVertical = call<ImageFilter>((o, c) => o.EdgeVertical());
            public static readonly FunctionDelegate ImageFilterEmboss = call<ImageFilter>((o, c) => o.Emboss());
            public static readonly FunctionDelegate ImageFilterEqualizeFull = call<ImageFilter>((o, c) => o.EqualizeFull());
            public static readonly FunctionDelegate ImageFilterEqualizeStretch = call<ImageFilter>((o, c) => o.EqualizeStretch());
            public static readonly FunctionDelegate ImageFilterErode = call<ImageFilter>((o, c) => o.Erode());
            /// <summary>
            /// GetImage is the only get handler among the filters, and it returns its value as
            /// LiquidClass.Image.
            /// </summary>
            public static readonly FunctionDelegate ImageFilterGetImage = get<ImageFilter>(LiquidClass.Image, (o, c) => o.GetImage());
            public static readonly FunctionDelegate ImageFilterGrayScale = call<ImageFilter>((o, c) => o.GrayScale());
            public static readonly FunctionDelegate ImageFilterInvert = call<ImageFilter>((o, c) => o.Invert());
            /// <summary>
            /// Kaleidoscope, MakeTileable, MotionBlur and Wood each forward one int read from index
            /// 0.
            /// </summary>
            public static readonly FunctionDelegate ImageFilterKaleidoscope = call<ImageFilter>((o, c) => o.Kaleidoscope(c.Int(0)));
            public static readonly FunctionDelegate ImageFilterLogPolar = call<ImageFilter>((o, c) => o.LogPolar());
            public static readonly FunctionDelegate ImageFilterMakeTileable = call<ImageFilter>((o, c) => o.MakeTileable(c.Int(0)));
            public static readonly FunctionDelegate ImageFilterMedianCut = call<ImageFilter>((o, c) => o.MedianCut());
            public static readonly FunctionDelegate ImageFilterMotionBlur = call<ImageFilter>((o, c) => o.MotionBlur(c.Int(0)));
            public static readonly FunctionDelegate ImageFilterMoveDistort = call<ImageFilter>((o, c) => o.MoveDistort(c.Int(0), c.Int(1)));
            public static readonly FunctionDelegate ImageFilterNoise = call<ImageFilter>((o, c) => o.Noise(c.Int(0), c.Int(1)));
            /// <summary>
            /// Pixels reads a colour at index 0 and an int at index 1, in the order of
            /// "(color,int)".
            /// </summary>
            public static readonly FunctionDelegate ImageFilterPixels = call<ImageFilter>((o, c) => o.Pixels(c.Color(0), c.Int(1)));
            public static readonly FunctionDelegate ImageFilterScaleHSV = call<ImageFilter>((o, c) => o.ScaleHSV(c.Float(0), c.Float(1), c.Float(2)));
            public static readonly FunctionDelegate ImageFilterScaleRGB = call<ImageFilter>((o, c) => o.ScaleRGB(c.Float(0), c.Float(1), c.Float(2)));
            public static readonly FunctionDelegate ImageFilterSculpture = call<ImageFilter>((o, c) => o.Sculpture());
            public static readonly FunctionDelegate ImageFilterSepia = call<ImageFilter>((o, c) => o.Sepia());
            public static readonly FunctionDelegate ImageFilterSharpen = call<ImageFilter>((o, c) => o.Sharpen());
            /// <summary>
            /// SineDistort reads with c.Double because its signature names double. The HSV and RGB
            /// methods use c.Float for "float". The accessor has to follow each signature's type
            /// name.
            /// </summary>
            public static readonly FunctionDelegate ImageFilterSineDistort = call<ImageFilter>((o, c) => o.SineDistort(c.Double(0), c.Double(1), c.Double(2), c.Double(3)));
            public static readonly FunctionDelegate ImageFilterSineRGB = call<ImageFilter>((o, c) => o.SineRGB(c.Float(0), c.Float(1), c.Float(2)));
            public static readonly FunctionDelegate ImageFilterTile = call<ImageFilter>((o, c) => o.Tile());
            /// <summary>
            /// Tunnel forwards one double, and Twirl below forwards two.
            /// </summary>
            public static readonly FunctionDelegate ImageFilterTunnel = call<ImageFilter>((o, c) => o.Tunnel(c.Double(0)));
            public static readonly FunctionDelegate ImageFilterTwirl = call<ImageFilter>((o, c) => o.Twirl(c.Double(0), c.Double(1)));
            public static readonly FunctionDelegate ImageFilterWood = call<ImageFilter>((o, c) => o.Wood(c.Int(0)));

            // Bitmap

            public static readonly FunctionDelegate BitmapConstructor = call<Bitmap>((o, c) => o.Constructor());
            /// <summary>
            /// These five Bitmap constructors reuse the argument layouts of Image's first five but
            /// invoke Constructor on a Bitmap target.
            /// </summary>
            public static readonly FunctionDelegate BitmapConstructor2 = call<Bitmap>((o, c) => o.Constructor(c.Int(0), c.Int(1)));
            public static readonly FunctionDelegate BitmapConstructor3 = call<Bitmap>((o, c) => o.Constructor(c.String(0)));
            public static readonly FunctionDelegate BitmapConstructor4 = call<Bitmap>((o, c) => o.Constructor(c.String(0), c.Int(1)));
            public static readonly FunctionDelegate BitmapConstructor5 = call<Bitmap>((o, c) => o.Constructor(c.String(0), c.Int(1), c.Int(2)));
            /// <summary>
            /// BezierCurve passes eight ints in the order 0 to 7, the same order they appear in its
            /// signature.
            /// </summary>
            public static readonly FunctionDelegate BitmapBezierCurve = call<Bitmap>((o, c) => o.BezierCurve(c.Int(0), c.Int(1), c.Int(2), c.Int(3), c.Int(4), c.Int(5), c.Int(6), c.Int(7)));
            public static readonly FunctionDelegate BitmapBlend = call<Bitmap>((o, c) => o.Blend());
            public static readonly FunctionDelegate BitmapCircle = call<Bitmap>((o, c) => o.Circle(c.Int(0), c.Int(1), c.Int(2)));
            public static readonly FunctionDelegate BitmapCircleFill = call<Bitmap>((o, c) => o.CircleFill(c.Int(0), c.Int(1), c.Int(2)));
            public static readonly FunctionDelegate BitmapClip = call<Bitmap>((o, c) => o.Clip(c.Int(0), c.Int(1), c.Int(2), c.Int(3)));
            /// <summary>
            /// Copy is a get handler with a String result, and it passes the four int arguments to
            /// Copy.
            /// </summary>
            public static readonly FunctionDelegate BitmapCopy = get<Bitmap>(LiquidClass.String, (o, c) => o.Copy(c.Int(0), c.Int(1), c.Int(2), c.Int(3)));
            public static readonly FunctionDelegate BitmapEllipse = call<Bitmap>((o, c) => o.Ellipse(c.Int(0), c.Int(1), c.Int(2), c.Int(3)));
            public static readonly FunctionDelegate BitmapEllipseFill = call<Bitmap>((o, c) => o.EllipseFill(c.Int(0), c.Int(1), c.Int(2), c.Int(3)));
            /// <summary>
            /// Fill is the only Bitmap drawing call here that reads a colour argument. The shape
            /// calls pass only coordinates.
            /// </summary>
            public static readonly FunctionDelegate BitmapFill = call<Bitmap>((o, c) => o.Fill(c.Color(0)));
            public static readonly FunctionDelegate BitmapFloodFill = call<Bitmap>((o, c) => o.FloodFill(c.Int(0), c.Int(1)));
            public static readonly FunctionDelegate BitmapGetFont = get<Bitmap>(LiquidClass.Font, (o, c) => o.Font);
            public static readonly FunctionDelegate BitmapGetHeight = get<Bitmap>(LiquidClass.Int, (o, c) => o.Height);
            public static readonly FunctionDelegate BitmapGetInk = get<Bitmap>(LiquidClass.Color, (o, c) => o.Ink);
            public static readonly FunctionDelegate BitmapGetPixelMask = get<Bitmap>(LiquidClass.Int, (o, c) => o.PixelMask);
            /// <summary>
            /// The PixelOperator enum is exposed to scripts as a plain int. The PixelOperator
            /// setter further down casts an int back to the enum.
            /// </summary>
            public static readonly FunctionDelegate BitmapGetPixelOperator = get<Bitmap>(LiquidClass.Int, (o, c) => (int)o.PixelOperator);
            public static readonly FunctionDelegate BitmapGetSize = get<Bitmap>(LiquidClass.Int, (o, c) => o.Size);
            public static readonly FunctionDelegate BitmapGetTileSet = get<Bitmap>(LiquidClass.TileSet, (o, c) => o.TileSet);
            public static readonly FunctionDelegate BitmapGetWidth = get<Bitmap>(LiquidClass.Int, (o, c) => o.Width);
            public static readonly FunctionDelegate BitmapHLine = call<Bitmap>((o, c) => o.HLine(c.Int(0), c.Int(1), c.Int(2)));
            /// <summary>
            /// The lambda body is an assignment expression, so the call handler sets the Ink
            /// property. GetInk reads the same property back.
            /// </summary>
            public static readonly FunctionDelegate BitmapInk = call<Bitmap>((o, c) => o.Ink = c.Color(0));
            public static readonly FunctionDelegate BitmapLine = call<Bitmap>((o, c) => o.Line(c.Int(0), c.Int(1), c.Int(2), c.Int(3)));
            public static readonly FunctionDelegate BitmapLineStipple = call<Bitmap>((o, c) => o.LineStipple = c.Color(0));
            /// <summary>
            /// Paste reads two ints and then the string at index 2, the form of value that Copy
            /// returns.
            /// </summary>
            public static readonly FunctionDelegate BitmapPaste = call<Bitmap>((o, c) => o.Paste(c.Int(0), c.Int(1), c.String(2)));
            public static readonly FunctionDelegate BitmapPixelMask = call<Bitmap>((o, c) => o.PixelMask = c.Color(0));
            public static readonly FunctionDelegate BitmapPixelOperator = call<Bitmap>((o, c) => o.PixelOperator = (PixelOperator)c.Int(0));
            public static readonly FunctionDelegate BitmapPlot = call<Bitmap>((o, c) => o.Plot(c.Int(0), c.Int(1)));
            /// <summary>
            /// Point is the reading counterpart of Plot and returns a Color through get.
            /// </summary>
            public static readonly FunctionDelegate BitmapPoint = get<Bitmap>(LiquidClass.Color, (o, c) => o.Point(c.Int(0), c.Int(1)));
            public static readonly FunctionDelegate BitmapPrint = call<Bitmap>((o, c) => o.Print(c.Int(0), c.Int(1), c.String(2)));
            /// <summary>
            /// Indices 3 and 4 are cast to HorizontalAlignment and VerticalAlignment. As with the
            /// other enum casts, any int is accepted.
            /// </summary>
            public static readonly FunctionDelegate BitmapPrint2 = call<Bitmap>((o, c) => o.Print(c.Int(0), c.Int(1), c.String(2), (HorizontalAlignment)c.Int(3), (VerticalAlignment)c.Int(4)));
            /// <summary>
            /// Radial mixes types: two ints at indices 0 and 1 and two doubles at indices 2 and 3.
            /// </summary>
            public static readonly FunctionDelegate BitmapRadial = call<Bitmap>((o, c) => o.Radial(c.Int(0), c.Int(1), c.Double(2), c.Double(3)));
            public static readonly FunctionDelegate BitmapRectangle = call<Bitmap>((o, c) => o.Rectangle(c.Int(0), c.Int(1), c.Int(2), c.Int(3)));
            public static readonly FunctionDelegate BitmapRectangleFill = call<Bitmap>((o, c) => o.RectangleFill(c.Int(0), c.Int(1), c.Int(2), c.Int(3)));
            public static readonly FunctionDelegate BitmapReset = call<Bitmap>((o, c) => o.Reset());
            /// <summary>
            /// SetFont and SetTileSet pass null to the setter when the argument is not a Font or a
            /// TileSet.
            /// </summary>
            public static readonly FunctionDelegate BitmapSetFont = call<Bitmap>((o, c) => o.SetFont(c.Object(0) as Font));
            public static readonly FunctionDelegate BitmapSetTileSet = call<Bitmap>((o, c) => o.SetTileSet(c.Object(0) as TileSet));
            public static readonly FunctionDelegate BitmapSmoothLine = call<Bitmap>((o, c) => o.SmoothLine(c.Int(0), c.Int(1), c.Int(2), c.Int(3)));
            public static readonly FunctionDelegate BitmapStampImage = call<Bitmap>((o, c) => o.StampImage(c.Int(0), c.Int(1), c.Object(2) as Image));
            /// <summary>
            /// This overload adds a string at index 3. The other three arguments are read exactly
            /// as in BitmapStampImage.
            /// </summary>
            public static readonly FunctionDelegate BitmapStampImage2 = call<Bitmap>((o, c) => o.StampImage(c.Int(0), c.Int(1), c.Object(2) as Image, c.String(3)));
            public static readonly FunctionDelegate BitmapStampTile = call<Bitmap>((o, c) => o.StampTile(c.Int(0), c.Int(1), c.Int(2)));
            /// <summary>
            /// StampTileMap reads the TileMap at index 2 through an as-cast.
            /// </summary>
            public static readonly FunctionDelegate BitmapStampTileMap = call<Bitmap>((o, c) => o.StampTileMap(c.Int(0), c.Int(1), c.Object(2) as TileMap));
            public static readonly FunctionDelegate BitmapStampTiles = call<Bitmap>((o, c) => o.StampTiles(c.Int(0), c.Int(1), c.String(2)));
            /// <summary>
            /// Triangle and TriangleFill forward six ints in order 0 to 5.
            /// </summary>
            public static readonly FunctionDelegate BitmapTriangle = call<Bitmap>((o, c) => o.Triangle(c.Int(0), c.Int(1), c.Int(2), c.Int(3), c.Int(4), c.Int(5)));
            public static readonly FunctionDelegate BitmapTriangleFill = call<Bitmap>((o, c) => o.TriangleFill(c.Int(0), c.Int(1), c.Int(2), c.Int(3), c.Int(4), c.Int(5)));
            public static readonly FunctionDelegate BitmapVLine = call<Bitmap>((o, c) => o.VLine(c.Int(0), c.Int(1), c.Int(2)));
            public static readonly FunctionDelegate BitmapWrite = call<Bitmap>((o, c) => o.Write());

            // Texture

            public static readonly FunctionDelegate TextureConstructor = call<Texture>((o, c) => o.Constructor());
            /// <summary>
            /// Texture has two constructor handlers: an empty one and this one, which reads a
            /// string at index 0.
            /// </summary>
            public static readonly FunctionDelegate TextureConstructor2 = call<Texture>((o, c) => o.Constructor(c.String(0)));
            /// <summary>
            /// Blobs reads its bool at index 2, after two ints.
            /// </summary>
            public static readonly FunctionDelegate TextureBlobs = call<Texture>((o, c) => o.Blobs(c.Int(0), c.Int(1), c.Bool(2)));
            public static readonly FunctionDelegate TextureCellMachine = call<Texture>((o, c) => o.CellMachine(c.Int(0), c.Int(1)));
            /// <summary>
            /// Checkerboard reads two ints followed by two colours.
            /// </summary>
            public static readonly FunctionDelegate TextureCheckerboard = call<Texture>((o, c) => o.Checkerboard(c.Int(0), c.Int(1), c.Color(2), c.Color(3)));
            /// <summary>
            /// Mandelbrot forwards four doubles in signature order.
            /// </summary>
            public static readonly FunctionDelegate TextureMandelbrot = call<Texture>((o, c) => o.Mandelbrot(c.Double(0), c.Double(1), c.Double(2), c.Double(3)));
            public static readonly FunctionDelegate TextureParticle = call<Texture>((o, c) => o.Particle(c.Double(0)));
            /// <summary>
            /// PerlinNoise reads five ints at indices 0 to 4 and a bool at index 5.
            /// </summary>
            public static readonly FunctionDelegate TexturePerlinNoise = call<Texture>((o, c) => o.PerlinNoise(c.Int(0), c.Int(1), c.Int(2), c.Int(3), c.Int(4), c.Bool(5)));
            public static readonly FunctionDelegate TextureSinePlasma = call<Texture>((o, c) => o.SinePlasma(c.Double(0), c.Double(1), c.Double(2)));
            /// <summary>
            /// SubPlasma reads three ints and then a bool at index 3.
            /// </summary>
            public static readonly FunctionDelegate TextureSubPlasma = call<Texture>((o, c) => o.SubPlasma(c.Int(0), c.Int(1), c.Int(2), c.Bool(3)));
        }
    }
}
