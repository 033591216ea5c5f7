/*
 * Checks that a stream is supplied and open, keeps its own copy of it taken from the sandbox
 * object pool, and frees that copy on shutdown. Parse passes the given text to
 * CsvStateMachine.Parse and returns the result.
 */
using BrivoZo.Exec;

using System.IO;

namespace BrivoZo.Liquid {
  public class DelimitedReader : Liquid.Object {

    protected Stream stream;

    public DelimitedReader (Sandbox sandbox, int id)
      : base (sandbox, id) {}

    public override string Inspect() {
      return "DelimitedReader";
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

    public string Parse (string text) {
      return CsvStateMachine.Parse (text);
    }

    protected override void shutdown() {
      sandbox.ObjectPool.Free (stream);
      stream = null;
      base.shutdown();
    }
  }
}
