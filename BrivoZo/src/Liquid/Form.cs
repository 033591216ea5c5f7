/*
 * Keeps a flat list of child graphic elements on a View. Each Add method builds an element through
 * sandbox.ObjectFactory, shows and moves it, passes it to sandbox.ObjectPool.Copy and appends it
 * to graphicElements. Elements are looked up by Tag, removed or cleared with a matching
 * ObjectPool.Free, and drawn in list order inside renderChildren. Load and Save use one text line
 * per element, "type:arguments;x,y,xScale,yScale,zRotate,tint", through
 * process.FileManager.GetFullPath. A Constructor overload must run before any Add, Get, Load or
 * Save call, because graphicElements is null until then and shutdown sets it back to null.
 */
using LiquidCompiler;
using BrivoZo.Exec;
using BrivoZo.Sprockets;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BrivoZo.Liquid
{
    public class Form : View
    {
        /// <summary>
        /// Insertion order matters here: it decides which element Get returns for a repeated Tag,
        /// and the order in which renderChildren draws the children.
        /// </summary>
        protected List<GraphicElement> graphicElements;

        public Form(Sandbox sandbox, int id) : base(sandbox, id)
        {
        }

        public override string Inspect()
        {
            // Scroll views report the document size rather than the visible size, so a 200x100
            // form over a 600x400 document reads "Form (Size: 600x400)".
            int w = isScrollView ? documentWidth : width;
            int h = isScrollView ? documentHeight : height;
            return $"Form (Size: {w}x{h})";
        }

        public void Constructor(int width, int height)
        {
            base.Constructor(width, height);
            graphicElements = new List<GraphicElement>();
        }

        public void Constructor(int width, int height, int documentWidth, int documentHeight)
        {
            base.Constructor(width, height, documentWidth, documentHeight);
            graphicElements = new List<GraphicElement>();
        }

        /// <summary>
        /// The element is built by the caller, so unlike the typed Add methods it does not go
        /// through ObjectFactory or get thisId. It takes the same show, move, Copy and append
        /// steps, and after that Remove or shutdown frees it.
        /// </summary>
        public void AddGraphicElement(GraphicElement graphicElement)
        {
            graphicElement.Show();
            graphicElement.Move(cx, cy);
            sandbox.ObjectPool.Copy(graphicElement);
            graphicElements.Add(graphicElement);
        }

        /// <summary>
        /// Each typed Add method repeats these steps after creating the element with thisId. The
        /// Move is only a default placement: Load overrides it with the x and y from the line's
        /// transform.
        /// </summary>
        public Button AddButton(int width, int height, string caption)
        {
            Button graphicElement = sandbox.ObjectFactory.NewButton(width, height, caption, thisId);
            graphicElement.Show();
            graphicElement.Move(cx, cy);
            sandbox.ObjectPool.Copy(graphicElement);
            graphicElements.Add(graphicElement);
            return graphicElement;
        }

        /// <summary>
        /// Expects at least width, height and caption, and fewer entries throw
        /// IndexOutOfRangeException. Load splits on commas, so entries after the third are joined
        /// back into the caption. Load splits the line at its last semicolon.
        /// </summary>
        protected Button addButton(string[] arguments)
        {
            int width = Util.Int(arguments[0]);
            int height = Util.Int(arguments[1]);
            string caption = arguments[2] + string.Concat(arguments.Skip(3).Select(a => "," + a));
            return AddButton(width, height, caption);
        }

        public Checkbox AddCheckbox(int width, int height, string caption)
        {
            Checkbox graphicElement = sandbox.ObjectFactory.NewCheckbox(width, height, caption, thisId);
            graphicElement.Show();
            graphicElement.Move(cx, cy);
            sandbox.ObjectPool.Copy(graphicElement);
            graphicElements.Add(graphicElement);
            return graphicElement;
        }

        /// <summary>
        /// Reverses the "checkbox:" line that Save writes. Entries 0 and 1 become width and height,
        /// and entries from 2 on are rejoined with commas, so a caption "Yes, please" that Load
        /// splits into two entries comes back whole.
        /// </summary>
        protected Checkbox addCheckbox(string[] arguments)
        {
            int width = Util.Int(arguments[0]);
            int height = Util.Int(arguments[1]);
            string caption = arguments[2] + string.Concat(arguments.Skip(3).Select(a => "," + a));
            return AddCheckbox(width, height, caption);
        }

        public HSB AddHSB(int width, int height, int left, int right, int min, int max)
        {
            HSB graphicElement = sandbox.ObjectFactory.NewHSB(width, height, left, right, min, max, thisId);
            graphicElement.Show();
            graphicElement.Move(cx, cy);
            sandbox.ObjectPool.Copy(graphicElement);
            graphicElements.Add(graphicElement);
            return graphicElement;
        }

        /// <summary>
        /// Needs six numeric entries in Save's order: width, height, Position, EndPosition, Min,
        /// Max. Position and EndPosition land in left and right. Fewer than six throw
        /// IndexOutOfRangeException, and extra entries are ignored.
        /// </summary>
        protected HSB addHSB(string[] arguments)
        {
            int width = Util.Int(arguments[0]);
            int height = Util.Int(arguments[1]);
            int left = Util.Int(arguments[2]);
            int right = Util.Int(arguments[3]);
            int min = Util.Int(arguments[4]);
            int max = Util.Int(arguments[5]);
            return AddHSB(width, height, left, right, min, max);
        }

        public Icon AddIcon(Image image, string caption)
        {
            Icon graphicElement = sandbox.ObjectFactory.NewIcon(image, caption, thisId);
            graphicElement.Show();
            graphicElement.Move(cx, cy);
            sandbox.ObjectPool.Copy(graphicElement);
            graphicElements.Add(graphicElement);
            return graphicElement;
        }

        public ImageView AddImageView(Image image)
        {
            // Sizes the view to the image and passes isScrollView false, so ImageView.Constructor
            // takes its plain branch. The two colour calls then replace the border and background
            // colours that constructor sets.
            ImageView graphicElement = sandbox.ObjectFactory.NewImageView(image.Width, image.Height, image, false, false, thisId);
            graphicElement.Show();
            graphicElement.Move(cx, cy);
            graphicElement.SetBorderColor(0x00000000);
            graphicElement.SetBackgroundColor(0x00000000);
            sandbox.ObjectPool.Copy(graphicElement);
            graphicElements.Add(graphicElement);
            return graphicElement;
        }

        public ImageView AddImageView(int width, int height, Image image)
        {
            // Passes isScrollView true, so ImageView.Constructor builds a scrolling view whose
            // document size is the image size, whatever width and height are given. That
            // constructor's colours are kept.
            ImageView graphicElement = sandbox.ObjectFactory.NewImageView(width, height, image, true, false, thisId);
            graphicElement.Show();
            graphicElement.Move(cx, cy);
            sandbox.ObjectPool.Copy(graphicElement);
            graphicElements.Add(graphicElement);
            return graphicElement;
        }

        public Label AddLabel(string caption, Font font)
        {
            Label graphicElement = sandbox.ObjectFactory.NewLabel(caption, font, thisId);
            graphicElement.Show();
            graphicElement.Move(cx, cy);
            sandbox.ObjectPool.Copy(graphicElement);
            graphicElements.Add(graphicElement);
            return graphicElement;
        }

        public Label AddLabel(int width, int height, string caption, Font font)
        {
            Label graphicElement = sandbox.ObjectFactory.NewLabel(width, height, caption, font, thisId);
            graphicElement.Show();
            graphicElement.Move(cx, cy);
            sandbox.ObjectPool.Copy(graphicElement);
            graphicElements.Add(graphicElement);
            return graphicElement;
        }

        public ListView AddListView(int width, int height)
        {
            ListView graphicElement = sandbox.ObjectFactory.NewListView(width, height, thisId);
            graphicElement.Show();
            graphicElement.Move(cx, cy);
            sandbox.ObjectPool.Copy(graphicElement);
            graphicElements.Add(graphicElement);
            return graphicElement;
        }

        public RadioButton AddRadioButton(int width, int height)
        {
            RadioButton graphicElement = sandbox.ObjectFactory.NewRadioButton(width, height, thisId);
            graphicElement.Show();
            graphicElement.Move(cx, cy);
            sandbox.ObjectPool.Copy(graphicElement);
            graphicElements.Add(graphicElement);
            return graphicElement;
        }

        public Sprite AddSprite(int width, int height)
        {
            Sprite graphicElement = sandbox.ObjectFactory.NewSprite(width, height, thisId);
            graphicElement.Show();
            graphicElement.Move(cx, cy);
            sandbox.ObjectPool.Copy(graphicElement);
            graphicElements.Add(graphicElement);
            return graphicElement;
        }
        
        public Sprite AddSprite(Image image)
        {
            Sprite graphicElement = sandbox.ObjectFactory.NewSprite(image, thisId);
            graphicElement.Show();
            graphicElement.Move(cx, cy);
            sandbox.ObjectPool.Copy(graphicElement);
            graphicElements.Add(graphicElement);
            return graphicElement;
        }

        public TemplateView AddTemplateView(int width, int height, string directoryName)
        {
            TemplateView graphicElement = sandbox.ObjectFactory.NewTemplateView(width, height, directoryName, thisId);
            graphicElement.Show();
            graphicElement.Move(cx, cy);
            sandbox.ObjectPool.Copy(graphicElement);
            graphicElements.Add(graphicElement);
            return graphicElement;
        }

        public TextField AddTextField(int width, int height, string text)
        {
            TextField graphicElement = sandbox.ObjectFactory.NewTextField(width, height, text, thisId);
            graphicElement.Show();
            graphicElement.Move(cx, cy);
            sandbox.ObjectPool.Copy(graphicElement);
            graphicElements.Add(graphicElement);
            return graphicElement;
        }

        /// <summary>
        /// Save writes the field's Caption in this slot, and this method feeds it back in as the
        /// initial text, rejoined across commas like a button caption.
        /// </summary>
        protected TextField addTextField(string[] arguments)
        {
            int width = Util.Int(arguments[0]);
            int height = Util.Int(arguments[1]);
            string text = arguments[2] + string.Concat(arguments.Skip(3).Select(a => "," + a));
            return AddTextField(width, height, text);
        }

        public VSB AddVSB(int width, int height, int top, int bottom, int min, int max)
        {
            VSB graphicElement = sandbox.ObjectFactory.NewVSB(width, height, top, bottom, min, max, thisId);
            graphicElement.Show();
            graphicElement.Move(cx, cy);
            sandbox.ObjectPool.Copy(graphicElement);
            graphicElements.Add(graphicElement);
            return graphicElement;
        }

        /// <summary>
        /// Mirrors addHSB, with entries 2 and 3 becoming top and bottom from Save's Position and
        /// EndPosition.
        /// </summary>
        protected VSB addVSB(string[] arguments)
        {
            int width = Util.Int(arguments[0]);
            int height = Util.Int(arguments[1]);
            int top = Util.Int(arguments[2]);
            int bottom = Util.Int(arguments[3]);
            int min = Util.Int(arguments[4]);
            int max = Util.Int(arguments[5]);
            return AddVSB(width, height, top, bottom, min, max);
        }

        /// <summary>
        /// Frees every element before emptying the list, pairing each ObjectPool.Copy made when it
        /// was added.
        /// </summary>
        private void clear()
        {
            foreach(GraphicElement graphicElement in graphicElements)
                sandbox.ObjectPool.Free(graphicElement);
            graphicElements.Clear();
        }

        /// <summary>
        /// Linear search on Tag. With duplicate tags the earliest added element wins, and a missing
        /// key returns null without raising an error, unlike Remove(string).
        /// </summary>
        public GraphicElement Get(string key)
        {
            foreach (GraphicElement graphicElement in graphicElements)
                if (graphicElement.Tag == key)
                    return graphicElement;
            return null;
        }

        public bool Load(string path)
        {
            bool animate = false;
            int time = 1000;
            // Loaded elements are appended to the existing list. Nothing is cleared first, so
            // loading the same file twice creates every element twice.
            IEnumerable<string> lines = File.ReadAllLines(process.FileManager.GetFullPath(path)).ToList();
            foreach (string line in lines)
            {
                string rest = line;
                // The type ends at the first colon, so a colon inside a caption stays in the
                // arguments. A line with no colon, including a blank line, gives -1 here, and
                // Substring throws ArgumentOutOfRangeException.
                int i = rest.IndexOf(':');
                string type = rest.Substring(0, i);
                rest = rest.Substring(i + 1);
                // The last semicolon splits arguments from transform, and with no semicolon
                // Substring(0, -1) throws. Example: "button:80,24,Save;10,20,1,1,0," followed by a
                // tint gives arguments ["80","24","Save"] and transform entries
                // "10","20","1","1","0" plus the tint text.
                i = rest.LastIndexOf(';');
                string[] arguments = rest.Substring(0, i).Split(',');
                string[] transform = rest.Substring(i + 1).Split(',');
                GraphicElement graphicElement = null;
                // Only the five types with an add helper create elements. The six other recognised
                // types leave graphicElement null, so their lines and transforms are skipped,
                // including the bare "icon:"-style lines Save writes. Any other type throws
                // NotImplementedException.
                switch(type)
                {
                    case "button":
                        graphicElement = addButton(arguments);
                        break;
                    case "checkbox":
                        graphicElement = addCheckbox(arguments);
                        break;
                    case "hsb":
                        graphicElement = addHSB(arguments);
                        break;
                    case "textfield":
                        graphicElement = addTextField(arguments);
                        break;
                    case "vsb":
                        graphicElement = addVSB(arguments);
                        break;
                    case "sprite":
                    case "listview":
                    case "icon":
                    case "imageview":
                    case "label":
                    case "radiobutton":
                        break;
                    default: throw new NotImplementedException();
                }
                if (graphicElement != null)
                {
                    // Fewer than six transform entries throw IndexOutOfRangeException, and by then
                    // the element has already been added to the list.
                    int x = Util.Int(transform[0]);
                    int y = Util.Int(transform[1]);
                    double xScale = Util.Double(transform[2]);
                    double yScale = Util.Double(transform[3]);
                    double zRotate = Util.Double(transform[4]);
                    uint tint = Color.Cast(transform[5]);
                    if (!animate)
                    {
                        graphicElement.Move(x, y);
                        graphicElement.Scale(xScale, yScale);
                        graphicElement.Rotate(zRotate);
                        graphicElement.Tint(tint);
                    }
                    else
                    {
                        graphicElement.MoveTo(x, y, time, false);
                        graphicElement.ScaleTo(xScale, yScale, time, false);
                        graphicElement.RotateTo(zRotate, time, false);
                        graphicElement.Tint(tint);
                    }
                }
            }
            // The shown paths never return false; a malformed line throws instead.
            return true;
        }

        public void Remove(string key)
        {
            // Only the first element with this Tag is removed and freed. A missing key raises
            // KeyNotFound with the key as detail and leaves the list unchanged.
            GraphicElement graphicElement = Get(key);
            if (graphicElement == null)
            {
                RaiseError(ErrorCode.KeyNotFound, key);
                return;
            }
            graphicElements.Remove(graphicElement);
            sandbox.ObjectPool.Free(graphicElement);
            graphicElement = null;
        }

        public void Remove(GraphicElement graphicElement)
        {
            // An element this form does not hold raises ItemNotFound and is returned from without
            // being freed.
            if (!graphicElements.Contains(graphicElement))
            {
                RaiseError(ErrorCode.ItemNotFound, "");
                return;
            }
            graphicElements.Remove(graphicElement);
            sandbox.ObjectPool.Free(graphicElement);
            graphicElement = null;
        }

        public bool Save(string path)
        {
            // Writes elements in list order, so reloading the five rebuildable types restores
            // their draw order and Get precedence.
            List<string> lines = new List<string>();
            foreach (GraphicElement graphicElement in graphicElements)
            {
                string line = "";
                switch (graphicElement.LiquidClass)
                {
                    case LiquidClass.Button:
                        Button btn = graphicElement as Button;
                        line = $"button:{btn.Width},{btn.Height},{btn.Caption}";
                        break;
                    case LiquidClass.Checkbox:
                        Checkbox checkbox = graphicElement as Checkbox;
                        line = $"checkbox:{checkbox.Width},{checkbox.Height},{checkbox.Caption}";
                        break;
                    case LiquidClass.HSB:
                        HSB hsb = graphicElement as HSB;
                        line = $"hsb:{hsb.Width},{hsb.Height},{hsb.Position},{hsb.EndPosition},{hsb.Min},{hsb.Max}";
                        break;
                    case LiquidClass.Icon:
                        // These six types write only their prefix. Load recognises them but
                        // creates nothing, so they do not come back after a save and reload.
                        line = $"icon:";
                        break;
                    case LiquidClass.ImageView:
                        line = $"imageview:";
                        break;
                    case LiquidClass.Label:
                        line = $"label:";
                        break;
                    case LiquidClass.ListView:
                        line = $"listview:";
                        break;
                    case LiquidClass.RadioButton:
                        line = $"radiobutton:";
                        break;
                    case LiquidClass.Sprite:
                        line = $"sprite:";
                        break;
                    case LiquidClass.TextField:
                        TextField textField = graphicElement as TextField;
                        line = $"textfield:{textField.Width},{textField.Height},{textField.Caption}";
                        break;
                    case LiquidClass.VSB:
                        VSB vsb = graphicElement as VSB;
                        line = $"vsb:{vsb.Width},{vsb.Height},{vsb.Position},{vsb.EndPosition},{vsb.Min},{vsb.Max}";
                        break;
                    // Any LiquidClass outside these eleven throws before File.WriteAllLines runs,
                    // so no file is written.
                    default: throw new NotImplementedException();
                }
                // Attributes are written as text in the order Load reads them: x and y go back
                // through Util.Int, the scales and rotation through Util.Double, and the tint
                // through Color.Cast.
                string x = graphicElement.GetAttribute("x-position").CastToString();
                string y = graphicElement.GetAttribute("y-position").CastToString();
                string xScale = graphicElement.GetAttribute("x-scale").CastToString();
                string yScale = graphicElement.GetAttribute("y-scale").CastToString();
                string zRotate = graphicElement.GetAttribute("z-rotate").CastToString();
                string tint = graphicElement.GetAttribute("tint").CastToString();
                line += $";{x},{y},{xScale},{yScale},{zRotate},{tint}";
                lines.Add(line);
            }
            File.WriteAllLines(process.FileManager.GetFullPath(path), lines);
            return true;
        }

        protected override void renderChildren(Ortho gl)
        {
            // Push and Pop keep the translation confined to the children, so whatever renders
            // after this method is not shifted.
            gl.PushMatrix();
            // Unlocked forms shift children by the scroll offsets (xOffset, yOffset). A locked form
            // draws them at the origin regardless of scrolling.
            if (!isLocked)
                gl.Translate(x1 - xOffset, y1 - yOffset);
            else
                gl.Translate(x1, y1);
            foreach(GraphicElement graphicElement in graphicElements)
                graphicElement.VRender(graphicElement.LiquidClass, gl);
            gl.PopMatrix();
        }

        protected override void shutdown()
        {
            // Elements are freed before base.shutdown, and the list is nulled afterwards, so a
            // later Add or Get throws NullReferenceException.
            clear();
            base.shutdown();
            graphicElements = null;
        }
    }
}
