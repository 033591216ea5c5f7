/*
 * Adapts GL registrations to bodies over a plain object array. The Action overloads wrap a body so
 * it yields null, and data turns a signature such as "(int,float)" into a delegate that fills the
 * array from the call, records the calling process in caller, runs the body and unwraps an LValue.
 * GLContext makes all drawing contexts share one static lock and routes primitives to its owner by
 * type. RenderHelper routes 2D shapes to a DisplayList owner, or else to an Ortho.
 */
global using LColor = System.UInt32;
global using ContextCap = OpenTK.Graphics.OpenGL.EnableCap;

using System;
using OpenTK.Graphics.OpenGL;
using BrivoZo.Liquid;
using BrivoZo.Sprockets;

namespace BrivoZo.Exec
{
    /// <summary>
    /// The GL registrations (Ortho, Perspective, DisplayList, DisplayList3D, Entity, Framebuffer,
    /// Shader) are written as bodies over data: a method's object is data[0] and its arguments
    /// follow (a function's start at data[0]), each read by its signature (int, bool, float,
    /// double, string, color as a uint, an object as itself); what a body returns is pushed by the
    /// return class.
    /// </summary>
    public partial class StandardLibrary
    {
        /// <summary>
        /// The process whose program made the current GL, TileSet, TileMap or TextMap call: it owns
        /// the objects the call makes.
        /// </summary>
        private Liquid.Process caller;

        private void addMethod(LiquidClass liquidClass, string name, string parameters, LiquidClass returnClass, LiquidClass returnSubclass, Action<object[]> body)
        {
            // Wraps the Action so it returns null and reuses the Func path; isMethod true puts the
            // receiver in data[0], so a body for "(int)" reads its argument from data[1].
            addMethod(liquidClass, name, parameters, returnClass, returnSubclass, data(parameters, returnClass, true, d => { body(d); return null; }));
        }

        private void addMethod(LiquidClass liquidClass, string name, string parameters, LiquidClass returnClass, LiquidClass returnSubclass, Func<object[], object> body)
        {
            addMethod(liquidClass, name, parameters, returnClass, returnSubclass, data(parameters, returnClass, true, body));
        }

        /// <summary>
        /// Same wrapping as the Action addMethod, registered through addVirtualMethod with the
        /// receiver again in data[0].
        /// </summary>
        private void addVirtualMethod(LiquidClass liquidClass, string name, string parameters, LiquidClass returnClass, LiquidClass returnSubclass, Action<object[]> body)
        {
            addVirtualMethod(liquidClass, name, parameters, returnClass, returnSubclass, data(parameters, returnClass, true, d => { body(d); return null; }));
        }

        private void addFunction(LiquidClass liquidClass, string name, string parameters, LiquidClass returnClass, LiquidClass returnSubclass, Func<object[], object> body)
        {
            // isMethod is false, so no receiver is stored and the first argument lands in data[0].
            addFunction(liquidClass, name, parameters, returnClass, returnSubclass, data(parameters, returnClass, false, body));
        }

        private FunctionDelegate data(string parameters, LiquidClass returnClass, bool isMethod, Func<object[], object> body)
        {
            // Parsed once at registration: "(int,float)" loses its parentheses and splits into
            // "int" and "float", while "()" leaves an empty string that RemoveEmptyEntries drops.
            // Names match exactly, so one with a space beside it falls to the object case.
            string[] types = parameters.Trim('(', ')').Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            // 1 for methods, whose slot 0 is the receiver; 0 for functions.
            int first = isMethod ? 1 : 0;

            // The lambda runs on every script call and captures types, first and isMethod from
            // registration.
            return native(returnClass, call =>
            {
                // A fresh array per call: a method declared "(int,float)" gets three slots
                // (receiver, int and float), and a function declared "()" gets none.
                var data = new object[first + types.Length];
                if (isMethod)
                    data[0] = call.This;
                // Argument i goes to slot first + i, so a method's call.Int(0) lands in data[1].
                for (int i = 0; i < types.Length; i++)
                {
                    switch (types[i])
                    {
                        case "int": data[first + i] = call.Int(i); break;
                        case "bool": data[first + i] = call.Bool(i); break;
                        case "float": data[first + i] = call.Float(i); break;
                        case "double": data[first + i] = call.Double(i); break;
                        case "string": data[first + i] = call.String(i); break;
                        case "color": data[first + i] = call.Color(i); break;
                        // Any other name, such as Image or Shader, is read as an object for the
                        // body to cast.
                        default: data[first + i] = call.Object(i); break;
                    }
                }
                // Set before the body runs so objects it makes go to this process; the field is
                // shared and keeps the last caller after the call.
                caller = call.Process;
                object result = body(data);
                // An LValue yields its Value; anything else, including null from wrapped Action
                // bodies, is returned as it is.
                return result is LValue value ? value.Value : result;
            });
        }

