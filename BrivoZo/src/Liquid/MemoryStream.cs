/*
 * Keeps a seekable byte stream in a growable array. Length counts the valid bytes, position is the
 * next byte to read or write, and capacity is the array size. Writes grow capacity in whole
 * multiples of BUFFER_SIZE and extend length when they pass its end, while reads stop at length.
 * Closing only clears the open flag, so the bytes and position survive a reopen. Object reads and
 * writes are refused with Denied.
 */
using System;
using System.Linq;

namespace BrivoZo.Liquid {
    public class MemoryStream : Stream {
        public const long BUFFER_SIZE = 4096;

        /// <summary>
        /// Kept as a multiple of BUFFER_SIZE and equal to buffer.Length; resizing casts it to int,
        /// so growth past int.MaxValue is refused.
        /// </summary>
        protected long capacity;
        protected byte[] buffer;

        public MemoryStream(Exec.Sandbox sandbox, int id) : base(sandbox, id) { }

        public override string Inspect() {
            return string.Format("MemoryStream (Position: {0}, Length: {1})", position, length);
        }

        /// <summary>
        /// A new stream starts empty, with length 0 over a zeroed buffer of BUFFER_SIZE bytes.
        /// </summary>
        public new void Constructor() {
            base.Constructor();
            canSeek = true;
            length = 0;
            position = 0;
            capacity = BUFFER_SIZE;
            buffer = new byte[capacity];
        }

        public override void Close() {
            Flush();
            isOpen = false;
        }

        public override void EndStream() { }

        public override bool EndOfStream() {
            if (!isOpen) {
                RaiseError(ErrorCode.StreamNotOpen, "");
                return false;
            }

            return position >= length;
        }

        public override void Flush() { }

        public override bool IsObjectNext() {
            return false;
        }

        public override void Open() {
            if (isOpen) {
                RaiseError(ErrorCode.StreamOpen, "");
                return;
            }

            isOpen = true;
        }

        public override int Read() {
            if (!isOpen) {
                RaiseError(ErrorCode.StreamNotOpen, "");
                return 0;
            }

            // Bytes between length and capacity are spare space, not data.
            if (position >= length) {
                return END_OF_STREAM;
            }

            return buffer[position++];
        }

        public override byte[] Read(int count) {
            if (!isOpen) {
                RaiseError(ErrorCode.StreamNotOpen, "");
                return null;
            }

            if (count < 0) {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return null;
            }

            // At or past the end the result is null, not an empty array; a count of 0 with data
            // left gives an empty array.
            if (position >= length) {
                return null;
            }

            var data = new byte[count];
            var i = 0;
            while (count > 0 && position < length) {
                data[i++] = buffer[position++];
                count--;
            }

            // Fewer bytes were left than asked for, so the result is trimmed: asking for 10 with 4
            // remaining gives a 4-byte array.
            if (count > 0) {
                return data.Take(i).ToArray();
            }

            return data;
        }

        public override Object ReadObject() {
            RaiseError(ErrorCode.Denied, "");
            return null;
        }

        public override void Seek(long position) {
            if (!isOpen) {
                RaiseError(ErrorCode.StreamNotOpen, "");
                return;
            }

            if (!canSeek) {
                RaiseError(ErrorCode.Denied, "");
                return;
            }

            if (position < 0 || position > length) {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            this.position = position;
        }

        public override void SetLength(long length) {
            if (!isOpen) {
                RaiseError(ErrorCode.StreamNotOpen, "");
                return;
            }

            if (length < 0 || length > int.MaxValue) {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            // Capacity rounds up to the next whole block, leaving at least one spare byte. Length
            // 5000 gives scale 2 and capacity 8192, length 4096 also gives 8192, and length 0
            // gives 4096. A smaller length truncates the array.
            var scale = length / BUFFER_SIZE + 1;
            capacity = scale * BUFFER_SIZE;
            System.Array.Resize(ref buffer, (int)capacity);
            this.length = length;
            // Keeps position within the new length so later reads and writes start inside the
            // data.
            if (position > length) {
                position = length;
            }
        }

        public override void Write(byte ch) {
            if (!isOpen) {
                RaiseError(ErrorCode.StreamNotOpen, "");
                return;
            }

            // Grows one block before the last slot is used, so a spare byte always remains: with
            // capacity 4096, writing at position 4095 first grows it to 8192.
            if (position + 1 >= capacity) {
                capacity += BUFFER_SIZE;
                if (capacity > int.MaxValue) {
                    RaiseError(ErrorCode.OutOfMemory, "");
                    return;
                }
                System.Array.Resize(ref buffer, (int)capacity);
            }
            buffer[position++] = ch;

            if (position > length) {
                length = position;
            }
        }

        public override void Write(byte[] data) {
            if (!isOpen) {
                RaiseError(ErrorCode.StreamNotOpen, "");
                return;
            }
            var count = data.Length;

            if (position + count >= capacity) {
                // Computes the needed size in one step rather than block by block: position 100
                // plus 5000 bytes gives scale 2 and capacity 8192.
                var scale = (position + count) / BUFFER_SIZE + 1;
                capacity = scale * BUFFER_SIZE;
                if (capacity > int.MaxValue) {
                    RaiseError(ErrorCode.OutOfMemory, "");
                    return;
                }
                System.Array.Resize(ref buffer, (int)capacity);
            }
            var i = 0;
            while (count > 0) {
                buffer[position++] = data[i++];
                count--;
            }
            // Overwriting inside the existing data leaves length unchanged.
            if (position > length) {
                length = position;
            }
        }

        public override void WriteObject(Object obj) {
            RaiseError(ErrorCode.Denied, "");
        }

        protected override void shutdown() {
            buffer = null;
            base.shutdown();
        }
    }
}
