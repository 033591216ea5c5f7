/*
 * Represents a 3D scene element whose position, scale, rotation and tint are named attributes,
 * either set at once or moved through attribute transitions. Show and Hide register the element
 * with sandbox.ObjectTrees. A change of priority or z-position while visible hides and re-shows it
 * so the trees receive the new value. VRender pushes a transform and combined tint in preRender,
 * draws through the class's script Render method or the virtual render, draws the children, then
 * restores state in postRender. CompareTo orders elements by ascending z-position.
 */
using System;
using BrivoZo.Exec;
using BrivoZo.Sprockets;

namespace BrivoZo.Liquid
{
    public class GraphicElement3D : Element, IComparable<GraphicElement3D>
    {
        /// <summary>
        /// Mirrors whether the element is registered with ObjectTrees; Show and Hide only act when
        /// this changes.
        /// </summary>
        protected bool isVisible;

        /// <summary>
        /// process.Clock value at the start of the latest VRender.
        /// </summary>
        protected long lastRender;

        protected int priority;

        /// <summary>
        /// The inherited global tint saved by preRender and restored by postRender.
        /// </summary>
        protected uint globalTint;

        /// <summary>
        /// The z-position attribute object, cached so eventHandler can recognise its change events.
        /// </summary>
        protected Attribute zPosition;

        public bool IsVisible { get { return isVisible; } }

        public int Priority
        {
            get { return priority; }
            // Hiding before the change and showing after it makes ObjectTrees register the element
            // again with the new priority.
            set { if (priority != value) { bool wasVisible = isVisible; if (wasVisible) Hide(); priority = value; if (wasVisible) Show(); } }
        }

        public GraphicElement3D(Sandbox sandbox, int id) : base(sandbox, id) { }

        public override string Inspect()
        {
            return "GraphicElement3D";
        }

        public void Constructor()
        {
            base.Constructor();

            isVisible = false;

            priority = 0;

            SetAttribute("x-position", 0d);
            SetAttribute("y-position", 0d);
            SetAttribute("z-position", 0d);

            SetAttribute("x-scale", 1d);
            SetAttribute("y-scale", 1d);
            SetAttribute("z-scale", 1d);

            SetAttribute("x-rotate", 0d);
            SetAttribute("y-rotate", 0d);
            SetAttribute("z-rotate", 0d);

            // All bits set.
            SetAttribute("tint", uint.MaxValue);

            zPosition = GetAttribute("z-position");
            SubscribeEvent(zPosition, "attributeChanged");
        }

        /// <summary>
        /// Ascending z-position: z 1 against z 2 gives -1. A null other sorts before this element.
        /// </summary>
        public int CompareTo(GraphicElement3D other)
        {
            GraphicElement3D x = this;
            GraphicElement3D y = other;

            if (x == null && y == null) return 0;
            else if (x == null) return -1;
            else if (y == null) return 1;

            float xValue = x.GetAttribute("z-position").CastToFloat();
            float yValue = y.GetAttribute("z-position").CastToFloat();

            if (xValue < yValue) return -1;
            else if (xValue > yValue) return 1;
            else return 0;
        }

        public void Alpha(float alpha)
        {
            // Only the alpha of the current tint changes; the color channels are kept.
            uint tint = GetAttribute("tint").CastToColor();
            tint = Color.WithAlpha(tint, alpha);
            SetAttribute("tint", tint);
        }

        public void AlphaTo(float alpha, int duration)
        {
            uint tint = GetAttribute("tint").CastToColor();
            tint = Color.WithAlpha(tint, alpha);
            SetAttributeTransition("tint", tint, duration);
        }

        public void Center()
        {
            SetAttribute("x-position", 0d);
            SetAttribute("y-position", 0d);
            SetAttribute("z-position", 0d);
        }

        public void Hide()
        {
            if (isVisible)
            {
                isVisible = false;
                sandbox.ObjectTrees.Hide(this);
            }
        }

        public void Move(double xPosition, double yPosition, double zPosition)
        {
            SetAttribute("x-position", xPosition);
            SetAttribute("y-position", yPosition);
            SetAttribute("z-position", zPosition);
        }

        public void MoveTo(double xPosition, double yPosition, double zPosition, int duration)
        {
            SetAttributeTransition("x-position", xPosition, duration);
            SetAttributeTransition("y-position", yPosition, duration);
            SetAttributeTransition("z-position", zPosition, duration);
        }

        public void MoveRelative(double xStep, double yStep, double zStep)
        {
            // Reads the current attribute values and adds the steps, so repeated calls add up.
            double x = GetAttribute("x-position").CastToDouble();
            double y = GetAttribute("y-position").CastToDouble();
            double z = GetAttribute("z-position").CastToDouble();

            double x2 = x + xStep;
            double y2 = y + yStep;
            double z2 = z + zStep;

            SetAttribute("x-position", x2);
            SetAttribute("y-position", y2);
            SetAttribute("z-position", z2);
        }

