/*
 * Sets up the Workbench app with a fixed menu bar, a JPEG wallpaper from the assets folder and the
 * beep turned on. It adds a close prompt warning that all sandboxes will close, an about box and a
 * Launch button built in init. The message handler calls Launch on the sandbox root when that
 * button is clicked. It also runs a two-step logo fade: fadeOutLogo starts the fade and queues a
 * delayed hideLogo message to this app.
 */
using BrivoZo.Exec;
using BrivoZo.Sprockets;
using NAudio.Utils;
using OpenTK;
using System;

namespace BrivoZo.Liquid
{
    public class Workbench : App
    {
        /// <summary>
        /// Logo sprite read by the fadeOutLogo and hideLogo handlers and freed at shutdown.
        /// </summary>
        protected Sprite sprite;
        protected Font font;
        protected Button launchButton;

        public Workbench(BrivoZo.Exec.Sandbox sandbox, int id) : base(sandbox, id)
        {
        }


        public override string Inspect()
        {
            return "Workbench";
        }

        public void Constructor(string arguments)
        {
            base.Constructor(arguments);

            menuBar.Draggable = false;

            Background(Program.AssetsPath + @"Wallpaper\Workbench.jpg", true);
            beep = true;

            closeCaption = "This will close all Sandboxes. Are you sure you want to exit BrivoZo?";

            AboutBox(name, "Copyright 2023 by Sam Carter", "All Rights Reserved Worldwide");
            init();
        }

        protected override void setLiquidClass()
        {
            name = "Workbench";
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

        protected override void messageHandler(Message message)
        {
            if (message.To == this)
            {
                // A clicked message addressed to this app is consumed even when it comes from a
                // control other than launchButton.
                if (message.Type == "clicked")
                {
                    if (message.From == launchButton)
                    {
                        sandbox.Root.Launch();
                    }
                    return;
                }

                if (message.Type == "fadeOutLogo")
                {
                    // When no sprite is present, the message is only consumed. Otherwise alpha
                    // goes to 0 over 500, and hideLogo is sent to this app after the same 500
                    // delay, so hiding follows the fade.
                    if (sprite != null)
                    {
                        sprite.AlphaTo(0.0f, 500);
                        sandbox.Router.DelayMessage(this, this, "hideLogo", "", thisId, 500);
                    }
                    return;
                }

                if (message.Type == "hideLogo")
                {
                    // Hides the sprite once the fade started by fadeOutLogo has had its delay.
                    sprite.Hide();
                    return;
                }
            }
            base.messageHandler(message);
        }

        protected override void shutdown()
        {
            // Sprite, font and button each go back to the object pool with the field nulled before
            // base shutdown runs.
            sandbox.ObjectPool.Free(sprite);
            sprite = null;

            sandbox.ObjectPool.Free(font);
            font = null;

            sandbox.ObjectPool.Free(launchButton);
            launchButton = null;

            base.shutdown();
        }
    }
}