        /// <summary>
        /// Runs the routine an Entity's Update stands for with the call's delta time.
        /// </summary>
        private static void Evaluate(Action<int> routine, object[] data)
        {
            // data[1] is the first argument after the receiver; the unboxing cast needs a boxed
            // int there, so the first parameter must be declared "int".
            routine((int)data[1]);
        }
    }

    /// <summary>
    /// A script value a GL body returns: the adapter pushes its Value.
    /// </summary>
    public class LValue
    {
        public readonly object Value;

        public LValue(object value)
        {
            Value = value;
        }
    }

    /// <summary>
    /// LInt and LString restrict what is wrapped; data returns the Value unwrapped.
    /// </summary>
    public class LInt : LValue
    {
        public LInt(int value) : base(value) { }
    }

    public class LString : LValue
    {
        public LString(string value) : base(value) { }
    }

    /// <summary>
    /// Not an LValue: the bool comes back unchanged, and data returns it as it is.
    /// </summary>
    public static class LBool
    {
        public static bool From(bool value)
        {
            return value;
        }
    }

    /// <summary>
    /// The render context a GL object draws through. WaitUnlock takes the drawing lock and binds
    /// the owner's framebuffer, SignalUnlock gives the lock back; the state calls act on what is
    /// bound; the primitives go to the owner: Perspective draws them, the display lists record them.
    /// </summary>
    public class GLContext
    {
        /// <summary>
        /// Static, so one lock serializes drawing across every GLContext; Monitor is reentrant, so
        /// a thread may take it again, but each Enter needs its own Exit.
        /// </summary>
        private static readonly object drawing = new object();

        private readonly Liquid.Object owner;
        /// <summary>
        /// May be null, in which case WaitUnlock only takes the lock.
        /// </summary>
        private readonly Action bind;

        public Liquid.Object Owner => owner;

        public GLContext(Liquid.Object owner, Action bind = null)
        {
            this.owner = owner;
            this.bind = bind;
        }

        /// <summary>
        /// Binds only after taking the lock, so one context's binding cannot interleave with
        /// another's drawing; blocks until the lock is free.
        /// </summary>
        public void WaitUnlock()
        {
            System.Threading.Monitor.Enter(drawing);
            bind?.Invoke();
        }

        public void SignalUnlock(bool signal)
        {
            // Monitor.Exit throws SynchronizationLockException unless this thread holds the lock,
            // so it must pair with WaitUnlock on the same thread.
            System.Threading.Monitor.Exit(drawing);
        }

        /// <summary>
        /// These touch GL state directly, on whichever framebuffer the last bind left bound.
        /// </summary>
        public void Enable(ContextCap cap) => GL.Enable(cap);
        public void Disable(ContextCap cap) => GL.Disable(cap);
        public void BlendFunc(BlendingFactorSrc source, BlendingFactorDest destination) => GL.BlendFunc(source, destination);
        public void DepthFunc(DepthFunction function) => Graphics.DepthFunc(function);
        public void LineWidth(float width) => Graphics.LineWidth(width);
        public void PointSize(float size) => Graphics.PointSize(size);
        public void LoadIdentity() => Graphics.LoadIdentity();
        public void PushMatrix() => Graphics.PushMatrix();
        public void PopMatrix() => Graphics.PopMatrix();
        public void Rotate(float angle, float x, float y, float z) => GL.Rotate(angle, x, y, z);
        public void Rotate(float x, float y, float z) => Graphics.Rotate(x, y, z);
        public void Scale(float x, float y, float z) => Graphics.Scale(x, y, z);
        public void Translate(float x, float y, float z) => Graphics.Translate(x, y, z);
        /// <summary>
        /// There is no DisplayList3D branch here, so an owner that is not a Perspective makes the
        /// cast throw InvalidCastException.
        /// </summary>
        public void Normal(double x, double y, double z) => ((Liquid.Perspective)owner).Normal(x, y, z);

