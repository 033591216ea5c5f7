/*
 * Presents a resizable dialog for browsing one folder at a time and choosing a file in it.
 * Constructor loads fonts, builds the controls through createForm, hands the form to the base
 * window, subscribes to the list's events and fills the list with reload. Selecting a list item
 * runs setFile, which caches type, size, date and type-specific details in the string fields.
 * updateLabels then copies those fields into the labels and text field, so the display is always
 * refreshed from the fields. Double-clicking a folder replaces path and reloads; double-clicking a
 * file, pressing Return or clicking the confirm button closes the window with 1, and Cancel closes
 * with 2.
 */
using System;
using System.Collections.Generic;

using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
	/// <summary>
	/// Implements a file picker form.
	/// </summary>
	public class FilePicker: Window
	{
		/// <summary>
		/// The folder currently listed. Every list caption is joined to it with a backslash, and a
		/// double-click on a folder replaces it.
		/// </summary>
		protected string path;
		protected string filename;
		protected int width;
		protected int height;
		protected int directoryCount;
		protected int fileCount;
		protected string fileType;
		protected string fileSubType;
		/// <summary>
		/// fileSize and fileDate hold the whole label text, prefix included, not just the value.
		/// </summary>
		protected string fileSize;
		protected string fileDate;
		/// <summary>
		/// metadata1 is the caption and metadata2 the value of the type-specific detail, for
		/// example "Lines:" and a line count. Both are empty for folders and for unlisted types.
		/// </summary>
		protected string metadata1;
		protected string metadata2;

		protected Font regularFont;
		protected Font boldFont;

		protected Label labelHeader;
		protected Label labelFilename;
		protected Label labelFileType;
		protected Label labelFileSubType;
		protected Label labelFileSize;
		protected Label labelFileDate;
		protected Label labelMetadata1;
		protected Label labelMetadata2;
		
		protected ListView listView;

		protected TextField textField;

		protected Sprite thumbnail;

		protected Button confirmButton;
		protected Button cancelButton;

		protected Form form;

		public FilePicker(Sandbox sandbox, int id): base(sandbox, id)
		{
		}

		public override string Inspect()
		{
			return "FilePicker";
		}

		/// <summary>
		/// Builds the picker for the folder in path. confirmCaption is the caption of the
		/// confirming button. The form is built first because base.Constructor receives it, and the
		/// events are subscribed only once listView exists.
		/// </summary>
		public void Constructor(string path, string title, string confirmCaption)
		{
			this.path   = path;
			this.filename = "";

			this.fileType = "";
			this.fileSubType = "";
			
			this.fileSize = "File size: ";
			this.fileDate = "Last modified: ";

			this.metadata1 = "";
			this.metadata2 = "";

			// The fonts must be loaded before createForm, which passes them to the labels it adds.
			this.regularFont = sandbox.GetResourceFont("Sans", 15, FontFamily.Style.Regular);
			this.boldFont = sandbox.GetResourceFont("Sans", 15, FontFamily.Style.Bold);

			this.labelHeader = null;
			this.labelFilename = null;
			this.labelFileType = null;
			this.labelFileSubType = null;
			this.labelFileSize = null;
			this.labelFileDate = null;
			this.labelMetadata1 = null;
			this.labelMetadata2 = null;
			this.listView = null;
			this.textField = null;
			this.thumbnail = null;
			this.confirmButton = null;
			this.cancelButton = null;
			
			this.form = createForm(path, confirmCaption);

			WindowKitBitFlag windowKitFlags = WindowKitBitFlag.Switcher | WindowKitBitFlag.Center | WindowKitBitFlag.Movable;
			WindowBitFlag    windowFlags = WindowBitFlag.ThreeD | WindowBitFlag.Caption | WindowBitFlag.MinMax | WindowBitFlag.Resizable | WindowBitFlag.UnlimitedX | WindowBitFlag.UnlimitedY;

			base.Constructor(title, form, windowKitFlags, windowFlags, false);

			// Keeps the content at least 640 by 480 with the window header added, so sizes
			// computed in PositionControls, such as width - 248 and height - 192, stay positive.
			SetMinSize(640, 480 + WindowKit.HEADER);

			SubscribeEvent(listView, "listViewSelected");
			SubscribeEvent(listView, "listViewClicked");
			SubscribeEvent(listView, "listViewDoubleClicked");

			// reload needs listView and the labels that createForm made, so it runs last.
			reload();
		}
		
		/// <summary>
		/// Adds every control at its 800 by 600 design size and stores each one in its field. Final
		/// positions come from PositionControls, which applies the same offsets to the current view
		/// size.
		/// </summary>
		private Form createForm(string path, string confirmCaption)
		{
			int windowWidth  = 800;
			int windowHeight = 600;

			Form form = sandbox.ObjectFactory.NewForm(windowWidth, windowHeight, thisId);
			
			labelHeader = form.AddLabel(windowWidth, 24, " " + path, regularFont);
			labelHeader.HAlign(HorizontalAlignment.Left);
			labelHeader.VAlign(VerticalAlignment.Top);
			labelHeader.HAlignText(HorizontalAlignment.Left);
			labelHeader.SetBackgroundColor(0xFF101010);
			labelHeader.SetForegroundColor(0xFFFFFFFF);

			this.labelFilename = form.AddLabel("Filename:", regularFont);
			labelFilename.HAlign(HorizontalAlignment.Left);
			labelFilename.VAlign(VerticalAlignment.Center);

			labelFileType = form.AddLabel(windowWidth - 248, 30, "", boldFont);
			labelFileType.HAlign(HorizontalAlignment.Left);
			labelFileType.VAlign(VerticalAlignment.Top);
			labelFileType.HAlignText(HorizontalAlignment.Left);
			
			labelFileSubType = form.AddLabel(windowWidth - 248, 30, "", regularFont);
			labelFileSubType.HAlign(HorizontalAlignment.Left);
			labelFileSubType.VAlign(VerticalAlignment.Top);
			labelFileSubType.HAlignText(HorizontalAlignment.Left);
			
			labelFileSize = form.AddLabel(windowWidth - 248, 30, "File size: ", regularFont);
			labelFileSize.HAlign(HorizontalAlignment.Left);
			labelFileSize.VAlign(VerticalAlignment.Top);
			labelFileSize.HAlignText(HorizontalAlignment.Left);
			
			labelFileDate = form.AddLabel(windowWidth - 248, 30, "Last modified: ", regularFont);
			labelFileDate.HAlign(HorizontalAlignment.Left);
			labelFileDate.VAlign(VerticalAlignment.Top);
			labelFileDate.HAlignText(HorizontalAlignment.Left);

			labelMetadata1 = form.AddLabel(112, 30, "", regularFont);
			labelMetadata1.HAlign(HorizontalAlignment.Left);
			labelMetadata1.VAlign(VerticalAlignment.Top);
			labelMetadata1.HAlignText(HorizontalAlignment.Left);

			labelMetadata2 = form.AddLabel(112, 30, "", regularFont);
			labelMetadata2.HAlign(HorizontalAlignment.Left);
			labelMetadata2.VAlign(VerticalAlignment.Top);
			labelMetadata2.HAlignText(HorizontalAlignment.Left);

			listView = form.AddListView(windowWidth - 32, windowHeight - 192);
			listView.HAlign(HorizontalAlignment.Left);
			listView.VAlign(VerticalAlignment.Top);
			listView.ShowIcons();

			textField = form.AddTextField(windowWidth - 224, 25, "");
			textField.HAlign(HorizontalAlignment.Left);
			textField.VAlign(VerticalAlignment.Center);

			thumbnail = form.AddSprite(80, 80);
			thumbnail.HAlign(HorizontalAlignment.Right);
			thumbnail.VAlign(VerticalAlignment.Top);
			thumbnail.ShowOutline = true;

			this.confirmButton = form.AddButton(100, 30, confirmCaption);
			this.confirmButton.HAlign(HorizontalAlignment.Right);
			this.confirmButton.VAlign(VerticalAlignment.Center);
			this.confirmButton.SetBorderColor(0xFF000000, 0xFFD77800, 0xFF995400);

			this.cancelButton = form.AddButton(100, 30, "Cancel");
			this.cancelButton.HAlign(HorizontalAlignment.Right);
			this.cancelButton.VAlign(VerticalAlignment.Center);

			return form;
		}

		/// <summary>
		/// Lays out the controls from the current view size. The list fills the area between the
		/// 24-pixel header strip and a 120-pixel bottom panel that holds the filename row and the
		/// file details. For an 800 by 600 view, the list spans y 38 to 446, the filename row sits
		/// at y 480, the four detail labels at 500, 520, 540 and 560, and the thumbnail at (661,
		/// 505).
		/// </summary>
		public override void PositionControls()
		{
			// The base layout runs first, and the view size is read only after it.
			base.PositionControls();

			int width  = this.view.Width;
			int height = this.view.Height;

			labelHeader.Move(0, 0);
			labelHeader.Resize(width, 24);

			labelFilename.Move(16, height - 120);

			labelFileType.Move(16, height - 100);
			labelFileType.Resize(width - 248, 30);

			labelFileSubType.Move(16, height - 100 + 20);
			labelFileSubType.Resize(width - 248, 30);

			labelFileSize.Move(16, height - 100 + 40);
			labelFileSize.Resize(width - 248, 30);

			labelFileDate.Move(16, height - 100 + 60);
			labelFileDate.Resize(width - 248, 30);

			labelMetadata1.Move(width - 128, height - 100 + 40);
			labelMetadata2.Move(width - 128, height - 100 + 60);

			listView.Move(16, 38);
			listView.Resize(width - 32, height - 192);

			textField.Move(85, height - 120);
			textField.Resize(width - 224, 25);

			thumbnail.Move(width - 140 + 1, height - 96 + 1);

			// Both buttons share one x. The confirm button is on the filename row and Cancel is 40
			// pixels lower.
			confirmButton.Move(width - 16, height - 120);
			cancelButton.Move(width - 16, height - 80);
		}

		/// <summary>
		/// Maps a file type name to a list icon index, with related types sharing one index; any
		/// type not listed gives -1. The folder index 91 must match the one reload uses for ".."
		/// and for directories, and the one eventHandler tests on a double-click.
		/// </summary>
		private int getIcon(string fileType)
		{
			switch(fileType)
			{
				case "Folder":
					return 91;
				case "Liquid executable":
				case "Widget":
					return 303;
				case "Text":
				case "Rich text":
					return 86;
				case "Liquid code":
				case "BASIC":
					return 4;
				case "SQL":
					return 180;
				case "Image":
					return 208;
				case "Font":
					return 161;
				case "Sound":
					return 222;
				case "Project":
					return 100;
			}
			
			return -1; // no icon
		}

		/// <summary>
		/// Rebuilds the list for path: a ".." entry first, then directories, then files, each group
		/// sorted with the default string comparer. Only file entries go through GetFileName and
		/// getIcon. Directory entries are added as returned and all get the folder icon, which is
		/// what later lets a double-click tell them apart from files.
		/// </summary>
		private void reload()
		{
			listView.Clear();
			listView.Add(91, "..");

			List<string> directories = process.GetDirectoryList(path, "*.*");
			directories.Sort();

			foreach(string directory in directories)
				listView.Add(91, directory);

			List<string> files = process.GetFileList(path, "*.*");
			files.Sort();

			foreach(string file in files)
			{
				string fileType = process.FileManager.GetFileType(file);
				int icon        = getIcon(fileType);
				string filename = System.IO.Path.GetFileName(file);
				listView.Add(icon, filename);
			}
			
			// Refreshes the header to the new path; the detail fields stay as they were.
			updateLabels();
		}

		/// <summary>
		/// Splits a second count into hours, minutes and seconds and formats each with at least two
		/// digits. For example, 3725 gives h 1, leaving 125, which gives m 2 and s 5, so the result
		/// is "01:02:05". Hours above 99 print with more digits.
		/// </summary>
		private string secondsToString(int seconds)
		{
			string result;

			int h = seconds / 3600;
			seconds -= h * 3600;

			int m = seconds / 60;
			seconds -= m * 60;

			int s = seconds;

			result = String.Format("{0:D2}:{1:D2}:{2:D2}", h, m, s);

			return result;
		}

		/// <summary>
		/// Recomputes every detail field for one entry, starting from the defaults so nothing from
		/// the previous selection remains, and blanks the thumbnail. A folder only sets fileType
		/// and leaves filename empty, so the text field is cleared. Other files also get a name, a
		/// subtype, and size and last write time from FileInfo, plus a type-specific detail.
		/// </summary>
		private void setFile(string path)
		{
			this.filename = "";
			this.fileType = process.FileManager.GetFileType(path);
			this.fileSubType = "";
			this.fileSize = "File size: ";
			this.fileDate = "Last modified: ";
			this.metadata1 = "";
			this.metadata2 = "";

			Image image = thumbnail.Image;
			image.Clear(0);

			if(fileType != "Folder")
			{
				this.filename    = System.IO.Path.GetFileName(path);
				this.fileSubType = process.FileManager.GetFileSubType(path);

				System.IO.FileInfo fileInfo = new System.IO.FileInfo(path);
				fileSize = "File size: " + Util.FormatMemory(fileInfo.Length);
				fileDate = String.Format("Last modified: {0}", fileInfo.LastWriteTime);

				switch(fileType)
				{
					case "Text":
					case "Liquid code":
					case "BASIC":
					case "SQL":
						metadata1 = "Lines:";
						// N0 adds group separators and no decimals, so 12345 shows as 12,345 under
						// an English culture.
						metadata2 = String.Format("{0:N0}", Files.CountLines(path));
						break;
					case "Image":
						image = sandbox.ObjectFactory.NewImage(path, thisId);
						// The size is read before Rescale, so the label reports the file's own
						// resolution rather than the 80-pixel thumbnail's.
						int imageWidth = image.Width;
						int imageHeight = image.Height;
						image.Rescale(80, true);
						this.thumbnail.SetImage(image);
						this.metadata1 = "Resolution:";
						this.metadata2 = String.Format("{0}x{1}", imageWidth, imageHeight);
						// The loaded image goes back to the pool once it has been handed to the
						// thumbnail, and the local is nulled so the rest of the method cannot use
						// it.
						sandbox.ObjectPool.Free(image);
						image = null;
						break;
					case "Sound":
						Sound sound = sandbox.ObjectFactory.NewSound(path, thisId);
						// Math.Round uses banker's rounding by default, so 125.5 seconds rounds to
						// 126 and 124.5 rounds to 124.
						int totalTime = (int) Math.Round(sound.GetTotalTime());
						this.metadata1 = "Length:";
						this.metadata2 = secondsToString(totalTime);
						break;
					default:
						this.metadata1 = "";
						this.metadata2 = "";
						break;
				}
			}
			
			updateLabels();
		}

		/// <summary>
		/// Copies the cached fields into the controls. It also overwrites the text field with
		/// filename, so text typed there is replaced on every selection or reload.
		/// </summary>
		private void updateLabels()
		{
			labelHeader.SetCaption(" " + path);
			labelFileType.SetCaption(this.fileType);
			labelFileSubType.SetCaption(this.fileSubType);
			labelFileDate.SetCaption(this.fileDate);
			labelFileSize.SetCaption(this.fileSize);
			labelMetadata1.SetCaption(this.metadata1);
			labelMetadata2.SetCaption(this.metadata2);
			textField.SetText(this.filename);
		}

		/// <summary>
		/// Joins the current folder and the text field's content with a backslash, so "Docs" and
		/// "a.txt" give "Docs\a.txt". An empty field gives the folder followed by a trailing
		/// backslash.
		/// </summary>
		public string GetPath()
		{
			return path + "\\" + textField.GetText();
		}

		/// <summary>
		/// Return aimed at the window, the list or the text field submits: the chosen path is
		/// echoed as "filePickerSubmit" and the window closes with 1. After that, the key still
		/// goes to the base handler.
		/// </summary>
		public override void onKeyDown(Object from, Object to, int key)
		{
			if(to == this || to == listView || to == textField)
			{
				if(key == LS_KEY_RETURN)
				{
					EchoMessage("filePickerSubmit", GetPath());
					Close(1);
				}
			}

			base.onKeyDown(from, to, key);
		}
		
		/// <summary>
		/// Clicks on the form are handled here and not passed on. The confirm button closes with 1
		/// and Cancel with 2; neither echoes a message. Other clicks go to the base handler.
		/// </summary>
		public override void onClicked(Object from, Object to, int region)
		{
			if(to == form)
			{
				if(confirmButton != null && from == confirmButton)
					Close(1);

				if(cancelButton != null && from == cancelButton)
					Close(2);

				return;
			}

			base.onClicked(from, to, region);
		}

		/// <summary>
		/// The base handler runs first. Of the three subscribed list events, only selection and
		/// double-click are acted on here.
		/// </summary>
		protected override void eventHandler(Event evt)
		{
			base.eventHandler(evt);

			if(evt.From == listView)
			{
				if(evt.Type == "listViewSelected")
				{
					// The event parameters carry the item id as text.
					int itemId = Util.Int(evt.Parameters);

					// The item id is resolved back to its list item, whose caption is the
					// displayed name that setFile and navigation need.
					ListView.ListItem listItem = listView.FindUsing(itemId);

					string path = this.path + "\\" + listItem.Caption;

					setFile(path);
				}
				else if(evt.Type == "listViewDoubleClicked")
				{
					int itemId = Util.Int(evt.Parameters);

					ListView.ListItem listItem = listView.FindUsing(itemId);

					string path = this.path + "\\" + listItem.Caption;

					if(listItem.Icon == 91) // Folder
					{
						// The joined path goes through GetFullPath before it becomes the new
						// folder, and the list is then rebuilt for it.
						this.path = process.FileManager.GetFullPath(path);
						reload();
					}
					else
					{
						// setFile puts the file name in the text field before the window closes
						// with 1, so GetPath then returns this file.
						setFile(path);
						Close(1);
					}
				}
			}
		}
		
		/// <summary>
		/// Frees each control, then the form that holds them, and only then the base window. Each
		/// field is nulled after freeing so the object is not reached through it again.
		/// </summary>
		protected override void shutdown()
		{
			sandbox.ObjectPool.Free(labelHeader);
			labelHeader = null;
			
			sandbox.ObjectPool.Free(labelFilename);
			labelFilename = null;

			sandbox.ObjectPool.Free(labelFileType);
			labelFileType = null;

			sandbox.ObjectPool.Free(labelFileSubType);
			labelFileSubType = null;

			sandbox.ObjectPool.Free(labelFileSize);
			labelFileSize = null;

			sandbox.ObjectPool.Free(labelFileDate);
			labelFileDate = null;

			sandbox.ObjectPool.Free(labelMetadata1);
			labelMetadata1 = null;

			sandbox.ObjectPool.Free(labelMetadata2);
			labelMetadata2 = null;

			sandbox.ObjectPool.Free(listView);
			listView = null;

			sandbox.ObjectPool.Free(textField);
			textField = null;

			sandbox.ObjectPool.Free(thumbnail);
			thumbnail = null;

			sandbox.ObjectPool.Free(confirmButton);
			confirmButton = null;

			sandbox.ObjectPool.Free(cancelButton);
			cancelButton = null;

			sandbox.ObjectPool.Free(form);
			form = null;

			base.shutdown();
		}
	}
}
