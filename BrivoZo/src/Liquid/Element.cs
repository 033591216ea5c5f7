/*
 * Keeps a name-keyed set of Attribute objects for one element and forwards per-key calls to them;
 * every key-taking method except ContainsAttribute and SetAttribute raises KeyNotFound for an
 * unknown key. SetAttribute creates an attribute on first use, fixing its type from that value,
 * and assigns through Attribute.Assign afterwards. Validators and transitions are built by the
 * object factory, handed to the attribute and freed here. An attributeChanged event reaching the
 * event handler clears inSync.
 */
using System.Collections.Generic;
using BrivoZo.Exec;
using BrivoZo.Sprockets;

namespace BrivoZo.Liquid
{
	// Responsible for wrapping wrapping variables.
	public class Element : Entity
	{
		// Members.
		protected Dictionary<string, Attribute> attributes;
		/// <summary>
		/// Cleared by any attributeChanged event; only the InSync setter sets it true.
		/// </summary>
		protected bool inSync;
		// Public properties.
		public Dictionary<string, Attribute> Attributes { get { return this.attributes; } }
		public bool InSync { get { return this.inSync; } set { this.inSync = value; } }
		// Constructor, destructor.
		public Element(Sandbox sandbox, int id) : base(sandbox, id) { }
		public override string Inspect() { return "Element"; }
		public new void Constructor()
		{
			base.Constructor();
			this.attributes = new Dictionary<string, Attribute>();
			this.inSync = false;
			this.EnableInterrupts();
		}
		// Public methods.
		public void AddAttributeValidator(string key, string function)
		{
			// Ensure exists.
			if (!this.attributes.ContainsKey(key))
			{
				this.RaiseError(ErrorCode.KeyNotFound, key);
				return;
			}
			Attribute attribute = this.attributes[key];
			// AddValidator calls ObjectPool.Copy before storing the validator, and this Free
			// follows in every case, including when AddValidator raises IllegalType and stores
			// nothing.
			Validator validator = this.sandbox.ObjectFactory.NewValidator(function, this.thisId);
			attribute.AddValidator(validator);
			this.sandbox.ObjectPool.Free(validator);
		}
		public void AddAttributeValidator(string key, string function, string parameters)
		{
			// Ensure exists.
			if (!this.attributes.ContainsKey(key))
			{
				this.RaiseError(ErrorCode.KeyNotFound, key);
				return;
			}
			Attribute attribute = this.attributes[key];
			// The Validator constructor checks the name and parameters; e.g. "inRange" with "10,
			// 2" is stored as "2,10".
			Validator validator = this.sandbox.ObjectFactory.NewValidator(function, parameters, this.thisId);
			attribute.AddValidator(validator);
			this.sandbox.ObjectPool.Free(validator);
		}
		public void ClearAttributes()
		{
			foreach (KeyValuePair<string, Attribute> kvp in this.attributes)
				this.sandbox.ObjectPool.Free(kvp.Value);
			this.attributes.Clear();
		}
		public void ClearAttributeTransitions(string key)
		{
			// Ensure exists.
			if (!this.attributes.ContainsKey(key))
			{
				this.RaiseError(ErrorCode.KeyNotFound, key);
				return;
			}
			Attribute attribute = this.attributes[key];
			attribute.ClearTransitions();
		}
		public void ClearAttributeValidators(string key)
		{
			// Ensure exists.
			if (!this.attributes.ContainsKey(key))
			{
				this.RaiseError(ErrorCode.KeyNotFound, key);
				return;
			}
			Attribute attribute = this.attributes[key];
			attribute.ClearValidators();
		}
		public bool ContainsAttribute(string key)
		{
			return this.attributes.ContainsKey(key);
		}
		public new Attribute GetAttribute(string key)
		{
			// Ensure exists.
			if (!this.attributes.ContainsKey(key))
			{
				this.RaiseError(ErrorCode.KeyNotFound, key);
				return null;
			}
			return this.attributes[key];
		}
		public bool HasAttributeChanged(string key)
		{
			// Ensure exists.
			if (!this.attributes.ContainsKey(key))
			{
				this.RaiseError(ErrorCode.KeyNotFound, key);
				return false;
			}
			Attribute attribute = this.attributes[key];
			// Reading consumes the attribute's change flag, so a second call returns false until
			// the next change.
			return attribute.HasChanged;
		}
		public bool IsAttributeInTransition(string key)
		{
			// Ensure exists.
			if (!this.attributes.ContainsKey(key))
			{
				this.RaiseError(ErrorCode.KeyNotFound, key);
				return false;
			}
			Attribute attribute = this.attributes[key];
			return attribute.IsInTransition;
		}
		public bool IsAttributeValid(string key)
		{
			// Ensure exists.
			if (!this.attributes.ContainsKey(key))
			{
				this.RaiseError(ErrorCode.KeyNotFound, key);
				return false;
			}
			Attribute attribute = this.attributes[key];
			return attribute.IsValid;
		}
		public void QueueAttributeTransition(string key, double value, int duration)
		{
			// Ensure exists.
			if (!this.attributes.ContainsKey(key))
			{
				this.RaiseError(ErrorCode.KeyNotFound, key);
				return;
			}
			Attribute attribute = this.attributes[key];
			// Duration must lie in Transition's accepted range of 25 to 1000000; QueueTransition
			// raises IllegalType when the target type differs from the attribute's, e.g. a double
			// target for a Color attribute.
			Transition transition = this.sandbox.ObjectFactory.NewTransition(value, duration, this.thisId);
			attribute.QueueTransition(transition);
			this.sandbox.ObjectPool.Free(transition);
		}
		public void QueueAttributeTransition(string key, uint value, int duration)
		{
			// Ensure exists.
			if (!this.attributes.ContainsKey(key))
			{
				this.RaiseError(ErrorCode.KeyNotFound, key);
				return;
			}
			Attribute attribute = this.attributes[key];
			Transition transition = this.sandbox.ObjectFactory.NewTransition(value, duration, this.thisId);
			attribute.QueueTransition(transition);
			this.sandbox.ObjectPool.Free(transition);
		}
		public void RemoveAttribute(string key)
		{
			// Ensure exists.
			if (!this.attributes.ContainsKey(key))
			{
				this.RaiseError(ErrorCode.KeyNotFound, key);
				return;
			}
			Attribute attribute = this.attributes[key];
			// Removed from the dictionary before Free, so the key never maps to a freed attribute.
			this.attributes.Remove(key);
			this.sandbox.ObjectPool.Free(attribute);
		}
		public void RemoveAttributeValidator(string key, string function)
		{
			// Ensure exists.
			if (!this.attributes.ContainsKey(key))
			{
				this.RaiseError(ErrorCode.KeyNotFound, key);
				return;
			}
			Attribute attribute = this.attributes[key];
			// Lookup needs the exact name Validator stores, such as "isRequired", not the
			// lower-case form the factory accepts.
			Validator validator = attribute.GetValidator(function);
			attribute.RemoveValidator(validator);
		}
		public void SetAttribute(string key, bool value)
		{
			// If the attribute doesn't exist yet.
			if (!this.attributes.ContainsKey(key))
			{
				// A new attribute takes its type from this first value and is created with no
				// change event or validation; later calls go through Assign, which raises
				// IllegalType if the type differs, e.g. a string for a key first set with true.
				Attribute attr = this.sandbox.ObjectFactory.NewAttribute(value, this.thisId);
				attr.Name = key;
				this.attributes.Add(key, attr);
				return;
			}
			Attribute attribute = this.attributes[key];
			attribute.Assign(value);
		}
		public void SetAttribute(string key, int value)
		{
			// If the attribute doesn't exist yet.
			if (!this.attributes.ContainsKey(key))
			{
				// Both int and double create Double attributes, so SetAttribute(key, 3) and then
				// SetAttribute(key, 2.5) succeeds.
				Attribute attr = this.sandbox.ObjectFactory.NewAttribute(value, this.thisId);
				attr.Name = key;
				this.attributes.Add(key, attr);
				return;
			}
			Attribute attribute = this.attributes[key];
			attribute.Assign(value);
		}
		public void SetAttribute(string key, double value)
		{
			// If the attribute doesn't exist yet.
			if (!this.attributes.ContainsKey(key))
			{
				Attribute attr = this.sandbox.ObjectFactory.NewAttribute(value, this.thisId);
				attr.Name = key;
				this.attributes.Add(key, attr);
				return;
			}
			Attribute attribute = this.attributes[key];
			attribute.Assign(value);
		}
		public void SetAttribute(string key, string value)
		{
			// If the attribute doesn't exist yet.
			if (!this.attributes.ContainsKey(key))
			{
				Attribute attr = this.sandbox.ObjectFactory.NewAttribute(value, this.thisId);
				attr.Name = key;
				this.attributes.Add(key, attr);
				return;
			}
			Attribute attribute = this.attributes[key];
			attribute.Assign(value);
		}
		public void SetAttribute(string key, uint value)
		{
			// If the attribute doesn't exist yet.
			if (!this.attributes.ContainsKey(key))
			{
				Attribute attr = this.sandbox.ObjectFactory.NewAttribute(value, this.thisId);
				attr.Name = key;
				this.attributes.Add(key, attr);
				return;
			}
			Attribute attribute = this.attributes[key];
			attribute.Assign(value);
		}
		public void SetAttributeTransition(string key, double value, int duration)
		{
			// Ensure exists.
			if (!this.attributes.ContainsKey(key))
			{
				this.RaiseError(ErrorCode.KeyNotFound, key);
				return;
			}
			Attribute attribute = this.attributes[key];
			Transition transition = this.sandbox.ObjectFactory.NewTransition(value, duration, this.thisId);
			// SetTransition frees any running and queued transitions before taking this one.
			attribute.SetTransition(transition);
			this.sandbox.ObjectPool.Free(transition);
		}
		public void SetAttributeTransition(string key, uint value, int duration)
		{
			// Ensure exists.
			if (!this.attributes.ContainsKey(key))
			{
				this.RaiseError(ErrorCode.KeyNotFound, key);
				return;
			}
			Attribute attribute = this.attributes[key];
			Transition transition = this.sandbox.ObjectFactory.NewTransition(value, duration, this.thisId);
			attribute.SetTransition(transition);
			this.sandbox.ObjectPool.Free(transition);
		}
		// Pool member functions.
		protected override void eventHandler(Event evt)
		{
			// Run base.
			base.eventHandler(evt);
			string eventType = evt.Type;
			// for attributeChanged messages
			if (eventType == "attributeChanged")
				this.inSync = false;
		}
		protected override void shutdown()
		{
			// Clear attributes.
			this.ClearAttributes();
			// Attributes are freed before the dictionary is dropped; base shutdown runs last.
			this.attributes = null;
			// Run base.
			base.shutdown();
		}
	}
}