        public void Begin(BeginMode mode)
        {
            // A DisplayList3D records the primitive and any other owner is cast to Perspective;
            // BeginMode converts to PrimitiveType by value, and a 2D DisplayList or Ortho owner
            // fails the cast.
            if (owner is DisplayList3D list) list.Begin((PrimitiveType)mode); else ((Liquid.Perspective)owner).Begin((PrimitiveType)mode);
        }

        public void End()
        {
            if (owner is DisplayList3D list) list.End(); else ((Liquid.Perspective)owner).End();
        }

        public void Color(uint color)
        {
            // A 2D DisplayList only stores the color as its Ink; a DisplayList3D records it, and a
            // Perspective takes it.
            if (owner is DisplayList list2D) list2D.Ink = color;
            else if (owner is DisplayList3D list) list.Color(color); else ((Liquid.Perspective)owner).Color(color);
        }

        public void Color(float r, float g, float b, float a = 1f)
        {
            // Unlike the uint overload, this has no 2D DisplayList branch, so such an owner fails
            // the Perspective cast.
            if (owner is DisplayList3D list) list.Color(r, g, b, a); else ((Liquid.Perspective)owner).Color(r, g, b, a);
        }

        public void TexCoord(float u, float v)
        {
            if (owner is DisplayList3D list) list.TexCoord(u, v); else ((Liquid.Perspective)owner).TexCoord(u, v);
        }

        public void Vertex(float x, float y, float z)
        {
            if (owner is DisplayList3D list) list.Vertex(x, y, z); else ((Liquid.Perspective)owner).Vertex(x, y, z);
        }
    }

    /// <summary>
    /// The shapes, text and images the Ortho and DisplayList registrations draw through a context:
    /// an Ortho draws them on its framebuffer, a DisplayList records them.
    /// </summary>
    public static class RenderHelper
    {
        private static DisplayList list(GLContext c) => c.Owner as DisplayList;
        private static Liquid.Ortho ortho(GLContext c) => c.Owner as Liquid.Ortho;

        public static void plot(GLContext c, int x, int y)
        {
            // Each helper tries the DisplayList first and falls back to Ortho; an owner that is
            // neither leaves ortho(c) null, and the call throws NullReferenceException.
            if (list(c) != null) list(c).Plot(x, y); else ortho(c).Plot(x, y);
        }

        public static void line(GLContext c, int x1, int y1, int x2, int y2)
        {
            if (list(c) != null) list(c).Line(x1, y1, x2, y2); else ortho(c).Line(x1, y1, x2, y2);
        }

        public static void tri(GLContext c, int x1, int y1, int x2, int y2, int x3, int y3)
        {
            if (list(c) != null) list(c).Triangle(x1, y1, x2, y2, x3, y3); else ortho(c).Triangle(x1, y1, x2, y2, x3, y3);
        }

        public static void tri_fill(GLContext c, int x1, int y1, int x2, int y2, int x3, int y3)
        {
            if (list(c) != null) list(c).TriangleFill(x1, y1, x2, y2, x3, y3); else ortho(c).TriangleFill(x1, y1, x2, y2, x3, y3);
        }

        public static void rect(GLContext c, int x1, int y1, int x2, int y2)
        {
            if (list(c) != null) list(c).Rectangle(x1, y1, x2, y2); else ortho(c).Rectangle(x1, y1, x2, y2);
        }

        public static void rect_fill(GLContext c, int x1, int y1, int x2, int y2)
        {
            if (list(c) != null) list(c).RectangleFill(x1, y1, x2, y2); else ortho(c).RectangleFill(x1, y1, x2, y2);
        }

