using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
    /// <summary>
    /// Associates a file extension with a tool, or with view and editor widgets, 
    /// and describes the file type with a description, a color and an image.
    /// </summary>
    public class FileAssociation : Object
    {
        /// <summary>
        /// A tool association leaves both widgets empty; a widget association leaves tool empty.
        /// </summary>
        protected string extension;             // the file extension
        protected string description;           // the file type description
        protected uint color;                   // the background color
        protected Image image;                  // the default image, persists during the program session
        protected string tool;                  // the file tool
        protected string viewWidget;            // the file view widget
        protected string editorWidget;          // the file editor widget

        /// <summary>
        /// The file extension.
        /// </summary>
        public string Extension
        {
            get { return extension; }
        }

        /// <summary>
        /// The file type description.
        /// </summary>
        public string Description
        {
            get { return description; }
        }

        /// <summary>
        /// The background color.
        /// </summary>
        public uint Color
        {
            get { return color; }
        }

        /// <summary>
        /// The default image, persists during the program session.
        /// </summary>
        public Image Image
        {
            get { return image; }
        }

        /// <summary>
        /// The file tool.
        /// </summary>
        public string Tool
        {
            get { return tool; }
        }

        /// <summary>
        /// The file view widget.
        /// </summary>
        public string ViewWidget
        {
            get { return viewWidget; }
        }

        /// <summary>
        /// The file editor widget.
        /// </summary>
        public string EditorWidget
        {
            get { return editorWidget; }
        }

        /// <summary>
        /// FileAssociation constructor.
        /// </summary>
        public FileAssociation(Sandbox sandbox, int id) 
            : base(sandbox, id)
        {
        }


        /// <summary>
        /// Returns a string containing the raw data for debugging purpose.
        /// </summary>
        public override string Inspect()
        {
            return "FileAssociation";
        }

        /// <summary>
        /// Only the extension and the tool are set here; description, color and image are set
        /// through Describe.
        /// </summary>
        public void Constructor(string extension, string tool)
        {
            this.extension = extension;
            this.tool = tool;
            viewWidget = "";
            editorWidget = "";
        }

        public void Constructor(string extension, string viewWidget, string editorWidget)
        {
            this.extension = extension;
            tool = "";
            this.viewWidget = viewWidget;
            this.editorWidget = editorWidget;
        }

        public void Describe(string description)
        {
            this.description = description;
        }

        public void Describe(uint color)
        {
            this.color = color;
        }

        /// <summary>
        /// The previous image is released to the pool before being replaced. A pooled copy is
        /// stored, so the caller keeps ownership of its own image. Null simply clears the image.
        /// </summary>
        public void Describe(Image image)
        {
            sandbox.ObjectPool.Free(this.image);
            this.image = null;

            if (image != null)
                this.image = sandbox.ObjectPool.Copy(image) as Image;
        }

        protected override void shutdown()
        {
            // The image copy owned by this association is returned to the pool before the base
            // teardown.
            sandbox.ObjectPool.Free(image);
            image = null;
            
            base.shutdown();
        }
    }
}
