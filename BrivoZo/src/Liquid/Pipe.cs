/*
 * Passes text and object references from a writer to a reader through a first-in first-out queue
 * of ints. Each written byte is queued as itself if it is tab, linefeed, carriage return or
 * printable, and otherwise as UNKNOWN. An object takes two entries, the OBJECT marker and then its
 * pool id, but counts once in length. EndStream appends an END_OF_STREAM marker, which length does
 * not count and reads never remove. Reads that cannot be satisfied set isBlocked and return at
 * once instead of waiting, and discarding queued objects frees their pool entries.
 */
using System.Collections.Generic;
using System.Linq;

namespace BrivoZo.Liquid {
    public class Pipe : Stream {
        /// <summary>
        /// Holds byte values, OBJECT markers each followed by an object id, and END_OF_STREAM
        /// markers.
        /// </summary>
        protected Queue<int> buffer;

        public Pipe(BrivoZo.Exec.Sandbox sandbox, int id) : base(sandbox, id) { }

        public override string Inspect() {
            return string.Format("Pipe (Length: {0})", length);
        }

        public new void Constructor() {
            base.Constructor();
            canSeek = false;
            length = 0;
            position = 0;
            buffer = new Queue<int>();
        }

        private bool isValid(int ch) {
            // Also keeps the value of OBJECT out of the queue as data, so a written byte can never
            // pose as a marker.
            return ch == TAB || ch == LINEFEED || ch == ENTER || (ch >= ' ' && ch <= '~');
        }

        private bool hasEndMarker() {
            // The entry after an OBJECT marker is an object id, not a marker, so it is skipped
            // rather than tested.
            var skipId = false;
            foreach (var ch in buffer) {
                if (skipId) {
                    skipId = false;
                } else if (ch == OBJECT) {
                    skipId = true;
                } else if (ch == END_OF_STREAM) {
                    return true;
                }
            }
            return false;
        }

        public override void Close() {
            Flush();
            isOpen = false;
        }

        public override void EndStream() {
            buffer.Enqueue(END_OF_STREAM);
        }

        public override bool EndOfStream() {
            if (!isOpen) {
                RaiseError(ErrorCode.StreamNotOpen, "");
                return false;
            }

            if (buffer.Count == 0) {
                return false;
            }

            // An empty queue only means nothing has been written yet, so it is not reported as the
            // end.
            return buffer.Peek() == END_OF_STREAM;
        }

        public override void Flush() {
            while (buffer.Count != 0) {
                var ch = buffer.Dequeue();
                if (ch == OBJECT) {
                    // The object id follows its marker and is freed to balance the Copy made in
                    // WriteObject.
                    var id = buffer.Dequeue();
                    sandbox.ObjectPool.Free(id);
                }
            }
            // Queued end markers are dropped too, so a flushed pipe no longer reports end of
            // stream.
            length = 0;
        }

        public override bool IsObjectNext() {
            if (!isOpen) {
                RaiseError(ErrorCode.StreamNotOpen, "");
                return false;
            }

            if (buffer.Count == 0) {
                return false;
            }

            return buffer.Peek() == OBJECT;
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

            // Only an empty queue blocks; a queue holding just an end marker has length 0 but
            // still reaches the marker check below.
            if (length < 1 && buffer.Count == 0) {
                isBlocked = true;
                return 0;
            }
            isBlocked = false;

            var ch = buffer.Peek();

            // The marker is peeked, not dequeued, so every later read also reports the end.
            if (ch == END_OF_STREAM) {
                return END_OF_STREAM;
            }

            // Reading an object as a byte discards it, frees its pool entry and yields UNKNOWN.
            if (ch == OBJECT) {
                buffer.Dequeue();
                var id = buffer.Dequeue();
                sandbox.ObjectPool.Free(id);
                length--;
                return UNKNOWN;
            }

            if (isValid(ch)) {
                var ret = buffer.Dequeue();
                length--;
                return ret;
            }

            buffer.Dequeue();
            length--;
            return UNKNOWN;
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

            // Waits until at least count items or an end marker are queued, so there are no partial
            // reads while a writer is still active. Fewer bytes come back only when an end marker is reached.
            if (length < count && !hasEndMarker()) {
                isBlocked = true;
                return null;
            }
            isBlocked = false;

            // For example, with 3 bytes and then an end marker queued, Read(5) passes the check
            // above and returns those 3 bytes, leaving the marker in place.
            var data = new byte[count];
            var i = 0;
            while (count > 0) {
                if (buffer.Count == 0) {
                    isBlocked = true;
                    break;
                } else {
                    var ch = buffer.Peek();
                    if (ch == END_OF_STREAM) {
                        break;
                    }
                    if (ch == OBJECT) {
                        buffer.Dequeue();
                        var id = buffer.Dequeue();
                        sandbox.ObjectPool.Free(id);
                        data[i++] = UNKNOWN;
                        length--;
                    } else if (isValid(ch)) {
                        buffer.Dequeue();
                        data[i++] = (byte)ch;
                        length--;
                    } else {
                        buffer.Dequeue();
                        data[i++] = UNKNOWN;
                        length--;
                    }
                }
                count--;
            }

            if (count > 0) {
                return data.Take(i).ToArray();
            }

            return data;
        }

        public override Object ReadObject() {
            if (!isOpen) {
                RaiseError(ErrorCode.StreamNotOpen, "");
                return null;
            }

            if (length < 1) {
                isBlocked = true;
                return null;
            }
            isBlocked = false;

            // Callers can check IsObjectNext first; a byte at the head is consumed here and null
            // is returned.
            var type = buffer.Dequeue();
            length--;

            if (type != OBJECT) {
                return null;
            }

            var id = buffer.Dequeue();
            return sandbox.ObjectPool[id];
        }

        public override void Seek(long position) {
            RaiseError(ErrorCode.Denied, "");
        }

        public override void SetLength(long length) {
            RaiseError(ErrorCode.Denied, "");
        }

        public override void Write(byte ch) {
            if (!isOpen) {
                RaiseError(ErrorCode.StreamNotOpen, "");
                return;
            }

            if (isValid(ch)) {
                buffer.Enqueue(ch);
            } else {
                buffer.Enqueue(UNKNOWN);
            }
            length++;
        }

        public override void Write(byte[] data) {
            if (!isOpen) {
                RaiseError(ErrorCode.StreamNotOpen, "");
                return;
            }

            var count = data.Length;
            var i = 0;
            while (count > 0) {
                var ch = data[i++];
                if (isValid(ch)) {
                    buffer.Enqueue(ch);
                } else {
                    buffer.Enqueue(UNKNOWN);
                }
                length++;
                count--;
            }
        }

        public override void WriteObject(Object obj) {
            if (!isOpen) {
                RaiseError(ErrorCode.StreamNotOpen, "");
                return;
            }
            buffer.Enqueue(OBJECT);
            length++;
            // Copies the object in the pool before its id is queued; Flush or a byte read frees
            // that id, while ReadObject returns the pool entry without freeing it.
            sandbox.ObjectPool.Copy(obj);
            buffer.Enqueue(obj.ThisId);
        }

        protected override void shutdown() {
            buffer = null;
            base.shutdown();
        }
    }
}
