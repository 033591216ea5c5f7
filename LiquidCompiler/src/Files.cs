/*
 * Counts the lines in a file by scanning its raw bytes. Also shows Windows Forms open and save
 * dialogs and returns the chosen path, or an empty string when the user cancels.
 */
using System.IO;
using System.Windows.Forms;

namespace LiquidCompiler
{
    public static class Files
    {
        public static long CountLines(string path)
        {
            long linesCount = 0;
            // This 1 MiB buffer is reused for every read, and len limits the scan to the bytes
            // filled in each pass.
            byte[] buf = new byte[1024 * 1024];
            // lineTerminator stays 0 until the first CR or LF is seen, and from then on holds that
            // byte as the file's line terminator.
            int lineTerminator = 0; // 10 = 0x0A; 13 = 0x0D
            int data = 0;

            // FileShare.ReadWrite lets the count proceed while another process has the file open
            // for writing.
            using (BinaryReader reader = new BinaryReader(File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                int len = 0;
                while ((len = reader.Read(buf, 0, buf.Length)) > 0)
                {
                    for (int i = 0; i < len; i++)
                    {
                        data = buf[i];

                        if (lineTerminator != 0) //previous character was new line
                        {
                            if (data == lineTerminator)
                            {
                                linesCount++;
                            }
                        }
                        else if (data == 0x0A || data == 0x0D)
                        {
                            lineTerminator = data;
                            linesCount++;
                        }
                    }
                }
            }

            // data holds the file's last byte, so a final line without a terminator is counted.
            // For example, "a\nb" gives 2, and so does "a\nb\n". An empty file, or one whose last
            // byte is 0, adds nothing.
            if ((data != 0x0A) && (data != 0x0D) && (data != 0))
                linesCount++;

            return linesCount;
        }

        public static string OpenFileDialog(string initialDirectory, string defaultExt, string filter)
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                DefaultExt = defaultExt,
                Filter = filter
            };

            // The string "default" sets RestoreDirectory instead of a starting folder, which makes
            // the dialog put the process's current directory back after it closes.
            if (initialDirectory != "default")
            {
                dialog.InitialDirectory = initialDirectory;
            }
            else
            {
                dialog.RestoreDirectory = true;
            }

            // The empty string is the result when the dialog is cancelled or closed.
            string path = "";

            // Show open file dialog box
            DialogResult result = dialog.ShowDialog();
            // Process open file dialog box results
            if (result == DialogResult.OK)
            {
                path = dialog.FileName;
            }

            return path;
        }

        public static string SaveFileDialog(string initialDirectory, string defaultExt, string filter)
        {
            SaveFileDialog dialog = new SaveFileDialog
            {
                DefaultExt = defaultExt,
                Filter = filter
            };

            // This handles "default" the same way as OpenFileDialog.
            if (initialDirectory != "default")
            {
                dialog.InitialDirectory = initialDirectory;
            }
            else
            {
                dialog.RestoreDirectory = true;
            }

            string path = "";

            // Show save file dialog box
            DialogResult result = dialog.ShowDialog();
            // Process save file dialog box results
            if (result == DialogResult.OK)
            {
                path = dialog.FileName;
            }

            return path;
        }
    }
}
