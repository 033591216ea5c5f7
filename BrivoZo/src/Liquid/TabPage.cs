/*
 * Holds one document and one view, plus a tab colour and a saved flag that TabControl reads when
 * drawing the header. Constructor checks the view and takes pool holds on the document and view.
 * It then subscribes to four document events, makes the view a child and creates the tab-colour
 * attribute. eventHandler keeps the caption and isSaved in step with the document. shutdown frees
 * the three pooled objects.
 */
using System;
using System.IO;

using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
	public class TabPage : Control
	{
		protected bool isBusy;
		protected bool isSaved;
		protected string caption;
		protected Document document;
		protected View view;
		protected Attribute aTabColor;

		public bool IsBusy
		{
			get { return isBusy; }
			set { isBusy = value; }
		}

		public bool IsSaved
		{
			get { return isSaved; }
		}

		public string Caption
		{
			get { return caption; }
		}

		public Document Document
		{
			get { return document; }
		}

		public View View
		{
			get { return view; }
		}

		public TabPage(Sandbox sandbox, int id)
			: base(sandbox, id)
		{

		}

		public override string Inspect()
		{
			return "TabPage \"" + caption + "\"";
		}

		/// <summary>
		/// A null view, or one whose IsAdopted is set, raises an error and returns before any base
		/// construction.
		/// </summary>
		public void Constructor(int width, int height, string caption, Document document, View view)
		{
			if (view == null)
			{
				RaiseError(ErrorCode.NullObject, "");
				return;
			}
			if (view.IsAdopted)
			{
				RaiseError(ErrorCode.InUse, "");
				return;
			}

			Constructor(width, height);

			isBusy = false;
			// A new page counts as saved.
			isSaved = true;
			this.caption = caption;
			this.document = sandbox.ObjectPool.Copy(document) as Document;
			SubscribeEvent(document, "dataPathChanged");
			SubscribeEvent(document, "dataSaved");
			SubscribeEvent(document, "documentModified");
			SubscribeEvent(document, "undoStackEmpty");

			this.view = sandbox.ObjectPool.Copy(view) as View;
			view.SetParent(this);
			view.Show();
			view.HAlign(HorizontalAlignment.Left);
			view.VAlign(VerticalAlignment.Top);

			SetBorderColor(0xFF000000);
			SetBackgroundColor(0xFF101010);
			// The attribute starts grey and is tied to this control's id, and the page subscribes
			// to its changes.
			aTabColor = sandbox.ObjectFactory.NewAttribute(0xFF808080, thisId);
			SubscribeEvent(aTabColor, "attributeChanged");
			SetTabColor(0xFF808080);
		}

		public uint GetTabColor()
		{
			return aTabColor.CastToColor();
		}

		public void Rename(string caption)
		{
			this.caption = caption;
		}

		public override void Resize(int width, int height)
		{
			base.Resize(width, height);

			view.Resize(width, height);
		}

		public void SetCaption(string caption)
		{
			this.caption = caption;
		}

		/// <summary>
		/// Gives tab-color and its hover: and active: variants the same colour; the three-argument
		/// overload sets each one separately.
		/// </summary>
		public void SetTabColor(uint color)
		{
			aTabColor.Assign(color);

			SetAttribute("tab-color", color);
			SetAttribute("hover:tab-color", color);
			SetAttribute("active:tab-color", color);
		}

		public void SetTabColor(uint color, uint hoverColor, uint activeColor)
		{
			aTabColor.Assign(color);

			SetAttribute("tab-color", color);
			SetAttribute("hover:tab-color", hoverColor);
			SetAttribute("active:tab-color", activeColor);
		}

		/// <summary>
		/// Copies the tab-color attribute into aTabColor, which GetTabColor reads.
		/// </summary>
		public void SyncColors()
		{
			syncAttributes(aTabColor, "tab-color");
		}

		/// <summary>
		/// Unlike SetTabColor, this changes only the attributes and leaves aTabColor for SyncColors
		/// to update.
		/// </summary>
		public void TransitionToColor(uint color)
		{
			SetAttribute("tab-color", color);
			SetAttribute("hover:tab-color", color);
			SetAttribute("active:tab-color", color);
		}

		protected override void eventHandler(Event evt)
		{
			base.eventHandler(evt);

			// Only events from this page's own document are acted on.
			if (document != null && evt.From == document)
			{
				String type = evt.Type;
				if (type == "dataPathChanged")
				{
					// The caption becomes the file name of the new path, so a path ending in
					// notes.txt gives notes.txt.
					string name = Path.GetFileName(evt.Parameters);
					Rename(name);
				}
				else if (type == "dataSaved")
				{
					isSaved = true;
				}
				else if (type=="documentModified")
				{
					// An edit marks the page unsaved; saving, or undoing until the undo stack is
					// empty, marks it saved again.
					isSaved = false;
				}
				else if(type=="undoStackEmpty")
				{
					isSaved = true;
				}
			}
		}

		protected override void shutdown()
		{
			// Frees the holds taken in Constructor and the attribute it created.
			sandbox.ObjectPool.Free(document);
			document = null;
			sandbox.ObjectPool.Free(view);
			view = null;
			sandbox.ObjectPool.Free(aTabColor);
			aTabColor = null;

			base.shutdown();
		}
	}
}
