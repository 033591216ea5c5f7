/*
 * Writes strings and line breaks to a stream, which must be open when Constructor runs. It keeps a
 * copy taken from the sandbox object pool and frees it in shutdown. WriteLine writes the text and
 * then the Stream.ENTER byte.
 */
using BrivoZo.Exec;

using System.IO;

namespace BrivoZo.Liquid {
  public class TextWriter : Liquid.Object {

    protected Stream stream;

    public TextWriter (Sandbox sandbox, int id)
      : base (sandbox, id) {}

    public override string Inspect() {
      return "TextWriter";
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

    /// <summary>
    /// Needs Constructor to have stored a stream; after a rejected or missing stream the field is
    /// null.
    /// </summary>
    public void Write (string text) {
      stream.WriteString (text);
    }

    public void WriteLine() {
      stream.Write ((byte)Stream.ENTER);
    }

    public void WriteLine (string text) {
      stream.WriteString (text);

      stream.Write ((byte)Stream.ENTER);
    }

    protected override void shutdown() {
      sandbox.ObjectPool.Free (stream);
      stream = null;
      base.shutdown();
    }
  }
}
