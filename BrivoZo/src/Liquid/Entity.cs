/*
 * Base for per-tick objects: Start and Stop register with the sandbox's ObjectTrees only while
 * includeInUpdateTree is set. VUpdate measures the time since its previous call and runs either
 * the class's script Update routine or the overridable update method. context and vt are each
 * created on first access and then reused.
 */
using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
	public class Entity : Object
	{
		// Members.
		protected bool isRunning;
		protected bool includeInUpdateTree;
		// for delta time
		protected long lastUpdate;
		// Public pooperties.
		public bool IsRunning { get { return this.isRunning; } }
		public bool IncludeInUpdateTree { get { return this.includeInUpdateTree; } set { this.includeInUpdateTree = value; } }
		// The render context the GL registrations lock drawing through, and the update routine (the
		// virtual table's) a native Update runs.
		private GLContext glContext;
		private System.Action<int> updateRoutine;
		public GLContext context => glContext ?? (glContext = new GLContext(this));
		public System.Action<int> vt => updateRoutine ?? (updateRoutine = this.update);
		// Constructor, destructor.
		public Entity(Sandbox sandbox, int id) : base(sandbox, id) { }
		public override string Inspect() { return "Entity"; }
		public new void Constructor()
		{
			// Run base.
			base.Constructor();
			this.isRunning = false;
			this.includeInUpdateTree = true;
			this.lastUpdate = this.process.Clock;
		}
		// Public method.
		public void Start()
		{
			if (!this.isRunning)
			{
				this.isRunning = true;
				if (this.includeInUpdateTree)
					this.sandbox.ObjectTrees.Start(this);
			}
		}
		public void Stop()
		{
			if (this.isRunning)
			{
				this.isRunning = false;
				if (this.includeInUpdateTree)
					this.sandbox.ObjectTrees.Stop(this);
			}
		}
		public void VUpdate(LiquidClass liquidClass)
		{
			// Update.
			long now = this.process.Clock;
			// The clock difference is divided by 1000 before narrowing, e.g. 16500 gives 16;
			// lastUpdate advances before either routine runs.
			int deltaTime = (int)((now - this.lastUpdate) / 1000);
			this.lastUpdate = now;
			int address = this.sandbox.ClassPool[liquidClass].Update;
			// -1 marks a class with no script Update, so the update override runs instead.
			if (address != -1)
			{
				this.sandbox.VirtualMachine.Poke(1, deltaTime);
				this.sandbox.VirtualMachine.Run(this.thisId, address, 1);
			}
			else
				this.update(deltaTime);
		}
		protected virtual void update(int deltaTime)
		{
		}
		protected override void dispose()
		{
			// Stopping first takes a running entity out of the update trees before base disposal.
			this.Stop();
			base.dispose();
		}
	}
}
