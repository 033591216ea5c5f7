/*
 * A console applet process that owns a ConsoleView and passes ink, cursor, input and print calls
 * through to it. initView sizes the view from the default text font. initWindow wraps the view in
 * a captioned, resizable window and focuses it, and shutdown frees it. After each base step, Next
 * puts the process into Wait unless it is finished, crashed or already waiting. WaitKey is driven
 * by state: it arms the view to catch a key and reports the key once the view has it.
 */
using System;
using LiquidCompiler;
using BrivoZo.Exec;
using BrivoZo.Sprockets;

namespace BrivoZo.Liquid
{
    public class Console : AppletKit
    {
        protected ConsoleView consoleView;

        public uint Ink
        {
            get { return consoleView.Ink; }
            set { consoleView.Ink = value; }
        }

        public int CursorX
        {
            get { return consoleView.CursorX; }
        }

        public string InputBuffer
        {
            get { return consoleView.InputBuffer; }
        }
        
        public Console(Sandbox sandbox, int id)
            : base(sandbox, id)
        {
        }

        public override string Inspect()
        {
            return "Console " + name;
        }

        public void Constructor(string arguments)
        {
            base.Constructor(arguments);
            init();
        }

        public void Constructor(string path, string arguments)
        {
            base.Constructor(path, arguments);
            init();
        }

        protected override void setLiquidClass()
        {
            name = "Console";
        }
        
        private void init()
        {
        }

        
        protected override void initView()
        {
            // This Text exists only to supply font metrics and to be handed to the view; it is
            // freed once the view exists.
            Text text = sandbox.ObjectFactory.NewText(thisId);
            Font font = text.Font;

            // The console is 80 cells wide and 30 lines tall. For example, a space width of 8 and
            // an ascender plus descender of 16 give 640 by 480.
            int cellWidth = font.Width[(int)' '];
            int cellHeight = font.Ascender + font.Descender;
            int width = 80 * cellWidth;
            int height = 30 * cellHeight;

            consoleView = sandbox.ObjectFactory.NewConsoleView(width, height, text, thisId);
            view = sandbox.ObjectPool.Copy(consoleView) as View;
            sandbox.ObjectPool.Free(text);
            text = null;
        }

        protected override void initWindow()
        {
            WindowKitBitFlag windowKitFlags = WindowKitBitFlag.Default;
            WindowBitFlag windowFlags =
                WindowBitFlag.ThreeD |
                WindowBitFlag.Caption |
                WindowBitFlag.MinMax |
                WindowBitFlag.Resizable |
                WindowBitFlag.UnlimitedX |
                WindowBitFlag.UnlimitedY;
            window = sandbox.ObjectFactory.NewWindow(name, consoleView, windowKitFlags, windowFlags, thisId);
            SubscribeEvent(window, "windowStateChanged");
            sandbox.Focus = consoleView;
        }

        public override void Next()
        {
            if (hasFocus()) sandbox.Focus = consoleView;
            base.Next();
            if (!IsFinished && !IsWaiting && !IsCrashed) Wait();
        }

        public void Clear()
        {
            consoleView.Clear();
        }

        public bool InputLine()
        {
            return consoleView.InputLine();
        }

        public bool InputNumber()
        {
            return consoleView.InputNumber();
        }

        public void Print(char ch)
        {
            consoleView.Print(ch);
        }

        public void Print(string text)
        {
            consoleView.Print(text);
        }

        public void PrintLine()
        {
            consoleView.PrintLine();
        }

        public void PrintLine(string text)
        {
            consoleView.PrintLine(text);
        }

        public void PrintTab(int xPos)
        {
            consoleView.PrintTab(xPos);
        }

        /// <summary>
        /// The Running call arms consoleView.WaitKey and moves to Waiting. While the view's State
        /// is still -1, no matching key has come, so the pump runs, the state returns to Running
        /// and 0 is returned. Once a key is caught, SaveKey is the result. A key of 0 accepts any
        /// key, and a Yielding call also returns 0.
        /// </summary>
        public int WaitKey(int key = 0)
        {
            if (IsYielding)
            {
                Update();
                return 0;
            }
            if (IsRunning)
            {
                consoleView.WaitKey(key);
                SetState(ProcessState.Waiting);
            }
            if (consoleView.State == -1)
            {
                RunMessagePump();
                SetState(ProcessState.Running);
                Update();
                return 0;
            }
            SetState(ProcessState.Running);
            return consoleView.SaveKey;
        }

        protected override void shutdown()
        {
            sandbox.ObjectPool.Free(consoleView);
            consoleView = null;
            base.shutdown();
        }
    }
}
