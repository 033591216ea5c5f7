/*
 * Moves a double or packed color value over time toward a target. A constructor sets target and
 * duration with start equal to target; Reset, called by Attribute when it starts the transition,
 * moves the start to the current value and time. Each interrupt sets value from the elapsed
 * fraction of duration and disables interrupts once the end time is reached, which Attribute
 * treats as completion.
 */
using System;
using BrivoZo.Exec;
using BrivoZo.Sprockets;

namespace BrivoZo.Liquid
{
	public class Transition : Object
	{
		// Members.
		protected LiquidClass type;
		protected string function;
		protected double value;
		/// <summary>
		/// Clock reading at construction or the last Reset; progress is measured from here.
		/// </summary>
		protected long startTime;
		protected double startValue;
		protected double endValue;
		protected int delay;
		protected int duration;
		// Public properties.
		public LiquidClass Type { get { return this.type; } }
		public string Function { get { return this.function; } }
		public double Value { get { return this.value; } }
		public long StartTime { get { return this.startTime; } }
		public long Duration { get { return this.duration; } }
		// Constructor, destructor.
		public Transition(Sandbox sandbox, int id) : base(sandbox, id) { }
		public override string Inspect() { return String.Format("Transition (Type: {0}, Value: {1})", this.type, this.value); }
		public void Constructor(double value, int duration)
		{
			this.Constructor();
			// Range must be from 25ms to 1000 sec.
			if (duration < 25 || duration > 1000000)
			{
				this.RaiseError(ErrorCode.IllegalQuantity);
				return;
			}
			this.type = LiquidClass.Double;
			this.function = "linear";
			this.value = value;
			this.startTime = this.process.Clock;
			this.startValue = value;
			this.endValue = value;
			this.delay = 0;
			// Scaled by 1000 to compare with clock differences; the largest accepted value,
			// 1000000, becomes 1000000000, still within int range.
			this.duration = duration * 1000;
		}
		public void Constructor(uint value, int duration)
		{
			this.Constructor();
			// Range must be from 25ms to 1000 sec.
			if (duration < 25 || duration > 1000000)
			{
				this.RaiseError(ErrorCode.IllegalQuantity);
				return;
			}
			this.type = LiquidClass.Color;
			this.function = "linear";
			this.value = (double)value;
			this.startTime = this.process.Clock;
			this.startValue = (double)value;
			this.endValue = (double)value;
			this.delay = 0;
			this.duration = duration * 1000;
		}
		public void Reset(double value)
		{
			this.value = value;
			this.startTime = this.process.Clock;
			this.startValue = value;
		}
		// Pool member functions.
		protected override void interrupt(int deltaTime)
		{
			// Run base.
			base.interrupt(deltaTime);
			// Update current transition.
			float durationPcnt = (float)(this.process.Clock - this.startTime) / this.duration;
			// Clamped so that times past the end hold the target exactly; e.g. with duration 500,
			// stored as 500000, a clock 250000 past startTime gives 0.5, so a Double going from 0
			// to 10 reads 5.
			durationPcnt = Util.Clamp(durationPcnt, 0.0f, 1.0f);
			float inverseDurationPcnt = 1.0f - durationPcnt;
			switch (this.type)
			{
				case LiquidClass.Color:
					this.value = Color.Gradient((uint)this.startValue, (uint)this.endValue, durationPcnt);
					break;
				case LiquidClass.Double:
					this.value = (this.endValue * durationPcnt) + (this.startValue * inverseDurationPcnt);
					break;
				default:
					this.RaiseError(ErrorCode.InternalError);
					return;
			}
			// Stop the transition.
			if (this.process.Clock >= (this.startTime + this.duration))
				this.DisableInterrupts();
		}
	}
}
