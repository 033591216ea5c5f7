namespace BrivoZo.Liquid
{
	/// <summary>
	/// One undoable step. action names the step; a subclass such as Text.TextMemento carries what
	/// the undo and redo delegates need to reverse and repeat it.
	/// </summary>
	public class Memento
	{
		protected string action;

		public string Action
		{
			get { return action; }
		}
	}
}
