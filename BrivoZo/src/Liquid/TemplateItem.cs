/*
 * Draws one row of the template list. At construction it reads a template folder's name,
 * description and screenshot once, and it draws them on each render. The name and up to MAX_LINES
 * description lines come from info.txt, with the folder name used when that file is absent. The
 * selection highlight is set from outside through IsSelected.
 */
using System;
using System.IO;
using System.Linq;

namespace BrivoZo.Liquid
{
    public class TemplateItem : GraphicElement
    {
        /*  Constants  */

        public const int MAX_LINES = 6;





        /*  Members  */

        protected int width;
        protected int height;
        protected string folderURL;
        protected bool isSelected;

        protected string name;
        protected string[] description;
        protected Image screenshot;





        /*  Properties  */

        public int Width { get { return width; } }
        public int Height { get { return height; } }
        public string Name { get { return name; } }
        public bool IsSelected { set { isSelected = value; } }





        /*  Constructors & Destructor  */

        public TemplateItem(Exec.Sandbox sandbox, int id) : base(sandbox, id) { }





        /*  Public Methods  */

        public override string Inspect()
        {
            return "TemplateItem";
        }

        public void Constructor(int width, int height, string folderURL)
        {
            Constructor();

            this.width = width;
            this.height = height;
            this.folderURL = folderURL;

            isSelected = false;
            
            string[] files = Directory.GetFiles(folderURL);
            for (int i = 0; i < files.Length; ++i)
            {
                string filename = Path.GetFileName(files[i]);
                files[i] = filename.ToLower();
            }
            
            if (files.Contains("info.txt"))
            {
                string[] info = File.ReadAllLines(folderURL + "info.txt");
                name = info[0];

                int lineCount = Math.Min(info.Length - 1, MAX_LINES);
                description = new string[lineCount];
                for (int i = 0; i < lineCount; ++i)
                {
                    description[i] = info[i + 1];
                }
            }
            else
            {
                // The trailing backslash is trimmed so GetFileName returns the last folder, for
                // example Basic from a path ending in \Basic\.
                name = Path.GetFileName(folderURL.TrimEnd('\\'));
            }

            // PNG is preferred over JPG; with neither present, a generic image is used.
            if (files.Contains("screenshot.png"))
            {
                screenshot = sandbox.ObjectFactory.NewImage(folderURL + "screenshot.png", 128, thisId);
            }
            else if (files.Contains("screenshot.jpg"))
            {
                screenshot = sandbox.ObjectFactory.NewImage(folderURL + "screenshot.jpg", 128, thisId);
            }
            else
            {
                screenshot = sandbox.ObjectFactory.NewImage(Program.AssetsPath + "Images\\Unknown.png", 100, thisId);
            }
        }

        /// <summary>
        /// The text column starts at x 160, to the right of the thumbnail. The name is drawn twice,
        /// black offset by one pixel under white, to give a drop shadow. The rule under the name is
        /// solid blue when selected and faint otherwise, and description lines follow 16 pixels
        /// apart from y 52.
        /// </summary>
        private void renderStats(Ortho gl) {
            int x = 160;
            int y = 20;
            
            Font font = sandbox.GetResourceFont("Metropolis", 15, FontFamily.Style.Bold);
            gl.SetFont(font);

            gl.Ink = 0xFF000000;
            gl.Print(x + 1, y + 1, name, HorizontalAlignment.Left, VerticalAlignment.Top);
            gl.Ink = 0xFFFFFFFF;
            gl.Print(x, y, name, HorizontalAlignment.Left, VerticalAlignment.Top);

            y += 20;
            
            gl.Ink = isSelected ? 0xFF0080FF : 0x200080FF;
            gl.Line(x, y, Width - 32, y);

            y += 12;

            if (description != null)
            {
                font = sandbox.GetResourceFont("Code", 12, FontFamily.Style.Regular);
                gl.SetFont(font);

                gl.Ink = 0xFFFFFFFF;
                foreach (string line in description) {
                    gl.Print(x, y, line, HorizontalAlignment.Left, VerticalAlignment.Top);
                    y += 16;
                }
            }
        }

        /// <summary>
        /// Centres a 128 pixel frame on x 80 and half the row height; for a 160 high row it spans
        /// 16 to 144 on both axes around the stamped screenshot.
        /// </summary>
        private void renderThumbnail(Ortho gl)
        {
            gl.DepthLink(thisId, 1);

            int imageWidth = 128;
            int imageHeight = 128;

            int x = 80;
            int y = height / 2;

            int imageHalf = imageWidth / 2;
            int imageMiddle = imageHeight / 2;

            gl.PushMatrix();
            gl.Translate(x, y);
            gl.Ink = 0xFFFFFFFF;
            gl.Stamp(0, 0, screenshot, true);
            gl.PopMatrix();

            gl.Ink = 0xFF000000;
            gl.Rectangle(x - imageHalf, y - imageMiddle, x + imageHalf, y + imageMiddle);
        }

        protected override void render(Ortho gl)
        {
            // The fill is lighter only while hovered, and a black line on the last pixel row
            // separates stacked items.
            gl.Ink = IsHoverOnly ? 0xFF404040 : 0xFF333333;
            gl.RectangleFill(0, 0, Width, Height - 1);

            renderStats(gl);

            gl.Ink = 0xFF000000;
            gl.Line(0, Height - 1, Width, Height - 1);

            renderThumbnail(gl);
        }

        protected override void destructor()
        {
            sandbox.ObjectPool.Free(screenshot);
            screenshot = null;
            description = null;

            base.destructor();
        }
    }
}
