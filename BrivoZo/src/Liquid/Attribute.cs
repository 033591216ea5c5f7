/*
 * Holds one typed value (bool, double, string or packed uint color), converts it to any of those
 * types, and keeps it checked by validators and animated by transitions. A Constructor overload
 * fixes the type, and Assign, AddValidator and the transition methods raise IllegalType on a
 * mismatch. Changes from Assign or from the per-tick interrupt set hasChanged, broadcast
 * attributeChanged, then rerun every validator. Stored validators and transitions are taken with
 * ObjectPool.Copy and released with ObjectPool.Free.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrivoZo.DSL;
using BrivoZo.Exec;
using BrivoZo.Sprockets;

namespace BrivoZo.Liquid
{
	// Responsible for storing wrapping variables.
	public class Attribute : Object
	{
		// Members.
		protected string name;
		protected LiquidClass type;
		protected bool bValue;
		protected double dValue;
		public string sValue;
		public uint uValue;
		/// <summary>
		/// Set true on every change and cleared only by reading HasChanged, so two reads after one
		/// Assign return true, then false.
		/// </summary>
		protected bool hasChanged;
		protected LinkedQueue<Transition> transitions;
		protected Transition currentTransition;
		protected bool isValid;
		protected List<Validator> validators;
		// Public properties.
		public string Name { get { return name; } set { name = value; } }
		public LiquidClass Type { get { return type; } }
		public bool HasChanged { get { bool changed = hasChanged; hasChanged = false; return changed; } }
		public bool IsInTransition { get { return currentTransition != null; } }
		public bool IsValid { get { return isValid; } }
		// Constructor, destructor.
		public Attribute(Sandbox sandbox, int id) : base(sandbox, id) { }
		public override string Inspect() { return String.Format("Attribute (Type: {0}, Name: {1}, Value: {2})", this.type, this.name, this.GetValue()); }
		public void Constructor(Boolean value)
		{
			// Each overload runs the same steps in order: base setup, type, value, empty
			// transition queue and validator list, interrupts on so interrupt runs each tick, then
			// the two events this class broadcasts.
			this.Constructor();
			this.type = LiquidClass.Bool;
			this.bValue = value;
			this.transitions = new LinkedQueue<Transition>();
			this.isValid = true;
			this.validators = new List<Validator>();
			this.EnableInterrupts();
			this.RegisterEvent("attributeChanged");
			this.RegisterEvent("attributeInvalid");
		}
		public void Constructor(int value)
		{
			this.Constructor();
			// An int initial value makes a Double attribute, so it later accepts both Assign(int)
			// and Assign(double).
			this.type = LiquidClass.Double;
			this.dValue = (double)value;
			this.transitions = new LinkedQueue<Transition>();
			this.isValid = true;
			this.validators = new List<Validator>();
			this.EnableInterrupts();
			this.RegisterEvent("attributeChanged");
			this.RegisterEvent("attributeInvalid");
		}
		public void Constructor(double value)
		{
			this.Constructor();
			this.type = LiquidClass.Double;
			this.dValue = value;
			this.transitions = new LinkedQueue<Transition>();
			this.isValid = true;
			this.validators = new List<Validator>();
			this.EnableInterrupts();
			this.RegisterEvent("attributeChanged");
			this.RegisterEvent("attributeInvalid");
		}
		public void Constructor(string value)
		{
			this.Constructor();
			this.type = LiquidClass.String;
			this.sValue = value;
			this.transitions = new LinkedQueue<Transition>();
			this.isValid = true;
			this.validators = new List<Validator>();
			this.EnableInterrupts();
			this.RegisterEvent("attributeChanged");
			this.RegisterEvent("attributeInvalid");
		}
		public void Constructor(uint value)
		{
			this.Constructor();
			this.type = LiquidClass.Color;
			this.uValue = value;
			this.transitions = new LinkedQueue<Transition>();
			this.isValid = true;
			this.validators = new List<Validator>();
			this.EnableInterrupts();
			this.RegisterEvent("attributeChanged");
			this.RegisterEvent("attributeInvalid");
		}
		// Private methods.
		private void notify()
		{
			// Notify.
			if (this.hasChanged)
				this.BroadcastEvent("attributeChanged", this.GetValue());
		}
		/// <summary>
		/// Recomputes isValid from scratch: it starts true and any failing validator sets it false.
		/// Each failing validator broadcasts attributeInvalid on its own, so two failures give two
		/// events.
		/// </summary>
		private void validate()
		{
			// Perform validator functions.
			this.isValid = true;
			string val = this.CastToString();
			foreach (Validator validator in this.validators)
			{
				if (!validator.Validate(val))
				{
					this.isValid = false;
					this.BroadcastEvent("attributeInvalid", this.GetValue());
				}
			}
		}
		// Public methods.
		public void AddValidator(Validator validator)
		{
			// Must match the type of the attribute.
			if (this.type != validator.Type)
			{
				this.RaiseError(ErrorCode.IllegalType);
				return;
			}
			// Released again by ClearValidators or RemoveValidator.
			this.sandbox.ObjectPool.Copy(validator);
			this.validators.Add(validator);
			// Only the new validator runs here, and isValid is never set back to true, so an
			// attribute that is already invalid stays invalid until validate runs.
			string val = this.CastToString();
			if (!validator.Validate(val))
			{
				this.isValid = false;
				this.BroadcastEvent("attributeInvalid", this.GetValue());
			}
		}
		public void Assign(Boolean value)
		{
			// Must match the type of the attribute.
			if (this.type != LiquidClass.Bool)
			{
				this.RaiseError(ErrorCode.IllegalType);
				return;
			}
			// If the attribute's value has actually changed.
			if (this.bValue != value)
			{
				// Dropping transitions first stops the next interrupt from overwriting the
				// assigned value with an animated one.
				this.ClearTransitions();
				this.bValue = value;
				this.hasChanged = true;
				// attributeChanged goes out before validate, so a handler reading IsValid sees the
				// result from before this assignment.
				this.notify();
				this.validate();
			}
		}
		public void Assign(int value)
		{
			// Must match the type of the attribute.
			if (this.type != LiquidClass.Double)
			{
				this.RaiseError(ErrorCode.IllegalType);
				return;
			}
			// If the attribute's value has actually changed.
			if (this.dValue != value)
			{
				// Reached only when the value differs; assigning 4 to a dValue of 4.0 skips this,
				// so running transitions continue and no events fire.
				this.ClearTransitions();
				this.dValue = (double)value;
				this.hasChanged = true;
				this.notify();
				this.validate();
			}
		}
		public void Assign(double value)
		{
			// Must match the type of the attribute.
			if (this.type != LiquidClass.Double)
			{
				this.RaiseError(ErrorCode.IllegalType);
				return;
			}
			// If the attribute's value has actually changed.
			if (this.dValue != value)
			{
				this.ClearTransitions();
				this.dValue = value;
				this.hasChanged = true;
				this.notify();
				this.validate();
			}
		}
		public void Assign(string value)
		{
			// Must match the type of the attribute.
			if (this.type != LiquidClass.String)
			{
				this.RaiseError(ErrorCode.IllegalType);
				return;
			}
			// If the attribute's value has actually changed.
			if (this.sValue != value)
			{
				this.ClearTransitions();
				this.sValue = value;
				this.hasChanged = true;
				this.notify();
				this.validate();
			}
		}
		public void Assign(uint value)
		{
			// Must match the type of the attribute.
			if (this.type != LiquidClass.Color)
			{
				this.RaiseError(ErrorCode.IllegalType);
				return;
			}
			// If the attribute's value has actually changed.
			if (this.uValue != value)
			{
				this.ClearTransitions();
				this.uValue = value;
				this.hasChanged = true;
				this.notify();
				this.validate();
			}
		}
		public Boolean CastToBool()
		{
			switch (this.type)
			{
				case LiquidClass.Bool:
					return this.bValue;
				case LiquidClass.Double:
					return (this.dValue != 0.0);
				case LiquidClass.String:
					// A case-sensitive match on three literals: "", "0" and "false" give false,
					// while "False" or " 0" give true.
					return (this.sValue != "" && this.sValue != "0" && this.sValue != "false");
				case LiquidClass.Color:
					return (this.uValue != 0);
			}
			this.RaiseError(ErrorCode.InternalError);
			return false;
		}
		public int CastToInt()
		{
			switch (this.type)
			{
				case LiquidClass.Bool:
					return (this.bValue ? 1 : 0);
				case LiquidClass.Double:
					// Convert.ToInt32 rounds halves to even (2.5 gives 2, 3.5 gives 4) and throws
					// OverflowException outside the int range.
					return Convert.ToInt32(this.dValue);
				case LiquidClass.String:
					// A failed parse leaves val at 0, so "abc" casts to 0.
					Int32.TryParse(this.sValue, out int val);
					return val;
				case LiquidClass.Color:
					return (int)this.uValue;
			}
			this.RaiseError(ErrorCode.InternalError);
			return 0;
		}
		public float CastToFloat()
		{
			switch (this.type)
			{
				case LiquidClass.Bool:
					return (this.bValue ? 1.0f : 0.0f);
				case LiquidClass.Double:
					return (float)this.dValue;
				case LiquidClass.String:
					Single.TryParse(this.sValue, out float val);
					return val;
				case LiquidClass.Color:
					return (float)this.uValue;
			}
			this.RaiseError(ErrorCode.InternalError);
			return 0.0f;
		}
		public double CastToDouble()
		{
			switch (this.type)
			{
				case LiquidClass.Bool:
					return (this.bValue ? 1.0 : 0.0);
				case LiquidClass.Double:
					return this.dValue;
				case LiquidClass.String:
					Double.TryParse(this.sValue, out double val);
					return val;
				case LiquidClass.Color:
					return (double)this.uValue;
			}
			this.RaiseError(ErrorCode.InternalError);
			return 0.0;
		}
		public string CastToString()
		{
			switch (this.type)
			{
				case LiquidClass.Bool:
					return (this.bValue ? "true" : "false");
				case LiquidClass.Double:
					return Convert.ToString(this.dValue);
				case LiquidClass.String:
					return this.sValue;
				case LiquidClass.Color:
					return Color.Cast(this.uValue);
			}
			this.RaiseError(ErrorCode.InternalError);
			return "";
		}
		public uint CastToColor()
		{
			switch (this.type)
			{
				case LiquidClass.Bool:
					return (this.bValue ? 0xFFFFFFFF : 0xFF000000);
				case LiquidClass.Double:
					// Rounds like ToInt32 and throws OverflowException when the rounded value
					// falls outside 0 to uint.MaxValue, e.g. for -1.0.
					return Convert.ToUInt32(this.dValue);
				case LiquidClass.String:
					return Color.Cast(this.sValue);
				case LiquidClass.Color:
					return this.uValue;
			}
			this.RaiseError(ErrorCode.InternalError);
			return 0x00000000;
		}
		public void ClearTransitions()
		{
			if (this.currentTransition != null)
			{
				this.sandbox.ObjectPool.Free(this.currentTransition);
				this.currentTransition = null;
			}
			if (this.transitions.Count > 0)
				while (this.transitions.Count > 0)
				{
					Transition transition = this.transitions.Dequeue();
					this.sandbox.ObjectPool.Free(transition);
				}
		}
		public void ClearValidators()
		{
			if (this.validators.Count > 0)
			{
				foreach (Validator validator in this.validators)
					this.sandbox.ObjectPool.Free(validator);
				this.validators.Clear();
			}
			this.isValid = true;
		}
		public Validator GetValidator(string function)
		{
			// Returns null when no validator matches; the comparison is exact, against names
			// Validator stores such as "inRange".
			return this.validators.FirstOrDefault(x => x.Function == function);
		}
		public string GetValue()
		{
			if (this.type != LiquidClass.String)
				return this.CastToString();
			// Strings come back wrapped in double quotes for Inspect and event payloads; other
			// types return CastToString unchanged.
			return "\"" + this.CastToString() + "\"";
		}
		public void QueueTransition(Transition transition)
		{
			// Only double and color attributes can transition.
			if (transition.Type != LiquidClass.Double && transition.Type != LiquidClass.Color)
			{
				// The transition's own type is checked first, then its match with this attribute,
				// so a Bool or String attribute never gets a queued transition.
				this.RaiseError(ErrorCode.InternalError);
				return;
			}
			// Transition and attribute types must match.
			if (this.type != transition.Type)
			{
				this.RaiseError(ErrorCode.IllegalType);
				return;
			}
			this.sandbox.ObjectPool.Copy(transition);
			// Waits behind the running and queued transitions and starts from whatever value the
			// attribute holds at that time.
			this.transitions.Enqueue(transition);
		}
		public void RemoveValidator(Validator validator)
		{
			// Must match the type of the attribute.
			if (this.type != validator.Type)
			{
				this.RaiseError(ErrorCode.IllegalType);
				return;
			}
			// Revalidating can turn isValid back to true when the removed validator was the only
			// failing one.
			this.validators.Remove(validator);
			this.sandbox.ObjectPool.Free(validator);
			this.validate();
		}
		public void SetTransition(Transition transition)
		{
			// Only double and color attributes can transition.
			if (transition.Type != LiquidClass.Double && transition.Type != LiquidClass.Color)
			{
				this.RaiseError(ErrorCode.InternalError);
				return;
			}
			// Transition and attribute types must match.
			if (this.type != transition.Type)
			{
				this.RaiseError(ErrorCode.IllegalType);
				return;
			}
			// The running and queued transitions are freed, and the new one starts on the next
			// interrupt from the current value.
			this.ClearTransitions();
			this.sandbox.ObjectPool.Copy(transition);
			this.transitions.Enqueue(transition);
		}
		// Pool member functions.
		protected override void interrupt(int deltaTime)
		{
			// Run base.
			base.interrupt(deltaTime);
			// Update current transition.
			if (this.currentTransition != null)
			{
				// Applies the value the running transition computed in its own interrupt; a Color
				// value is cast from double back to uint.
				switch (this.type)
				{
					case LiquidClass.Color:
						this.uValue = (uint)this.currentTransition.Value;
						break;
					case LiquidClass.Double:
						this.dValue = this.currentTransition.Value;
						break;
					default:
						this.RaiseError(ErrorCode.InternalError);
						return;
				}
				this.hasChanged = true;
				this.notify();
				this.validate();
				// A transition disables its own interrupts once its duration has passed, so the
				// value just applied was its last one.
				if (!this.currentTransition.InterruptsEnabled)
				{
					// Transition finished.
					this.sandbox.ObjectPool.Free(this.currentTransition);
					this.currentTransition = null;
				}
			}
			// Pop off the next transition if needed.
			if (this.currentTransition == null && this.transitions.Count > 0)
			{
				// Runs in the same tick that a transition finishes, so the next queued one starts
				// without a gap.
				Transition transition = this.transitions.Dequeue();
				// Transition and attribute types must match.
				if (this.type != transition.Type)
				{
					this.RaiseError(ErrorCode.Denied);
					return;
				}
				switch (transition.Type)
				{
					case LiquidClass.Color:
						// Reset moves the transition's start to the attribute's current value, so
						// chained transitions continue from where the last one ended.
						transition.Reset(this.uValue);
						break;
					case LiquidClass.Double:
						transition.Reset(this.dValue);
						break;
					default:
						this.RaiseError(ErrorCode.InternalError);
						return;
				}
				transition.EnableInterrupts();
				this.currentTransition = transition;
				this.hasChanged = true;
				this.notify();
				this.validate();
			}
		}
		protected override void shutdown()
		{
			// Clear transitions.
			this.ClearTransitions();
			// Cleared before nulling so pooled transitions and validators are freed; base.shutdown
			// runs last.
			this.transitions = null;
			// Clear validators.
			this.ClearValidators();
			this.validators = null;
			// Run base.
			base.shutdown();
		}
	}
}
