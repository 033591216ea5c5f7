using BrivoZo.Exec;

using System.Text;

namespace BrivoZo.Liquid {
  /// <summary>
  /// Reads text lines from a stream. A line ends at 13 (what TextWriter writes), at 10, or at a
  /// 13 10 pair; it also ends where the stream runs dry, ends, or holds an object next.
  /// </summary>
  public class TextReader : Liquid.Object {

    protected Stream stream;

    // The last line ended at 13, so a 10 right after it belongs to the same line end.
    protected bool afterReturn;

    public TextReader (Sandbox sandbox, int id)
      : base (sandbox, id) {}

    public override string Inspect() {
      return "TextReader";
    }

    public void Constructor (Stream stream) {
      Constructor();

      if (stream == null) {
        RaiseError (ErrorCode.NullObject, "");
        return;
      }

      if (!stream.IsOpen) {
        RaiseError (ErrorCode.StreamNotOpen, "");
        return;
      }

      this.stream = sandbox.ObjectPool.Copy (stream) as Stream;
    }

    public long GetLength() {
      return stream.GetLength();
    }

    public bool EndOfStream() {
      return stream.EndOfStream();
    }

    public string ReadLine() {
      var line = new StringBuilder();

      while (stream.GetLength() > 0 && !stream.IsObjectNext() && !stream.EndOfStream()) {
        int ch = stream.Read();

        if (ch == Stream.LINEFEED && afterReturn) {
          afterReturn = false;
          continue;
        }

        afterReturn = ch == Stream.ENTER;

        if (ch == Stream.ENTER || ch == Stream.LINEFEED || ch == Stream.END_OF_STREAM) {
          break;
        }

        line.Append ((char)ch);
      }

      return line.ToString();
    }

    protected override void shutdown() {
      sandbox.ObjectPool.Free (stream);
      stream = null;
      base.shutdown();
    }
  }
}
