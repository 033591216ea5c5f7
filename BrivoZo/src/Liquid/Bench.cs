/*
 * Sets up the Bench app with a fixed menu bar, a solid grey background, the beep turned off, a
 * close prompt and an about box. It then builds a Launch button with a large font in init. Clicks
 * from that button call Launch on the sandbox root. Shutdown returns the font and button to the
 * object pool before base shutdown runs.
 */
using BrivoZo.Exec;
using BrivoZo.Sprockets;
using OpenTK;
using System;

namespace BrivoZo.Liquid
{
    public class Bench : App
    {
        /// <summary>
        /// Loaded at size 60 from the assets fonts folder in init and held by this app until
        /// shutdown frees it.
        /// </summary>
        protected Font font;
        protected Button launchButton;
        public Bench(BrivoZo.Exec.Sandbox sandbox, int id) : base(sandbox, id)
        {
        }

        public override string Inspect()
        {
            return "Bench";
        }

        /// <summary>
        /// init is called only after the base Constructor and the settings above have run.
        /// </summary>
        public void Constructor(string arguments)
        {
            base.Constructor(arguments);

            menuBar.Draggable = false;

            Background(0xff808080);
            beep = false;

            closeCaption = "Are you sure you want to close this Sandbox?";

            AboutBox(name, "Copyright 2023 by Sam Carter", "All Rights Reserved Worldwide");
            init();
        }

        protected override void setLiquidClass()
        {
            name = "Bench";
        }

        void init()
        {
            int screenWidth;
            int screenHeight;

            screenWidth = screen.BackingStore.Width;
            screenHeight = screen.BackingStore.Height;

            font = sandbox.ObjectFactory.NewFont(Program.AssetsPath + @"Fonts\BrandonGrotesque-Bold.otf", 60, thisId);

            launchButton = sandbox.ObjectFactory.NewButton(240, 80, "Launch", thisId);
            launchButton.Show();
            launchButton.Move(screenWidth - 170, screenHeight - 80);
            launchButton.SetFont(font);
            launchButton.SetCaption("Launch");
        }

        /// <summary>
        /// Every "clicked" message addressed to this app is consumed here, even when it comes from
        /// a control other than launchButton. All other messages fall through to the base handler.
        /// </summary>
        protected override void messageHandler(Message message)
        {
            if (message.To == this)
            {
                if (message.Type == "clicked")
                {
                    if (message.From == launchButton)
                    {
                        sandbox.Root.Launch();
                    }
                    return;
                }
            }

            base.messageHandler(message);
        }

        protected override void shutdown()
        {
            // Each pooled object is freed and its field nulled before base shutdown runs.
            sandbox.ObjectPool.Free(font);
            font = null;

            sandbox.ObjectPool.Free(launchButton);
            launchButton = null;

            base.shutdown();
        }
    }
}
