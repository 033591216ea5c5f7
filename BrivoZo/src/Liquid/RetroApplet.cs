/*
 * An applet process with a RetroAppletView and a queue of raw key codes. Every key that reaches
 * onKeyDown is queued before the base handler runs. GetKey, PeekKey and WaitKey read the queue and
 * return 0 when it is empty. CreateBitmap gives the view a new drawing surface. After each base
 * step, Next puts the process into Wait unless it is finished, crashed or already waiting.
 */
using LiquidCompiler;
using BrivoZo.Exec;
using System.Collections.Generic;
namespace BrivoZo.Liquid
{
    public class RetroApplet : AppletKit
    {
        protected Queue<int> keyboardBuffer;
        protected RetroAppletView retroAppletView;
        public bool IsKeyboardBufferEmpty
        {
            get { return keyboardBuffer.Count == 0; }
        }
        public RetroApplet(Sandbox sandbox, int id)
            : base(sandbox, id)
        {
        }
        public override string Inspect()
        {
            return "RetroApplet " + name;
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
            name = "RetroApplet";
        }
        private void init()
        {
            keyboardBuffer = new Queue<int>();
        }
        protected override void initView()
        {
            // The view is 640 by 480 unless the width or height property is set; each property is
            // parsed with Util.Int.
            int width = 640;
            int height = 480;
            if (properties.ContainsKey("width"))
            {
                width = Util.Int(properties["width"]);
            }
            if (properties.ContainsKey("height"))
            {
                height = Util.Int(properties["height"]);
            }
            retroAppletView = sandbox.ObjectFactory.NewRetroAppletView(width, height, thisId);
            view = sandbox.ObjectPool.Copy(retroAppletView) as View;
        }
        public override void Next()
        {
            if (hasFocus()) sandbox.Focus = view;
            base.Next();
            if (!IsFinished && !IsWaiting && !IsCrashed) Wait();
        }
        public void ClearKeyboardBuffer()
        {
            keyboardBuffer.Clear();
        }
        public Bitmap CreateBitmap()
        {
            return retroAppletView.CreateBitmap(retroAppletView.Width, retroAppletView.Height);
        }
        public Bitmap CreateBitmap(int width, int height, bool snap)
        {
            return retroAppletView.CreateBitmap(width, height, snap);
        }
        public int GetKey()
        {
            if (keyboardBuffer.Count == 0) return 0;
            return keyboardBuffer.Dequeue();
        }
        public int PeekKey()
        {
            if (keyboardBuffer.Count == 0) return 0;
            return keyboardBuffer.Peek();
        }
        /// <summary>
        /// The Running call empties the buffer, so keys typed earlier are never seen. With a
        /// non-zero key, queued keys before the first match are discarded: a buffer of 65, 66, 13
        /// with key 13 drops 65 and 66 and returns 13. If nothing is left, the pump runs, the state
        /// returns to Running and 0 is returned.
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
                ClearKeyboardBuffer();
                SetState(ProcessState.Waiting);
            }
            if (key != 0)
            {
                int peekKey = PeekKey();
                while (!IsKeyboardBufferEmpty && peekKey != key)
                {
                    GetKey();
                    peekKey = PeekKey();
                }
            }
            if (IsKeyboardBufferEmpty)
            {
                RunMessagePump();
                SetState(ProcessState.Running);
                Update();
                return 0;
            }
            SetState(ProcessState.Running);
            return GetKey();
        }
        public override void onKeyDown(Object from, Object to, int key)
        {
            // Each key is queued even when the base handler also uses it.
            keyboardBuffer.Enqueue(key);
            base.onKeyDown(from, to, key);
        }
        protected override void shutdown()
        {
            sandbox.ObjectPool.Free(retroAppletView);
            retroAppletView = null;
            base.shutdown();
            keyboardBuffer = null;
        }
    }
}
