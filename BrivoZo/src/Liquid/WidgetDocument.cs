/*
 * Wraps a Widget as a document of the Widget data type. Constructor and SetWidget keep a pooled
 * copy of the widget, and shutdown frees that copy. loadFile resolves the path and records the
 * file structure, then adds the held widget to the sandbox as a process and runs it, without
 * reading anything from the file.
 */
using System;
using System.IO;

using Liquid = BrivoZo.Liquid;

namespace BrivoZo.Liquid
{
    public class WidgetDocument : Document
    {
        protected Widget widget;

        public Widget Widget
        {
            get { return widget; }
        }

        public WidgetDocument(Exec.Sandbox sandbox, Int32 id) : base(sandbox, id)
        {
        }

        public override String Inspect()
        {
            return "WidgetDocument (Path: \"" + path + "\")";
        }

        public void Constructor(Widget widget)
        {
            if (widget == null)
            {
                RaiseError(ErrorCode.NullObject, "");
                return;
            }

            Constructor();

            dataType = DataType.Widget;
            fileFilter = "Widget files (*.ldw)|*.ldw";

            SetWidget(widget);
        }

        protected override void loadFile(String path)
        {
            string fullPath = process.FileManager.GetFullPath(path);

            // if the file does not exist
            if (fullPath == "")
            {
                RaiseError(ErrorCode.FileNotFound, System.IO.Path.GetFileName(path));
                return;
            }

            // file structure
            initFileStructure(fullPath);

            // Runs whichever widget SetWidget last stored.
            sandbox.AddProcess(widget);
            widget.Run();
        }

        /// <summary>
        /// Passing the widget already held changes nothing. Otherwise the old copy is freed before
        /// a new pooled copy is taken.
        /// </summary>
        public void SetWidget(Widget widget)
        {
            if (widget == null)
            {
                RaiseError(ErrorCode.NullObject, "");
                return;
            }

            if (this.widget != widget)
            {
                sandbox.ObjectPool.Free(this.widget);
                this.widget = null;
                this.widget = sandbox.ObjectPool.Copy(widget) as Widget;
            }
        }

        protected override void shutdown()
        {
            // free the widget
            sandbox.ObjectPool.Free(widget);
            widget = null;

            // shutdown object
            base.shutdown();
        }
    }
}
