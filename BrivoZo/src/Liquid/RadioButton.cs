/*
 * Shows a vertical list of captions, each beside a radio image, where option is the 1-based number
 * of the chosen row and 0 while none has been added. The item methods edit the list and clear
 * inSync. refreshDisplayList redraws every row into the display list and registers hit region i+1
 * for row i. onClicked takes the clicked region as the new option and echoes it as a "clicked"
 * message.
 */
using System;
using System.Collections.Generic;

using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
	public class RadioButton : Control
	{
		/// <summary>
		/// Kept equal to items.Count by AddItem and DeleteItem.
		/// </summary>
		protected int count;
		protected List<string> items;
		protected int lineGap;
		/// <summary>
		/// 1-based row number, 0 meaning none.
		/// </summary>
		protected int option;

		protected int mouseDown;

		public int LineGap
		{
			get { return lineGap; }
		}

		public int Option
		{
			get { return option; }
		}

		public RadioButton(Sandbox sandbox, int id)
			: base(sandbox, id)
		{

		}

		public override string Inspect()
		{
			return "RadioButton";
		}

		public void Constructor(int width, int height)
		{
			base.Constructor(width, height);

			UseDisplayList();

			count = 0;
			items = new List<string>();
			lineGap = 8;
			option = 0;

			mouseDown = 0;
		}

		/// <summary>
		/// The first item added makes option 1. The method returns the new item's 0-based index, so
		/// the first call returns 0.
		/// </summary>
		public int AddItem(string caption)
		{
			count++;
			if (option == 0) option = 1;
			items.Add(caption);
			inSync = false;
			return items.Count - 1;
		}

		/// <summary>
		/// Item indexes are 0-based; an index outside 0..count-1 raises IllegalQuantity and changes
		/// nothing.
		/// </summary>
		public void DeleteItem(int index)
		{
			if (index < 0 || index > count - 1)
			{
				RaiseError(ErrorCode.IllegalQuantity, "");
				return;
			}

			count--;
			items.RemoveAt(index);
			inSync = false;
		}

		public string GetItem(int index)
		{
			if (index < 0 || index > count - 1)
			{
				RaiseError(ErrorCode.IllegalQuantity, "");
				return null;
			}

			return items[index];
		}

		public void SetItem(int index, string caption)
		{
			if (index < 0 || index > count - 1)
			{
				RaiseError(ErrorCode.IllegalQuantity, "");
				return;
			}

			items[index] = caption;
			inSync = false;
		}

		public void SetLineGap(int lineGap)
		{
			this.lineGap = lineGap;
			inSync = false;
		}

		/// <summary>
		/// Accepts 1..count, unlike the 0-based item methods.
		/// </summary>
		public void SetOption(int option)
		{
			if (option < 1 || option > count)
			{
				RaiseError(ErrorCode.IllegalQuantity, "");
				return;
			}

			this.option = option;
			inSync = false;
		}

		public override void onClicked(Object from, Object to, int region)
		{
			if (to == this)
			{
				// The region is the row's number from refreshDisplayList; region 0 does not stand
				// for any row.
				int value = region;
				if (value != 0)
				{
					SetOption(value);
					EchoMessage("clicked", "" + value);
				}
			}
		}

		protected override void prefresh()
		{
			base.prefresh();
		}

		protected override void refreshDisplayList()
		{
			DisplayList dl = displayList;
			dl.Clear();

			uint ink = aForegroundColor.CastToColor();

			dl.SetFont(fontCopy);
			// Each row is twice the font height, with lineGap between rows, and yy starts half a
			// row below y1. With font height 10 and lineGap 8, rows sit at y1+10 and y1+38.
			int rowHeight = fontCopy.GetHeight() * 2;

			int index = 1;
			int yy = y1 + rowHeight / 2;
			for (int i = 0; i < count; i++)
			{
				// Images are stamped with white ink; captions use the foreground colour.
				dl.Ink = 0xFFFFFFFF;
				if (option != index)
				{
					dl.Stamp(x1 + 8, yy - 3, sandbox.GetResourceImage("RadioButton1"), false);
				}
				else
				{
					dl.Stamp(x1 + 8, yy - 3, sandbox.GetResourceImage("RadioButton2"), false);
				}

				dl.Ink = ink;
				dl.Print(x1 + 1 + 32, yy, items[i], HorizontalAlignment.Left, VerticalAlignment.Top);

				// The region spans the full width, from half a row above yy down through the gap
				// below the row, so a click in a gap selects the row above it.
				Region(index++, x1, yy - rowHeight / 2, x2, yy + rowHeight / 2 + lineGap);
				yy += rowHeight + lineGap;
			}

			// Compiled only after every row is drawn.
			dl.Compile();
		}

		protected override void shutdown()
		{
			items = null;

			base.shutdown();
		}
	}
}
