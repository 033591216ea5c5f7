/*
 * Shows a scrollable list of TemplateItem rows, one per template folder, each HEIGHT pixels high,
 * with one item selected whenever the list is not empty. Items are loaded once at construction.
 * Clicks move the selection and the wheel shifts yOffset. Each render clamps that offset and
 * restacks the rows before drawing.
 */
using System.IO;
using System.Collections.Generic;

namespace BrivoZo.Liquid
{
    public class TemplateView : View
    {
        /*  Constants  */
        
        private const int HEIGHT = 160;





        /*  Members  */
        
        private string folderURL;
        private List<TemplateItem> templateItems;
        private int yOffset;
        /// <summary>
        /// Index into templateItems, or -1 when there are none; SelectedName then returns an empty
        /// string.
        /// </summary>
        private int selectedItem;





        /*  Poperties  */

        public string SelectedName { get { return selectedItem == -1 ? "" : templateItems[selectedItem].Name; } }





        /*  Constructors & Destructor  */

        public TemplateView(Exec.Sandbox sandbox, int id) : base(sandbox, id) { }





        /*  Public Methods  */

        public override string Inspect()
        {
            return "TemplateView";
        }

        public void Constructor(int width, int height, string folderURL)
        {
            Constructor(width, height);

            SetBorderColor(0xFF000000);
            SetBackgroundColor(0x80000000);

            this.folderURL = folderURL;

            templateItems = new List<TemplateItem>();
            yOffset = 0;
            selectedItem = -1;

            loadTemplateItems();
        }
        private TemplateItem add(string folderURL)
        {
            // Items span the view's width; the trailing backslash lets TemplateItem append file
            // names directly.
            TemplateItem item = sandbox.ObjectFactory.NewTemplateItem(width, HEIGHT, folderURL + "\\", thisId);

            templateItems.Add(item);

            return item;
        }
        private void clearTemplateItems()
        {
            foreach (TemplateItem item in templateItems)
            {
                sandbox.ObjectPool.Free(item);
            }

            templateItems.Clear();
            selectedItem = -1;
        }
        /// <summary>
        /// A list.txt in the folder sets the order, with one subfolder name per line relative to
        /// folderURL. Without it, every subdirectory is used in the order Directory.GetDirectories
        /// returns them. The first item starts selected.
        /// </summary>
        private void loadTemplateItems()
        {
            clearTemplateItems();

            if (File.Exists(folderURL + "list.txt")) {
                foreach (string file in File.ReadAllLines(folderURL + "list.txt"))
                {
                    add(folderURL + file);
                }
            }
            else
            {
                foreach (string folder in Directory.GetDirectories(folderURL))
                {
                    add(folder);
                }
            }

            if (templateItems.Count != 0)
            {
                templateItems[0].IsSelected = true;
                selectedItem = 0;
            }
        }

        /// <summary>
        /// Clamps yOffset, then stacks the rows from -yOffset downward. The upper clamp runs first
        /// so a list shorter than the view ends at 0. For example, 2 rows make 320 pixels, so in a
        /// 390 high view the limit is -71, which the lower clamp raises to 0; with 4 rows (640
        /// pixels) the limit is 249.
        /// </summary>
        private void refresh()
        {
            int length = templateItems.Count * HEIGHT;

            if (yOffset > length - height - 1)
            {
                yOffset = length - height - 1;
            }
            if (yOffset < 0)
            {
                yOffset = 0;
            }

            int posY = -yOffset;

            for (int i = 0; i < templateItems.Count; ++i)
            {
                TemplateItem item = templateItems[i];

                item.Show();
                item.Move(0, posY);

                posY += HEIGHT;
            }
        }
        
        public override void onMouseDown(Object from, Object to, int region)
        {
            for (int i = 0; i < templateItems.Count; ++i)
            {
                TemplateItem item = templateItems[i];
                if (to == item)
                {
                    // Clears the old highlight before setting the new one, so only one item draws
                    // as selected.
                    templateItems[selectedItem].IsSelected = false;
                    item.IsSelected = true;

                    selectedItem = i;

                    return;
                }
            }

            base.onMouseDown(from, to, region);
        }
        public override void onMouseWheel(Object from, Object to, int delta)
        {
            foreach (TemplateItem item in templateItems)
            {
                if (to == item)
                {
                    // Each wheel step moves 50 pixels; a delta of 1 lowers yOffset by 50.
                    // Out-of-range values are left for refresh to clamp on the next render, and
                    // wheel events outside the items go to the base view.
                    yOffset -= delta * 50;
                    return;
                }
            }

            base.onMouseWheel(from, to, delta);
        }

        protected override void render(Ortho gl)
        {
            refresh();

            base.render(gl);
        }

        protected override void shutdown()
        {
            clearTemplateItems();
            templateItems = null;

            base.shutdown();
        }
    }
}
