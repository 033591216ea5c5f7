/*
 * Stores styled text as a list of cells, each holding one character with its font family, size,
 * bold, italic, underline, ink and paper, or an embedded image. loadFile turns a small tag markup
 * into cells and saveFile writes cells back into it. Both start from the same default style and
 * track a running style, so tags mark only changes. The style methods act on the selected range
 * and record one undo step when any cell changed. With no selection, they change the document's
 * current style fields instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BrivoZo.Exec;
using BrivoZo.Sprockets;
using Math = System.Math;
using Path = System.IO.Path;

namespace BrivoZo.Liquid
{
    public class RichText : Text
    {
        #region Declarations

        // tags: font family, font size, bold, italic, underline, ink, paper

        #endregion

        #region Language

        public bool IsBold
        {
            // Reports the field ChangeBold toggles when nothing is selected; changing a
            // selection's bold state does not touch it.
            get { return isBold; }
        }

        public bool IsItalic
        {
            // Like IsBold, this reflects only ChangeItalic calls made with no selection.
            get { return isItalic; }
        }

        public bool IsUnderline
        {
            // Like IsBold, this reflects only ChangeUnderline calls made with no selection.
            get { return isUnderline; }
        }

        #endregion

        #region Lifecycle

        public RichText(Sandbox sandbox, int id) : base(sandbox, id)
        {
        }

        public override string Inspect()
        {
            return "RichText";
        }

        public override string[] ToStream()
        {
            return GetLines();
        }

        public void Constructor()
        {
            base.Constructor();
            dataType = DataType.RichText;
            fileFilter = "Rich text files (*.lrt)|*.lrt";
            // The default is 15-point Sans, while loadFile and saveFile take 16 as the untagged
            // size, so text typed in this default gets a font size tag of 15 when saved.
            Font font = sandbox.GetResourceFont("Sans", 15, FontFamily.Style.Regular);
            SetFont(font);
        }

        #endregion

        #region Methods

        protected override void loadFile(string path)
        {
            // FindMedia yields an empty string when the file is not found; the method then raises
            // FileNotFound with only the file name and leaves the cells as they were.
            string fsPath = process.FileManager.FindMedia(path);
            if (fsPath == "")
            {
                RaiseError(ErrorCode.FileNotFound, System.IO.Path.GetFileName(path));
                return;
            }

            // The text below is read from this.path, not from fsPath.
            initFileStructure(fsPath);

            // Default style for untagged text. saveFile starts from the same values, so a file it
            // writes reads back with the same styles.
            string family = "Sans";
            FontFamily ffamily = sandbox.GetResourceFontFamily(family);
            int size = 16;
            bool bold = false;
            bool italic = false;
            bool underline = false;
            uint ink = uint.MaxValue;
            uint paper = 0;

            // A local list that shadows the cells field; it is installed by SetCells only after
            // the whole file has been parsed.
            List<Cell> cells = new List<Cell>();
            string content = Util.CleanText(File.ReadAllText(this.path));
            for (int i = 0; i < content.Length;)
            {
                char c = content[i++];
                if (c == '<')
                {
                    // With no later '>', tagEnd is -1 and Substring throws
                    // ArgumentOutOfRangeException, so SetCells never runs for that file.
                    int tagEnd = content.IndexOf('>', i);
                    string tag = content.Substring(i, tagEnd - i);
                    if (tag.StartsWith("font family="))
                    {
                        // 12 is the length of the font family= prefix: for the tag font
                        // family="Mono", Substring(12) leaves Mono with its quotes, and Trim
                        // removes them.
                        family = tag.Substring(12).Trim('"');
                        ffamily = sandbox.GetResourceFontFamily(family);
                    }
                    else if (tag.StartsWith("font size="))
                    {
                        // 10 skips the font size= prefix; the ink= and paper= offsets below, 4 and
                        // 6, are prefix lengths in the same way.
                        size = Util.Int(tag.Substring(10).Trim('"'));
                    }
                    else if (tag == "b")
                    {
                        bold = true;
                    }
                    else if (tag == "/b")
                    {
                        bold = false;
                    }
                    else if (tag == "i")
                    {
                        italic = true;
                    }
                    else if (tag == "/i")
                    {
                        italic = false;
                    }
                    else if (tag == "u")
                    {
                        underline = true;
                    }
                    else if (tag == "/u")
                    {
                        underline = false;
                    }
                    else if (tag.StartsWith("ink="))
                    {
                        // Until such a tag appears, ink stays uint.MaxValue and paper stays 0.
                        ink = Color.Cast(tag.Substring(4).Trim('"'));
                    }
                    else if (tag.StartsWith("paper="))
                    {
                        paper = Color.Cast(tag.Substring(6).Trim('"'));
                    }
                    else if (tag.StartsWith("image "))
                    {
                        string data = tag.Substring(6);
                        string base64String = "";
                        if (data.StartsWith("data=\""))
                        {
                            // Drops the six characters of the data=" prefix and the closing quote:
                            // data="xyz" has length 10, so Substring(6, 3) gives xyz. If the
                            // prefix is missing, an image cell is still added, built from an empty
                            // string.
                            base64String = data.Substring(6, data.Length - 7);
                        }

                        Cell cell = GetCell(base64String);
                        cells.Add(cell);
                    }

                    // i already points just past '<', so this skips the tag text and its '>'. For
                    // "<b>x": i=1, tag="b", i becomes 3, which is 'x'. Unknown tags are skipped
                    // the same way and have no effect.
                    i += tag.Length + 1;
                }
                else
                {
                    // Decodes the two escapes saveFile writes, "&lt;" and "&rt;". At least three
                    // characters must follow '&'. Any other '&' is kept as a literal character.
                    if (c == '&' && content.Length >= i + 3)
                    {
                        if (content.Substring(i, 3) == "lt;")
                        {
                            c = '<';
                            i += 3;
                        }
                        else if (content.Substring(i, 3) == "rt;")
                        {
                            c = '>';
                            i += 3;
                        }
                    }

                    // Only printable ASCII and newline become cells; tabs, carriage returns and
                    // any other characters are dropped. && binds tighter than ||, so a newline
                    // passes regardless of the range test.
                    if (c >= 32 && c <= 126 || c == '\n')
                    {
                        // Each character takes the running style in force at its place in the
                        // file.
                        Cell cell = GetCell(c, ffamily, size, bold, italic, underline, ink, paper);
                        cells.Add(cell);
                    }
                }
            }

            // Replaces the document's cells in one call, then marks it unmodified because its
            // content now matches the file.
            SetCells(cells);
            isModified = false;
        }

        protected override void saveFile()
        {
            // Running style mirroring loadFile's defaults. A tag is written only when a cell
            // differs from it, and the running value is updated so following cells with the same
            // style write none.
            string family = "Sans";
            FontFamily ffamily = sandbox.GetResourceFontFamily(family);
            int size = 16;
            bool bold = false;
            bool italic = false;
            bool underline = false;
            uint ink = uint.MaxValue;
            uint paper = 0;

            StringBuilder output = new StringBuilder();
            foreach (Cell cell in GetCells())
            {
                Image image = cell.Image;
                if (image == null)
                {
                    // Compared by FontFamily but written by its Tag, which loadFile turns back
                    // into a family through GetResourceFontFamily.
                    if (cell.FontFamily != ffamily)
                    {
                        output.Append("<font family=\"" + cell.FontFamily.Tag + "\">");
                        family = cell.FontFamily.Tag;
                        ffamily = sandbox.GetResourceFontFamily(family);
                    }

                    if (cell.FontSize != size)
                    {
                        output.Append($"<font size=\"{cell.FontSize}\">");
                        size = cell.FontSize;
                    }

                    // Bold, italic and underline are written as on/off pairs: for the cells a,
                    // bold B, c the output is a<b>B</b>c.
                    if (cell.IsBold != bold)
                    {
                        if (cell.IsBold)
                            output.Append("<b>");
                        else
                            output.Append("</b>");
                        bold = cell.IsBold;
                    }

                    if (cell.IsItalic != italic)
                    {
                        if (cell.IsItalic)
                            output.Append("<i>");
                        else
                            output.Append("</i>");
                        italic = cell.IsItalic;
                    }

                    if (cell.IsUnderline != underline)
                    {
                        if (cell.IsUnderline)
                            output.Append("<u>");
                        else
                            output.Append("</u>");
                        underline = cell.IsUnderline;
                    }

                    if (cell.Ink != ink)
                    {
                        output.Append("<ink=\"" + Color.Cast(cell.Ink) + "\">");
                        ink = cell.Ink;
                    }

                    if (cell.Paper != paper)
                    {
                        output.Append("<paper=\"" + Color.Cast(cell.Paper) + "\">");
                        paper = cell.Paper;
                    }

                    // Escapes the angle brackets with the two sequences loadFile decodes, so a
                    // typed '<' is not read back as the start of a tag.
                    char chr = cell.Char;
                    switch (chr)
                    {
                        case '<':
                            output.Append("&lt;");
                            break;
                        case '>':
                            output.Append("&rt;");
                            break;
                        default:
                            output.Append(chr);
                            break;
                    }
                }
                else
                {
                    // Image cells write only the image tag and leave the running style alone, so
                    // the next text cell is compared with the style in force before the image.
                    string base64 = image.CastToBase64(true);
                    output.Append("<image data=\"" + base64 + "\">");
                }
            }

            // File.CreateText creates or overwrites the file at path, writing UTF-8.
            using (StreamWriter sw = File.CreateText(path))
            {
                sw.Write(output.ToString());
            }

            // The modified flag is cleared and dataSaved broadcast only after the writer has been
            // disposed.
            isModified = false;
            BroadcastEvent("dataSaved", "");
        }

        #endregion

        #region Styles

        /// <summary>
        /// The selection is the half-open range from selectionStart up to selectionEnd. Each text
        /// cell is rebuilt with the new family and a font resolved for its own size and flags,
        /// while image cells are left unchanged.
        /// </summary>
        public void ChangeFontFamily(FontFamily fontFamily)
        {
            if (isTextSelected)
            {
                int startIndex = selectionStart;
                int endIndex = selectionEnd;
                // True when the cursor sits at or after the end of the selection; stored in the
                // memento together with the range.
                bool isDirectionRight = cursorIndex >= endIndex;
                int length = endIndex - startIndex;
                // Snapshot taken before the loop so the memento can restore the previous styles.
                Cell[] oldCells = GetCells(startIndex, length);
                for (int i = startIndex; i < endIndex; i++)
                {
                    Cell oldCell = cells[i];
                    if (oldCell.Image == null)
                    {
                        Font font = resolveFont(fontFamily, oldCell.FontSize, oldCell.IsBold, oldCell.IsItalic,
                            oldCell.IsUnderline);
                        Cell newCell = new Cell(oldCell.Char, fontFamily, oldCell.FontSize, oldCell.IsBold,
                            oldCell.IsItalic, oldCell.IsUnderline, font, oldCell.Ink, oldCell.Paper);
                        cells[i] = newCell;
                    }
                }

                Cell[] newCells = GetCells(startIndex, length);
                // An undo step is pushed only if some cell changed; a selection already in this
                // family, or holding only images, adds none. textChanged is still broadcast and
                // the range reselected either way.
                if (!isEqual(oldCells, newCells))
                {
                    TextMemento memento =
                        new TextMemento("change", startIndex, startIndex, endIndex, isDirectionRight, oldCells,
                            newCells);
                    undoManager.PushMemento(memento);
                }

                BroadcastEvent("textChanged", "");
                Select(startIndex, endIndex);
            }
            else
            {
                // With nothing selected, only the current family and font fields change; no cell,
                // undo step or event is involved.
                this.fontFamily = fontFamily;
                font = resolveFont(fontFamily, fontSize, isBold, isItalic, isUnderline);
            }
        }

        /// <summary>
        /// Follows the same steps as ChangeFontFamily, giving every text cell in the selection one
        /// size while keeping its family and flags.
        /// </summary>
        public void ChangeFontSize(int fontSize)
        {
            if (isTextSelected)
            {
                int startIndex = selectionStart;
                int endIndex = selectionEnd;
                bool isDirectionRight = cursorIndex >= endIndex;
                int length = endIndex - startIndex;
                Cell[] oldCells = GetCells(startIndex, length);
                for (int i = startIndex; i < endIndex; i++)
                {
                    Cell oldCell = cells[i];
                    if (oldCell.Image == null)
                    {
                        Font font = resolveFont(oldCell.FontFamily, fontSize, oldCell.IsBold, oldCell.IsItalic,
                            oldCell.IsUnderline);
                        Cell newCell = new Cell(oldCell.Char, oldCell.FontFamily, fontSize, oldCell.IsBold,
                            oldCell.IsItalic, oldCell.IsUnderline, font, oldCell.Ink, oldCell.Paper);
                        cells[i] = newCell;
                    }
                }

                Cell[] newCells = GetCells(startIndex, length);
                if (!isEqual(oldCells, newCells))
                {
                    TextMemento memento =
                        new TextMemento("change", startIndex, startIndex, endIndex, isDirectionRight, oldCells,
                            newCells);
                    undoManager.PushMemento(memento);
                }

                BroadcastEvent("textChanged", "");
                Select(startIndex, endIndex);
            }
            else
            {
                this.fontSize = fontSize;
                font = resolveFont(fontFamily, fontSize, isBold, isItalic, isUnderline);
            }
        }

        public void IncreaseFontSize(int inc)
        {
            if (isTextSelected)
            {
                int startIndex = selectionStart;
                int endIndex = selectionEnd;
                bool isDirectionRight = cursorIndex >= endIndex;
                int length = endIndex - startIndex;
                Cell[] oldCells = GetCells(startIndex, length);
                for (int i = startIndex; i < endIndex; i++)
                {
                    Cell oldCell = cells[i];
                    if (oldCell.Image == null)
                    {
                        // Capped at 72: a 70-point cell with inc 4 becomes 72. Only the upper
                        // bound applies here, so a negative inc is not held at 8.
                        int size = Math.Min(oldCell.FontSize + inc, 72);
                        Font font = resolveFont(oldCell.FontFamily, size, oldCell.IsBold, oldCell.IsItalic,
                            oldCell.IsUnderline);
                        Cell newCell = new Cell(oldCell.Char, oldCell.FontFamily, size, oldCell.IsBold, oldCell.IsItalic,
                            oldCell.IsUnderline, font, oldCell.Ink, oldCell.Paper);
                        cells[i] = newCell;
                    }
                }

                Cell[] newCells = GetCells(startIndex, length);
                if (!isEqual(oldCells, newCells))
                {
                    TextMemento memento =
                        new TextMemento("change", startIndex, startIndex, endIndex, isDirectionRight, oldCells,
                            newCells);
                    undoManager.PushMemento(memento);
                }

                BroadcastEvent("textChanged", "");
                Select(startIndex, endIndex);
            }
            else
            {
                // The current size gets the same 72-point cap when nothing is selected.
                fontSize = Math.Min(fontSize + inc, 72);
                font = resolveFont(fontFamily, fontSize, isBold, isItalic, isUnderline);
            }
        }

        public void DecreaseFontSize(int dec)
        {
            if (isTextSelected)
            {
                int startIndex = selectionStart;
                int endIndex = selectionEnd;
                bool isDirectionRight = cursorIndex >= endIndex;
                int length = endIndex - startIndex;
                Cell[] oldCells = GetCells(startIndex, length);
                for (int i = startIndex; i < endIndex; i++)
                {
                    Cell oldCell = cells[i];
                    if (oldCell.Image == null)
                    {
                        // Floored at 8: a 10-point cell with dec 5 becomes 8.
                        int size = Math.Max(oldCell.FontSize - dec, 8);
                        Font font = resolveFont(oldCell.FontFamily, size, oldCell.IsBold, oldCell.IsItalic,
                            oldCell.IsUnderline);
                        Cell newCell = new Cell(oldCell.Char, oldCell.FontFamily, size, oldCell.IsBold, oldCell.IsItalic,
                            oldCell.IsUnderline, font, oldCell.Ink, oldCell.Paper);
                        cells[i] = newCell;
                    }
                }

                Cell[] newCells = GetCells(startIndex, length);
                if (!isEqual(oldCells, newCells))
                {
                    TextMemento memento =
                        new TextMemento("change", startIndex, startIndex, endIndex, isDirectionRight, oldCells,
                            newCells);
                    undoManager.PushMemento(memento);
                }

                BroadcastEvent("textChanged", "");
                Select(startIndex, endIndex);
            }
            else
            {
                fontSize = Math.Max(fontSize - dec, 8);
                font = resolveFont(fontFamily, fontSize, isBold, isItalic, isUnderline);
            }
        }

        public void ChangeBold()
        {
            if (isTextSelected)
            {
                int startIndex = selectionStart;
                int endIndex = selectionEnd;
                bool isDirectionRight = cursorIndex >= endIndex;
                int length = endIndex - startIndex;
                Cell[] oldCells = GetCells(startIndex, length);
                // The new value is the inverse of the first selected cell's and is applied to
                // every text cell, so a mixed selection ends up uniform. If the first cell is
                // bold, all become non-bold. This local shadows the isBold field, which this
                // branch leaves unchanged.
                bool isBold = !cells[startIndex].IsBold;
                for (int i = startIndex; i < endIndex; i++)
                {
                    Cell oldCell = cells[i];
                    if (oldCell.Image == null)
                    {
                        Font font = resolveFont(oldCell.FontFamily, oldCell.FontSize, isBold, oldCell.IsItalic,
                            oldCell.IsUnderline);
                        Cell newCell = new Cell(oldCell.Char, oldCell.FontFamily, oldCell.FontSize, isBold,
                            oldCell.IsItalic, oldCell.IsUnderline, font, oldCell.Ink, oldCell.Paper);
                        cells[i] = newCell;
                    }
                }

                Cell[] newCells = GetCells(startIndex, length);
                if (!isEqual(oldCells, newCells))
                {
                    TextMemento memento =
                        new TextMemento("change", startIndex, startIndex, endIndex, isDirectionRight, oldCells,
                            newCells);
                    undoManager.PushMemento(memento);
                }

                BroadcastEvent("textChanged", "");
                Select(startIndex, endIndex);
            }
            else
            {
                // Toggles the field IsBold reports and resolves a font to match it.
                isBold = !isBold;
                font = resolveFont(fontFamily, fontSize, isBold, isItalic, isUnderline);
            }
        }

        public void ChangeItalic()
        {
            if (isTextSelected)
            {
                int startIndex = selectionStart;
                int endIndex = selectionEnd;
                bool isDirectionRight = cursorIndex >= endIndex;
                int length = endIndex - startIndex;
                Cell[] oldCells = GetCells(startIndex, length);
                // As in ChangeBold, the first selected cell decides the single value for the whole
                // range, and this local shadows the isItalic field.
                bool isItalic = !cells[startIndex].IsItalic;
                for (int i = startIndex; i < endIndex; i++)
                {
                    Cell oldCell = cells[i];
                    if (oldCell.Image == null)
                    {
                        Font font = resolveFont(oldCell.FontFamily, oldCell.FontSize, oldCell.IsBold, isItalic,
                            oldCell.IsUnderline);
                        Cell newCell = new Cell(oldCell.Char, oldCell.FontFamily, oldCell.FontSize, oldCell.IsBold,
                            isItalic, oldCell.IsUnderline, font, oldCell.Ink, oldCell.Paper);
                        cells[i] = newCell;
                    }
                }

                Cell[] newCells = GetCells(startIndex, length);
                if (!isEqual(oldCells, newCells))
                {
                    TextMemento memento =
                        new TextMemento("change", startIndex, startIndex, endIndex, isDirectionRight, oldCells,
                            newCells);
                    undoManager.PushMemento(memento);
                }

                BroadcastEvent("textChanged", "");
                Select(startIndex, endIndex);
            }
            else
            {
                isItalic = !isItalic;
                font = resolveFont(fontFamily, fontSize, isBold, isItalic, isUnderline);
            }
        }

        public void ChangeUnderline()
        {
            if (isTextSelected)
            {
                int startIndex = selectionStart;
                int endIndex = selectionEnd;
                bool isDirectionRight = cursorIndex >= endIndex;
                int length = endIndex - startIndex;
                Cell[] oldCells = GetCells(startIndex, length);
                // As in ChangeBold, the first selected cell decides the single value for the whole
                // range, and this local shadows the isUnderline field.
                bool isUnderline = !cells[startIndex].IsUnderline;
                for (int i = startIndex; i < endIndex; i++)
                {
                    Cell oldCell = cells[i];
                    if (oldCell.Image == null)
                    {
                        Font font = resolveFont(oldCell.FontFamily, oldCell.FontSize, oldCell.IsBold, oldCell.IsItalic,
                            isUnderline);
                        Cell newCell = new Cell(oldCell.Char, oldCell.FontFamily, oldCell.FontSize, oldCell.IsBold,
                            oldCell.IsItalic, isUnderline, font, oldCell.Ink, oldCell.Paper);
                        cells[i] = newCell;
                    }
                }

                Cell[] newCells = GetCells(startIndex, length);
                if (!isEqual(oldCells, newCells))
                {
                    TextMemento memento =
                        new TextMemento("change", startIndex, startIndex, endIndex, isDirectionRight, oldCells,
                            newCells);
                    undoManager.PushMemento(memento);
                }

                BroadcastEvent("textChanged", "");
                Select(startIndex, endIndex);
            }
            else
            {
                isUnderline = !isUnderline;
                font = resolveFont(fontFamily, fontSize, isBold, isItalic, isUnderline);
            }
        }

        /// <summary>
        /// Sets only the ink of text cells; paper, font and flags stay the same, so no font needs
        /// resolving.
        /// </summary>
        public void ChangeColor(uint ink)
        {
            if (isTextSelected)
            {
                int startIndex = selectionStart;
                int endIndex = selectionEnd;
                bool isDirectionRight = cursorIndex >= endIndex;
                int length = endIndex - startIndex;
                Cell[] oldCells = GetCells(startIndex, length);
                for (int i = startIndex; i < endIndex; i++)
                {
                    Cell oldCell = cells[i];
                    if (oldCell.Image == null)
                    {
                        // The cell with its new ink is written back at the same index.
                        oldCell.Ink = ink;
                        cells[i] = oldCell;
                    }
                }

                Cell[] newCells = GetCells(startIndex, length);
                if (!isEqual(oldCells, newCells))
                {
                    TextMemento memento =
                        new TextMemento("change", startIndex, startIndex, endIndex, isDirectionRight, oldCells,
                            newCells);
                    undoManager.PushMemento(memento);
                }

                BroadcastEvent("textChanged", "");
                Select(startIndex, endIndex);
            }
            else
            {
                // With no selection, only the current ink field changes, with no undo step or
                // event.
                this.ink = ink;
            }
        }

        #endregion

        #region Shutdown

        protected override void shutdown()
        {
            // RichText declares no fields of its own, so shutdown only defers to Text.
            base.shutdown();
        }

        #endregion
    }
}
