/*
 * Defines the abstract stream object that the memory stream and pipe derive from. It holds the
 * open, blocked and seek flags, length and position, and the marker and character constants they
 * use. The length and position getters and the string helpers check the open flag, raising
 * StreamNotOpen and returning a neutral value when closed. The string helpers convert through
 * ASCII and delegate to the subclass's Read and Write.
 */
using System.Text;

namespace BrivoZo.Liquid {
    public abstract class Stream : Object {
        /// <summary>
        /// Negative, so it cannot be mistaken for a byte value from 0 to 255.
        /// </summary>
        public const int END_OF_STREAM = -1;
        public const int OBJECT = 1;
        public const int UNKNOWN = 63;
        public const int TAB = 9;
        public const int LINEFEED = 10;
        public const int ENTER = 13;

        protected bool isOpen;
        protected bool isBlocked;
        protected bool canSeek;
        protected long length;
        protected long position;

        public bool IsOpen {
            get { return isOpen; }
        }

        public bool IsBlocked {
            get { return isBlocked; }
        }

        public bool CanSeek {
            get { return canSeek; }
        }

        public Stream(Exec.Sandbox sandbox, int id) : base(sandbox, id) { }

        public override string Inspect() {
            return string.Format("Stream (Position: {0}, Length: {1})", position, length);
        }

        public new void Constructor() {
            base.Constructor();
            isOpen = false;
            isBlocked = false;
            canSeek = false;
            length = 0;
            position = 0;
        }

        public abstract void Close();

        public abstract void EndStream();

        public abstract bool EndOfStream();

        public abstract void Flush();

        public long GetLength() {
            if (!isOpen) {
                RaiseError(ErrorCode.StreamNotOpen, "");
                return 0;
            }

            return length;
        }

        public long GetPosition() {
            if (!isOpen) {
                RaiseError(ErrorCode.StreamNotOpen, "");
                return 0;
            }

            return position;
        }

        public abstract bool IsObjectNext();

        public abstract void Open();

        public abstract int Read();

        public abstract byte[] Read(int count);

        public abstract Object ReadObject();

        public string ReadString(int count) {
            if (!isOpen) {
                RaiseError(ErrorCode.StreamNotOpen, "");
                return "";
            }

            // Stricter than Read: a count of 0 is an error here.
            if (count <= 0) {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return "";
            }

            var data = Read(count);
            if (data == null) {
                return "";
            }

            // Bytes above 127 decode as question marks under ASCII.
            return Encoding.ASCII.GetString(data);
        }

        public abstract void Seek(long position);

        public abstract void SetLength(long length);

        public abstract void Write(byte data);

        public abstract void Write(byte[] data);

        public void WriteString(string text) {
            if (!isOpen) {
                RaiseError(ErrorCode.StreamNotOpen, "");
                return;
            }

            // Characters outside ASCII become question marks before they are written.
            var data = Encoding.ASCII.GetBytes(text);

            Write(data);
        }

        public abstract void WriteObject(Object obj);

        protected override void dispose() {
            // Closing on dispose lets the subclass release buffered state, such as objects still
            // queued in a pipe.
            Close();
            base.dispose();
        }
    }
}