        public static void circle(GLContext c, int cx, int cy, int radius)
        {
            if (list(c) != null) list(c).Circle(cx, cy, radius); else ortho(c).Circle(cx, cy, radius);
        }

        public static void circle_fill(GLContext c, int cx, int cy, int radius)
        {
            if (list(c) != null) list(c).CircleFill(cx, cy, radius); else ortho(c).CircleFill(cx, cy, radius);
        }

        public static void ellipse(GLContext c, int cx, int cy, int xRadius, int yRadius)
        {
            if (list(c) != null) list(c).Ellipse(cx, cy, xRadius, yRadius); else ortho(c).Ellipse(cx, cy, xRadius, yRadius);
        }

        public static void ellipse_fill(GLContext c, int cx, int cy, int xRadius, int yRadius)
        {
            if (list(c) != null) list(c).EllipseFill(cx, cy, xRadius, yRadius); else ortho(c).EllipseFill(cx, cy, xRadius, yRadius);
        }

        public static void bezier_curve(GLContext c, int x0, int y0, int x1, int y1, int x2, int y2, int x3, int y3)
        {
            if (list(c) != null) list(c).BezierCurve(x0, y0, x1, y1, x2, y2, x3, y3); else ortho(c).BezierCurve(x0, y0, x1, y1, x2, y2, x3, y3);
        }

        public static void stamp(GLContext c, int x, int y, Image image)
        {
            if (list(c) != null) list(c).Stamp(x, y, image); else ortho(c).Stamp(x, y, image);
        }

        public static void print(GLContext c, Font font, int x, int y, string text, int hAlign = (int)HorizontalAlignment.Left, int vAlign = (int)VerticalAlignment.Top)
        {
            // The int alignments are cast to the enums unchecked and default to Left and Top; the
            // font is set on the target just before Print.
            if (list(c) != null) { list(c).SetFont(font); list(c).Print(x, y, text, (HorizontalAlignment)hAlign, (VerticalAlignment)vAlign); }
            else { ortho(c).SetFont(font); ortho(c).Print(x, y, text, (HorizontalAlignment)hAlign, (VerticalAlignment)vAlign); }
        }

        public static void tile(GLContext c, TileSet tileSet, int x, int y, int tile)
        {
            // As with print, the tile set goes to the target just before the tile is drawn.
            if (list(c) != null) { list(c).SetTileSet(tileSet); list(c).Tile(x, y, tile); }
            else { ortho(c).SetTileSet(tileSet); ortho(c).Tile(x, y, tile); }
        }

        public static void tiles(GLContext c, TileSet tileSet, int x, int y, string text)
        {
            if (list(c) != null) { list(c).SetTileSet(tileSet); list(c).Tiles(x, y, text); }
            else { ortho(c).SetTileSet(tileSet); ortho(c).Tiles(x, y, text); }
        }

        /// <summary>
        /// Rounded rectangles, scissor and source reach only an Ortho; a DisplayList owner leaves
        /// ortho(c) null, and these calls throw.
        /// </summary>
        public static void rect_rounded(GLContext c, int x1, int y1, int x2, int y2, int radius) => ortho(c).RoundedRectangle(x1, y1, x2, y2, radius);
        public static void rect_rounded_fill(GLContext c, int x1, int y1, int x2, int y2, int radius) => ortho(c).RoundedRectangleFill(x1, y1, x2, y2, radius);
        public static void scissor(GLContext c, int x1, int y1, int x2, int y2) => ortho(c).Scissor(x1, y1, x2, y2);

        /// <summary>
        /// Shapes drawn next are picked as region; with a rectangle, that rectangle is an invisible
        /// hit area of the region (as a Control links its regions).
        /// </summary>
        public static void source(GLContext c, int region) => ortho(c).DepthRegion(region);

        public static void source(GLContext c, int region, int x1, int y1, int x2, int y2)
        {
            // DepthRegion comes first so the ghost rectangle drawn next belongs to that region.
            ortho(c).DepthRegion(region);
            ortho(c).GhostRectangle(x1, y1, x2, y2);
        }
    }
}
