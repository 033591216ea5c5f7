/*
 * Describes one rule that Attribute applies to the string form of its value. The constructor
 * normalises the function name, sets the attribute type the rule needs and checks its parameters;
 * Validate applies it to a string. isRequired takes no parameters; inRange, minLength and isMatch
 * take one string. Names are stored in camel case, which Validate and Attribute.GetValidator match
 * exactly.
 */
using System;
using System.Text.RegularExpressions;
using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
	public class Validator : Object
	{
		// Members.
		protected LiquidClass type;
		protected string function;
		protected string parameters;
		// Public properties.
		public LiquidClass Type { get { return this.type; } }
		public string Function { get { return this.function; } }
		public string Parameters { get { return this.parameters; } }
		// Constructor, destructor.
		public Validator(Sandbox sandbox, int id) : base(sandbox, id) { }
		public override string Inspect() { return String.Format("Validator (Type: {0}, Function: {1}, Parameters: \"{2}\")", this.type, this.function, this.parameters); }
		// Constructor.
		public void Constructor(string function)
		{
			this.Constructor();
			// Input names are matched without regard to case or surrounding spaces, e.g. "
			// IsRequired ".
			function = function.Trim().ToLower();
			if (function == "isrequired")
				this.isRequired();
			else
				this.RaiseError(ErrorCode.Denied);
		}
		public void Constructor(string function, string parameters)
		{
			this.Constructor();
			function = function.Trim().ToLower();
			parameters = parameters.Trim();
			switch (function)
			{
				case "inrange":
					this.inRange(parameters);
					break;
				case "minlength":
					this.minLength(parameters);
					break;
				case "ismatch":
					this.isMatch(parameters);
					break;
				default:
					this.RaiseError(ErrorCode.Denied);
					break;
			}
		}
		// Private methods.
		private void inRange(string parameters)
		{
			// Needs a Double attribute, whose text comes from Attribute.CastToString.
			this.type = LiquidClass.Double;
			this.function = "inRange";
			// Get minValue and maxValue.
			string[] components = parameters.Split(',');
			if (!double.TryParse(components[0], out double minValue))
			{
				this.RaiseError(ErrorCode.IllegalQuantity);
				return;
			}
			if (components.Length < 2 || !double.TryParse(components[1], out double maxValue))
			{
				this.RaiseError(ErrorCode.IllegalQuantity);
				return;
			}
			// Must make sure minValue < maxValue.
			if (minValue > maxValue)
				Util.Swap(ref minValue, ref maxValue);
			// Convert back to a string.
			this.parameters = Convert.ToString(minValue) + "," + Convert.ToString(maxValue);
		}
		private void isMatch(string parameters)
		{
			this.type = LiquidClass.String;
			this.function = "isMatch";
			// Used as a regular expression pattern as given; without anchors it can match anywhere
			// in the value.
			this.parameters = parameters;
		}
		private void isRequired()
		{
			this.type = LiquidClass.String;
			this.function = "isRequired";
			this.parameters = "";
		}
		private void minLength(string parameters)
		{
			this.type = LiquidClass.String;
			this.function = "minLength";
			// Parameters must be an unsigned int.
			if (!Int32.TryParse(parameters, out int result))
			{
				this.RaiseError(ErrorCode.IllegalQuantity);
				return;
			}
			// The trimmed text is kept as it is, and Validate parses it again.
			this.parameters = parameters;
		}
		public bool Validate(string data)
		{
			bool result = true;
			// Run function.
			switch (this.function)
			{
				case "isRequired":
					if (data.Length == 0)
						result = false;
					break;
				case "inRange":
					{
						string[] components = this.parameters.Split(',');
						// Bounds are inclusive; data that does not parse fails, e.g. "abc" or ""
						// against "2,10", while "10" passes.
						bool minParsed = Double.TryParse(components[0], out double minValue);
						bool maxParsed = Double.TryParse(components[1], out double maxValue);
						bool valueParsed = Double.TryParse(data, out double value);
						if (!(minParsed && maxParsed && valueParsed) || (value < minValue || value > maxValue))
							result = false;
					}
					break;
				case "minLength":
					{
						// A shorter value fails, e.g. "abc" against "5".
						if (!Int32.TryParse(this.parameters, out int length) || data.Length < length)
							result = false;
					}
					break;
				case "isMatch":
					if (!Regex.IsMatch(data, this.parameters))
						result = false;
					break;
				default:
					throw new NotImplementedException();
			}
			// Return result.
			return result;
		}
	}
}
