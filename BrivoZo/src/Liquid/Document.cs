/*
 * Provides a base document object that holds an optional undo manager, reports which edit commands
 * are available and tracks a modified flag through its own events. Constructor registers the
 * document's event names and subscribes the document to documentModified and undo, so eventHandler
 * sees those broadcasts. A modification marks the document modified and drops pending redos. An
 * undo that empties the undo stack clears the flag and raises undoStackEmpty. Undo and Redo
 * broadcast only when the manager reports success, and the clipboard, find and select members here
 * are no-op virtual defaults.
 */
namespace BrivoZo.Liquid {
    public class Document : Data {
        #region Members

        #region Properties

        /// <summary>
        /// Stays null unless a subclass assigns it, so every member that uses it checks for null
        /// first; shutdown returns it to the sandbox object pool.
        /// </summary>
        protected UndoManager undoManager;
        
        #endregion

        #endregion
        
        public Document(Exec.Sandbox sandbox, int id) : base(sandbox, id) {}
        
        public UndoManager UndoManager {
            get { return undoManager; }
        }

        public virtual bool CanUndo {
            get { return undoManager != null && !undoManager.IsUndoStackEmpty; }
        }

        public virtual bool CanRedo {
            get { return undoManager != null && !undoManager.IsRedoStackEmpty; }
        }

        public virtual bool CanCut {
            get { return false; }
        }

        public virtual bool CanCopy {
            get { return false; }
        }

        public virtual bool CanPaste {
            get { return false; }
        }

        public virtual bool CanFind {
            get { return false; }
        }

        public virtual bool CanReplace {
            get { return false; }
        }

        public virtual bool CanSelectAll {
            get { return false; }
        }

        public override string Inspect() {
            return "Document";
        }

        /// <summary>
        /// Hides rather than overrides the base Constructor, and calls it before resetting the undo
        /// manager and registering events.
        /// </summary>
        public new void Constructor() {
            base.Constructor();
            undoManager = null;

            RegisterEvent("documentModified");
            RegisterEvent("undo");
            RegisterEvent("undoStackEmpty");
            RegisterEvent("redo");
            RegisterEvent("redoStackFull");
            RegisterEvent("cut");
            RegisterEvent("copy");
            RegisterEvent("paste");
            RegisterEvent("selectAll");

            // Without these two subscriptions eventHandler would not receive the document's own
            // documentModified and undo broadcasts, leaving the modified flag and redo stack
            // untouched.
            SubscribeEvent(this, "documentModified");
            SubscribeEvent(this, "undo");
        }

        public void Undo() {
            if (undoManager == null) {
                return;
            }

            if (undoManager.Undo()) {
                BroadcastEvent("undo", "");
            }
        }

        public void Redo() {
            if (undoManager == null) {
                return;
            }

            if (undoManager.Redo()) {
                BroadcastEvent("redo", "");
            }
        }

        public virtual void Cut() { }

        public virtual void Copy() { }

        public virtual void Paste() { }

        public virtual string GetLastFind() {
            return "";
        }

        public virtual string GetLastReplace() {
            return "";
        }

        public virtual bool Find(string data) {
            return false;
        }

        public virtual bool FindNext() {
            return false;
        }

        public virtual bool FindLast() {
            return false;
        }

        public virtual bool Replace(string oldData, string newData) {
            return false;
        }

        public virtual int ReplaceAll(string oldData, string newData) {
            return 0;
        }

        public virtual void SelectAll() { }
        
        protected override void eventHandler(Event evt) {
            base.eventHandler(evt);

            var type = evt.Type;

            if (type == "documentModified") {
                // Any new edit invalidates the redo history, so pending redos are discarded.
                isModified = true;
                if (undoManager != null) {
                    undoManager.NoRedos();
                }
            } else if (type == "undo") {
                // Undoing back to an empty stack, for example two edits followed by two undos,
                // returns the document to its unmodified state.
                if (undoManager != null && undoManager.IsUndoStackEmpty) {
                    isModified = false;
                    BroadcastEvent("undoStackEmpty", "");
                }
            }
        }

        protected override void shutdown() {
            sandbox.ObjectPool.Free(undoManager);
            undoManager = null;
            
            base.shutdown();
        }
    }
}
