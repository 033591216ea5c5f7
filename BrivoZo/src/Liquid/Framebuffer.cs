/*
 * Defines three framebuffers that each pair a render target with an Ortho and a Perspective made
 * for it. Framebuffer owns a GLFramebuffer of a given size, DefaultFramebuffer has none and
 * reports the game window's size, and SandboxFramebuffer is window-sized with a position that can
 * be set directly or moved over time through interrupts. The window messages listed in
 * messageHandler are echoed when addressed to the framebuffer and not passed to the base handler.
 * dispose frees the GL object, and shutdown frees the Ortho and Perspective.
 */
using System;
using BrivoZo.Exec;
using static BrivoZo.Sprockets.Graphics;

namespace BrivoZo.Liquid
{
    public class DefaultFramebuffer : Framebuffer
    {
        public DefaultFramebuffer(Sandbox sandbox, int id) : base(sandbox, id) { }

        public override string Inspect()
        {
            return "DefaultFramebuffer (Resolution: " + Width + "x" + Height + ")";
        }

        /// <summary>
        /// Calls the parameterless base Constructor rather than the sized one, so no GL framebuffer
        /// exists and Ortho and Perspective are built with null.
        /// </summary>
        public void Constructor()
        {
            base.Constructor();

            glFramebuffer = null;

            ortho = sandbox.ObjectFactory.NewOrtho(glFramebuffer, thisId);
            perspective = sandbox.ObjectFactory.NewPerspective(glFramebuffer, thisId);
        }
    }

    public class Framebuffer : Object
    {
        protected GLFramebuffer glFramebuffer;

        protected Ortho ortho;
        protected Perspective perspective;

        public GLFramebuffer GLFramebuffer { get { return glFramebuffer; } }

        /// <summary>
        /// A null glFramebuffer means the window size is read on every access, so a
        /// DefaultFramebuffer follows window resizes.
        /// </summary>
        public int Width { get { return glFramebuffer == null ? Program.GameWindow.Width : glFramebuffer.Width; } }
        public int Height { get { return glFramebuffer == null ? Program.GameWindow.Height : glFramebuffer.Height; } }

        public Ortho Ortho { get { return ortho; } }
        public Perspective Perspective { get { return perspective; } }

        public Framebuffer(Sandbox sandbox, int id) : base(sandbox, id) { }

        public override string Inspect()
        {
            return "Framebuffer (Resolution: " + Width + "x" + Height + ")";
        }

        /// <summary>
        /// Ortho and Perspective are created here and freed in shutdown.
        /// </summary>
        public void Constructor(int width, int height)
        {
            Constructor();

            glFramebuffer = new GLFramebuffer(width, height, false);

            ortho = sandbox.ObjectFactory.NewOrtho(glFramebuffer, thisId);
            perspective = sandbox.ObjectFactory.NewPerspective(glFramebuffer, thisId);
        }

        protected override void messageHandler(Message message)
        {
            // Only messages addressed to this object are echoed; all other messages go to the base
            // handler.
            if (message.To == this)
            {
                switch (message.Type)
                {
                    case "dragDown":
                    case "dragUp":
                    case "flipToBack":
                    case "flipToFront":
                    case "toggleFullScreen":
                        EchoMessage(message.Type, "");
                        return;
                }
            }

            base.messageHandler(message);
        }

        protected override void dispose()
        {
            if (glFramebuffer != null) glFramebuffer.Free();

            base.dispose();
        }

        protected override void shutdown()
        {
            glFramebuffer = null;

            // Frees the pool references held for Ortho and Perspective.
            sandbox.ObjectPool.Free(ortho);
            ortho = null;

            sandbox.ObjectPool.Free(perspective);
            perspective = null;

            base.shutdown();
        }
    }

    public class SandboxFramebuffer : Framebuffer
    {
        /// <summary>
        /// Current position; starts at the window centre and is changed by Move or animated by
        /// MoveTo.
        /// </summary>
        protected int xPosition;
        protected int yPosition;

        protected int beginXPosition;
        protected int beginYPosition;

        protected int endXPosition;
        protected int endYPosition;

        protected long startTime;

        protected int duration;

        public int XPosition { get { return xPosition; } }
        public int YPosition { get { return yPosition; } }

        public SandboxFramebuffer(Sandbox sandbox, int id) : base(sandbox, id) { }

        public override string Inspect()
        {
            return "SandboxFramebuffer (Resolution: " + Width + "x" + Height + ")";
        }

        /// <summary>
        /// Sized to the window at construction and centred: 1280x720 gives 640, 360.
        /// </summary>
        public void Constructor()
        {
            int width = Program.GameWindow.Width;
            int height = Program.GameWindow.Height;

            Constructor(width, height);

            xPosition = width / 2;
            yPosition = height / 2;
        }

        public void Move(int xPosition, int yPosition)
        {
            this.xPosition = xPosition;
            this.yPosition = yPosition;
        }

        /// <summary>
        /// The start point is the current position and the start time is Program.Exec.Time. The
        /// duration is stored times 1000 and compared with elapsed Exec time in interrupt.
        /// </summary>
        public void MoveTo(int xPosition, int yPosition, int duration)
        {
            beginXPosition = this.xPosition;
            beginYPosition = this.yPosition;

            endXPosition = xPosition;
            endYPosition = yPosition;

            startTime = Program.Exec.Time;
            this.duration = duration * 1000;

            EnableInterrupts();
        }

        /// <summary>
        /// Linear interpolation between the begin and end points. Halfway from 0 to 100 gives 50.
        /// step is clamped to 1, so the final call lands exactly on the end point (end * 1 + begin
        /// * 0), which turns interrupts off.
        /// </summary>
        protected override void interrupt(int deltaTime)
        {
            base.interrupt(deltaTime);

            double step = (Program.Exec.Time - startTime) / (double)duration;
            step = Util.Clamp(step, 0, 1);

            double mstep = 1d - step;

            xPosition = (int)(endXPosition * step + beginXPosition * mstep);
            yPosition = (int)(endYPosition * step + beginYPosition * mstep);

            if (xPosition == endXPosition && yPosition == endYPosition) DisableInterrupts();
        }
    }
}
