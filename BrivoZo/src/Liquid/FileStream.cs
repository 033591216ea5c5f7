/*
 * Connects a disk file to the sandbox Stream interface. Constructor only records the path; Open
 * resolves it through the process's FileManager and opens or creates the file. The inherited
 * isOpen, position and length fields mirror the underlying System.IO.FileStream and are refreshed
 * after each read, write, seek or resize, which the end-of-stream and range guards rely on.
 * EndStream, ReadObject and WriteObject raise Denied. Close flushes before releasing the handle,
 * so buffered writes reach the file.
 */
using BrivoZo.Exec;

using System;
using System.Linq;

namespace BrivoZo.Liquid {

  public class FileStream : Stream {

    protected string path;
    protected System.IO.FileStream fileStream;

    /// <summary>
    /// The full path reported by the open file, or "" before Open and after Close.
    /// </summary>
    public string Name {
      get {
        if (fileStream == null) {
          return "";
        }
        else {
          return fileStream.Name;
        }
      }
    }

    public FileStream (Sandbox sandbox, int id)
      : base (sandbox, id) {}

    public override string Inspect() {
      return string.Format ("FileStream (Path: \"{0}\", Position: {1}, Length: {2})", path, position, length);
    }

    public void Constructor (string path) {
      Constructor();

      canSeek = true;
      length = 0;
      position = 0;
      this.path = path;
      fileStream = null;
    }

    public override void Close() {
      Flush();
      isOpen = false;
      fileStream?.Close();
      fileStream = null;
    }

    public override void EndStream() {
      RaiseError (ErrorCode.Denied, "");
    }

    public override bool EndOfStream() {
      if (!isOpen) {
        RaiseError (ErrorCode.StreamNotOpen, "");
        return false;
      }
      return position >= length;
    }

    public override void Flush() {
      fileStream?.Flush();
    }

    public override bool IsObjectNext() {
      return false;
    }

    public override void Open() {
      if (isOpen) {
        RaiseError (ErrorCode.StreamOpen, "");
        return;
      }

      try {
        string fullPath = process.FileManager.GetFullPath (path);
        // OpenOrCreate creates an empty file when none exists, so Open on a new path succeeds with
        // a length of 0.
        fileStream = System.IO.File.Open (fullPath, System.IO.FileMode.OpenOrCreate);
        isOpen = true;
        length = fileStream.Length;
        position = fileStream.Position;
      } catch {
        RaiseError (ErrorCode.Denied, "");
      }
    }

    /// <summary>
    /// Returns -1 once position reaches length; otherwise returns the next byte, from 0 to 255.
    /// </summary>
    public override int Read() {
      if (!isOpen) {
        RaiseError (ErrorCode.StreamNotOpen, "");
        return 0;
      }

      if (position >= length) {
        return -1;
      }

      try {
        int byteCode = fileStream.ReadByte();
        position++;
        return byteCode;
      } catch {
        RaiseError (ErrorCode.Denied, "");
        return 0;
      }
    }

    /// <summary>
    /// Returns null at the end of the stream and a shorter array on a short read. With length 10
    /// and position 8, Read(5) reads 2 bytes, leaves count at 3 and returns those 2 bytes.
    /// </summary>
    public override byte[] Read (int count) {
      if (!isOpen) {
        RaiseError (ErrorCode.StreamNotOpen, "");
        return null;
      }

      if (count < 0) {
        RaiseError (ErrorCode.IllegalQuantity, "");
        return null;
      }

      if (position >= length) {
        return null;
      }

      try {
        byte[] data = new byte[count];
        int bytesRead = fileStream.Read (data, 0, count);
        position += bytesRead;
        count -= bytesRead;
        if (count == 0) {
          return data;
        }
        else {
          return data.Take (bytesRead).ToArray();
        }
      } catch {
        RaiseError (ErrorCode.Denied, "");
        return null;
      }
    }

    public override Liquid.Object ReadObject() {
      RaiseError (ErrorCode.Denied, "");
      return null;
    }

    public override void Seek (long position) {
      if (!isOpen) {
        RaiseError (ErrorCode.StreamNotOpen, "");
        return;
      }

      if (!canSeek) {
        RaiseError (ErrorCode.Denied, "");
        return;
      }

      // position may equal length, which places the stream at its end.
      if (position < 0 || position > length) {
        RaiseError (ErrorCode.IllegalQuantity, "");
        return;
      }

      try {
        fileStream.Seek (position, System.IO.SeekOrigin.Begin);
        this.position = fileStream.Position;
      } catch {
        RaiseError (ErrorCode.Denied, "");
      }
    }

    public override void SetLength (long length) {
      if (!isOpen) {
        RaiseError (ErrorCode.StreamNotOpen, "");
        return;
      }

      if (length < 0) {
        RaiseError (ErrorCode.IllegalQuantity, "");
        return;
      }

      try {
        fileStream.SetLength (length);
        this.length = fileStream.Length;
        this.position = fileStream.Position;
      } catch {
        RaiseError (ErrorCode.Denied, "");
      }
    }

    public override void Write (byte ch) {
      if (!isOpen) {
        RaiseError (ErrorCode.StreamNotOpen, "");
        return;
      }

      try {
        fileStream.WriteByte (ch);
        position++;
        length = fileStream.Length;
      } catch {
        RaiseError (ErrorCode.Denied, "");
      }
    }

    public override void Write (byte[] data) {
      if (!isOpen) {
        RaiseError (ErrorCode.StreamNotOpen, "");
        return;
      }

      try {
        int byteCount = data.Length;
        fileStream.Write (data, 0, byteCount);
        position += byteCount;
        length = fileStream.Length;
      } catch {
        RaiseError (ErrorCode.Denied, "");
      }
    }

    public override void WriteObject (Liquid.Object obj) {
      RaiseError (ErrorCode.Denied, "");
    }

    protected override void shutdown() {
      base.shutdown();
      fileStream = null;
    }
  }
}