        public void Rotate(double xRotation, double yRotation, double zRotation)
        {
            SetAttribute("x-rotate", xRotation);
            SetAttribute("y-rotate", yRotation);
            SetAttribute("z-rotate", zRotation);
        }

        public void RotateTo(double xRotation, double yRotation, double zRotation, int speed)
        {
            SetAttributeTransition("x-rotate", xRotation, speed);
            SetAttributeTransition("y-rotate", yRotation, speed);
            SetAttributeTransition("z-rotate", zRotation, speed);
        }

        public void Scale(double xScale, double yScale, double zScale)
        {
            SetAttribute("x-scale", xScale);
            SetAttribute("y-scale", yScale);
            SetAttribute("z-scale", zScale);
        }

        public void ScaleTo(double xScale, double yScale, double zScale, int speed)
        {
            SetAttributeTransition("x-scale", xScale, speed);
            SetAttributeTransition("y-scale", yScale, speed);
            SetAttributeTransition("z-scale", zScale, speed);
        }

        public void Show()
        {
            if (!isVisible)
            {
                isVisible = true;
                sandbox.ObjectTrees.Show(this);
            }
        }

        public void Tint(uint color)
        {
            SetAttribute("tint", color);
        }

        public void TintTo(uint color, int speed)
        {
            SetAttributeTransition("tint", color, speed);
        }

        /// <summary>
        /// Runs preRender, then either the class's script Render method or the C# render, then
        /// children, then postRender, so every push has its pop. A Render of -1 means the class
        /// defines none. Before gl's id goes into VM slot 1 a pool reference is taken, and the id
        /// left in slot 1 after the run is freed. A crashed process gets an error report, and
        /// children are still rendered.
        /// </summary>
        public void VRender(LiquidClass liquidClass, Perspective gl)
        {
            long time = process.Clock;

            lastRender = time;

            preRender(gl);

            int method = sandbox.ClassPool[liquidClass].Render;

            if (method != -1)
            {
                sandbox.ObjectPool.Copy(gl);
                sandbox.VirtualMachine.Poke(1, gl.ThisId);
                sandbox.VirtualMachine.Run(thisId, method, 1);
                int value = sandbox.VirtualMachine.Peek(1);
                sandbox.ObjectPool.Free(value);
                if (process.PCB.State == ProcessState.Crashed) process.CreateErrorReport();
            }
            else render(gl);

            renderChildren(gl);

            postRender(gl);
        }

        protected override void eventHandler(Event evt)
        {
            base.eventHandler(evt);

            // A z-position change while visible re-registers the element with ObjectTrees.
            if (evt.From == zPosition && evt.Type == "attributeChanged" && isVisible)
            {
                Hide();
                Show();
            }
        }

        protected virtual void preRender(Perspective gl)
        {
            double xPosition = GetAttribute("x-position").CastToDouble();
            double yPosition = GetAttribute("y-position").CastToDouble();
            double zPosition = GetAttribute("z-position").CastToDouble();

            double xScale = GetAttribute("x-scale").CastToDouble();
            double yScale = GetAttribute("y-scale").CastToDouble();
            double zScale = GetAttribute("z-scale").CastToDouble();

            double xRotate = GetAttribute("x-rotate").CastToDouble();
            double yRotate = GetAttribute("y-rotate").CastToDouble();
            double zRotate = GetAttribute("z-rotate").CastToDouble();

            uint tint = GetAttribute("tint").CastToColor();

            // The inherited tint is saved before the element's tint is mixed in, so postRender can
            // restore it for siblings.
            globalTint = gl.GlobalTint;

            gl.PushMatrix();

            gl.GlobalTint = gl.MixColors(tint, globalTint);

            // Translate, then rotate, then scale; each step is skipped when it leaves the
            // transform unchanged.
            if (xPosition != 0d || yPosition != 0d || zPosition != 0d)
            {
                gl.Translate(xPosition, yPosition, zPosition);
            }

            if (xRotate != 0d || yRotate != 0d || zRotate != 0d)
            {
                gl.Rotate(xRotate, yRotate, zRotate);
            }

            if (xScale != 1d || yScale != 1d || zScale != 1d)
            {
                gl.Scale(xScale, yScale, zScale);
            }
        }

        /// <summary>
        /// Draws nothing by default; subclasses draw here between preRender and postRender.
        /// </summary>
        protected virtual void render(Perspective gl) { }

        protected virtual void renderChildren(Perspective gl)
        {
            sandbox.ObjectTrees.RenderChildren(thisId, gl);
        }

        protected virtual void postRender(Perspective gl)
        {
            // A texture the render step left bound is unbound before the matrix is popped.
            if (gl.IsTextureMapped) gl.UnbindTexture();

            gl.PopMatrix();
            gl.GlobalTint = globalTint;
        }

        protected override void dispose()
        {
            // Hiding first removes the element from ObjectTrees before base disposal.
            Hide();

            base.dispose();
        }

        protected override void shutdown()
        {
            zPosition = null;

            base.shutdown();
        }
    }
}
