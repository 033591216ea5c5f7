using System.Collections.Generic;
using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
	/// <summary>
	/// Two stacks of mementos. Undo moves the latest step to the redo stack through the undo
	/// delegate, and Redo moves it back through the redo delegate. The owner calls NoRedos when
	/// the document changes; the changes the delegates themselves make do not count.
	/// </summary>
	public class UndoManager : Object
	{
		protected UndoDelegate undoDelegate;
		protected RedoDelegate redoDelegate;
		protected Stack<Memento> undoStack;
		protected Stack<Memento> redoStack;
		protected bool isRestoring;

		public bool IsUndoStackEmpty
		{
			get { return undoStack.Count == 0; }
		}

		public bool IsRedoStackEmpty
		{
			get { return redoStack.Count == 0; }
		}

		public UndoManager (Sandbox sandbox, int id) : base (sandbox, id)
		{
		}

		public override string Inspect ()
		{
			return string.Format ("UndoManager (Undos: {0}, Redos: {1})", undoStack.Count, redoStack.Count);
		}

		public void Constructor (UndoDelegate undoDelegate, RedoDelegate redoDelegate)
		{
			Constructor ();
			this.undoDelegate = undoDelegate;
			this.redoDelegate = redoDelegate;
			undoStack = new Stack<Memento> ();
			redoStack = new Stack<Memento> ();
		}

		public void PushMemento (Memento memento)
		{
			undoStack.Push (memento);
		}

		/// <summary>
		/// Returns false when there is nothing to undo.
		/// </summary>
		public bool Undo ()
		{
			if (undoStack.Count == 0) {
				return false;
			}

			Memento memento = undoStack.Pop ();
			isRestoring = true;
			undoDelegate (memento);
			isRestoring = false;
			redoStack.Push (memento);
			return true;
		}

		/// <summary>
		/// Returns false when there is nothing to redo.
		/// </summary>
		public bool Redo ()
		{
			if (redoStack.Count == 0) {
				return false;
			}

			Memento memento = redoStack.Pop ();
			isRestoring = true;
			redoDelegate (memento);
			isRestoring = false;
			undoStack.Push (memento);
			return true;
		}

		public void NoRedos ()
		{
			if (!isRestoring) {
				redoStack.Clear ();
			}
		}

		protected override void shutdown ()
		{
			undoStack = null;
			redoStack = null;
			undoDelegate = null;
			redoDelegate = null;
			base.shutdown ();
		}
	}
}
