/*
 * Runs one program instance. It owns pools for longs, doubles and strings, an object pool with its
 * factory and garbage collector, a resource manager, a virtual machine, and the process scheduler.
 * The constructor builds each subsystem, handing it this sandbox, then creates, registers and runs
 * the root, compositor and router processes. Each frame the host calls Evolve with a time quantum,
 * which advances background processes and then rotates foreground processes between two queues
 * until the quantum is spent; Sweep collects garbage and Composite draws. Kill frees processes,
 * collects twice and nulls every reference, so other members that use those references cannot be
 * called afterwards.
 */
using BrivoZo.DSL;
using BrivoZo.Liquid;
using System;
using System.Collections.Generic;
using System.Linq;

using Object = BrivoZo.Liquid.Object;

namespace BrivoZo.Exec {

	public class Sandbox {

		/// <summary>
		/// Capacity of the circular debug log; once it holds this many entries, new lines push out
		/// the oldest.
		/// </summary>
		public const int LOG_SIZE = 200;

		protected bool isCrashed;
		protected bool isDone;
		protected bool isPaused;
		protected bool isWaiting;

		/// <summary>
		/// Set to Program.AtomicClock at the start of each Evolve; the quantum scheduler runs until
		/// the atomic clock reaches clock plus the quantum.
		/// </summary>
		protected long clock;
		protected long evolveTime;
		protected long gcTime;
		protected long renderTime;

		protected string name;
		protected Guid guid;

		protected LongPool longPool;
		protected DoublePool doublePool;
		protected StringPool stringPool;
		protected ClassPool classPool;
		protected StandardLibrary standardLibrary;
		protected API api;
		protected ObjectPool objectPool;
		protected ObjectFactory objectFactory;
		protected ObjectTrees objectTrees;
		protected ResourceManager resourceManager;
		protected GarbageCollector garbageCollector;
		protected VirtualMachine virtualMachine;

		private List<Process> processes;
		private List<BackgroundProcess> backgroundProcesses;

		/// <summary>
		/// Foreground processes are taken from thisQueue and, if still runnable, put into
		/// thatQueue; the two are swapped when thisQueue runs dry. waitQueue holds suspended,
		/// waiting or crashed processes until the next quantum scheduler pass moves them back.
		/// </summary>
		private LinkedQueue<Process> thisQueue;
		private LinkedQueue<Process> thatQueue;
		private LinkedQueue<Process> waitQueue;

		private DebugLogMode debugLogMode;
		private CircularBuffer<string> debugLog;
		private bool showDebugLog;

		private bool showObjectPool;
		/// <summary>
		/// Object ids seen by the previous RecordObjects call; null until the first call.
		/// </summary>
		private List<int> snapshot;

		protected Root root;
		protected Compositor compositor;
		protected Router router;

		/// <summary>
		/// Object ids and regions under the pointer and last clicked; 0 means none, which is what
		/// the Clear methods store.
		/// </summary>
		protected int mouseHover;
		protected int mouseHoverRegion;
		protected int mouseClicked;
		protected int mouseClickedRegion;

		protected Object focus;

		public bool IsCrashed {
			get {
				return isCrashed;
			}
			set {
				isCrashed = value;
			}
		}

		public bool IsDone {
			get {
				return isDone;
			}
			set {
				isDone = value;
			}
		}

		public bool IsPaused {
			get {
				return isPaused;
			}
			set {
				isPaused = value;
			}
		}

		public bool IsWaiting {
			get {
				return isWaiting;
			}
		}

		public long Clock {
			get {
				return clock;
			}
		}

		public long EvolveTime {
			get {
				return evolveTime;
			}
		}

		public long GCTime {
			get {
				return gcTime;
			}
		}

		public long RenderTime {
			get {
				return renderTime;
			}
			set {
				renderTime = value;
			}
		}

		public string Name {
			get {
				return name;
			}
			set {
				name = value;
			}
		}

		public Guid GUID {
			get {
				return guid;
			}
		}

		public LongPool LongPool {
			get {
				return longPool;
			}
		}

		public DoublePool DoublePool {
			get {
				return doublePool;
			}
		}

		public StringPool StringPool {
			get {
				return stringPool;
			}
		}

		public ClassPool ClassPool {
			get {
				return classPool;
			}
		}
		public StandardLibrary StandardLibrary {
			get {
				return standardLibrary;
			}
		}

		public API API {
			get {
				return api;
			}
		}

		public ObjectPool ObjectPool {
			get {
				return objectPool;
			}
		}

		public ObjectFactory ObjectFactory {
			get {
				return objectFactory;
			}
		}

		public ObjectTrees ObjectTrees {
			get {
				return objectTrees;
			}
		}

		public ResourceManager ResourceManager {
			get {
				return resourceManager;
			}
		}

		public GarbageCollector GarbageCollector {
			get {
				return garbageCollector;
			}
		}

		public VirtualMachine VirtualMachine {
			get {
				return virtualMachine;
			}
		}

		public List<Process> Processes {
			get {
				return processes;
			}
		}

		/// <summary>
		/// Counts foreground processes by subtracting background ones from all registered ones,
		/// e.g. 5 registered with 2 background gives 3; this holds only when every background
		/// process was also registered with AddProcess.
		/// </summary>
		public int ProcessCount {
			get {
				return processes.Count - backgroundProcesses.Count;
			}
		}

		public List<BackgroundProcess> BackgroundProcesses {
			get {
				return backgroundProcesses;
			}
		}

		public int BackgroundProcessCount {
			get {
				return backgroundProcesses.Count;
			}
		}

		public DebugLogMode DebugLogMode {
			get {
				return debugLogMode;
			}
		}

		public CircularBuffer<string> DebugLog {
			get {
				return debugLog;
			}
		}

		public bool ShowDebugLog {
			get {
				return showDebugLog;
			}
		}

		public bool ShowObjectPool {
			get {
				return showObjectPool;
			}
		}

		public Root Root {
			get {
				return root;
			}
		}
		public Compositor Compositor {
			get {
				return compositor;
			}
		}
		public Router Router {
			get {
				return router;
			}
		}

		public int MouseHover {
			get {
				return mouseHover;
			}
		}

		public int MouseHoverRegion {
			get {
				return mouseHoverRegion;
			}
		}

		public int MouseClicked {
			get {
				return mouseClicked;
			}
		}

		public int MouseClickedRegion {
			get {
				return mouseClickedRegion;
			}
		}

		public Object Focus {
			get {
				return focus;
			}
			// A disabled object is ignored without error and the previous focus stays; null always
			// clears focus.
			set {
				if (value == null || value.IsEnabled) {
					focus = value;
				}
			}
		}

		/// <summary>
		/// The view a program's next view nests in: each view it constructs becomes this one
		/// (StandardLibrary.ViewsAndWindows). Text fields nest in it when it shows text.
		/// </summary>
		public View View { get; set; }

		/// <summary>
		/// Null whenever View is unset or is not a TextView.
		/// </summary>
		public View TextView => View as TextView;

		public Sandbox(string name) {
			this.isCrashed = false;
			this.isDone = false;
			this.isPaused = false;
			this.isWaiting = false;

			this.clock = Program.AtomicClock;
			this.evolveTime = 0;
			this.gcTime = 0;
			this.renderTime = 0;

			// Makes relative file paths used afterwards resolve against the application's base
			// directory rather than the directory the host was started from.
			System.IO.Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
			this.name = name;
			this.guid = Guid.NewGuid();

			this.longPool = new LongPool();
			this.doublePool = new DoublePool();
			this.stringPool = new StringPool();
			this.classPool = new ClassPool();
			this.standardLibrary = new StandardLibrary(this);
			this.api = new API(this);
			this.objectPool = new ObjectPool(this);
			this.objectFactory = new ObjectFactory(this);
			this.objectTrees = new ObjectTrees(this);
			this.resourceManager = new ResourceManager(this);
			this.garbageCollector = new GarbageCollector(this);
			this.virtualMachine = new VirtualMachine(this);

			this.processes = new List<Process>();
			this.backgroundProcesses = new List<BackgroundProcess>();

			this.thisQueue = new LinkedQueue<Process>();
			this.thatQueue = new LinkedQueue<Process>();
			this.waitQueue = new LinkedQueue<Process>();

			this.debugLog = new CircularBuffer<string>(LOG_SIZE);
			this.debugLogMode = DebugLogMode.None;
			this.showDebugLog = false;

			this.showObjectPool = false;

			// AddProcess broadcasts through root, so root must be assigned before the first
			// AddProcess call; compositor and router are added only after it exists.
			this.root = objectFactory.NewRoot("");
			AddProcess(this.root);
			this.root.Run();

			this.compositor = objectFactory.NewCompositor("");
			AddProcess(this.compositor);
			this.compositor.Run();

			this.router = objectFactory.NewRouter("");
			AddProcess(this.router);
			this.router.Run();

			this.mouseHover = 0;
			this.mouseHoverRegion = 0;
			this.mouseClicked = 0;
			this.mouseClickedRegion = 0;

			this.focus = null;
		}

		/// <summary>
		/// The pool returns an index for the new value; the getters below treat index 0 as empty
		/// and return a default without touching the pool.
		/// </summary>
		public int NewLong(int id, long data = 0) {
			return longPool.New(id, data);
		}

		public long GetLong(int index) {
			if (index == 0) {
				return 0;
			}
			return longPool[index];
		}

		public void FreeLong(int index) {
			longPool.Free(index);
		}

		public int NewDouble(int id, double data = 0) {
			return doublePool.New(id, data);
		}

		public double GetDouble(int index) {
			if (index == 0) {
				return 0;
			}
			return doublePool[index];
		}

		public void FreeDouble(int index) {
			doublePool.Free(index);
		}

		public int NewString(int id, string data = "") {
			return stringPool.New(id, data);
		}

		public string GetString(int index) {
			if (index == 0) {
				return "";
			}
			return stringPool[index];
		}

		public void FreeString(int index) {
			stringPool.Free(index);
		}

		public bool HasResourceShader(string key) {
			return resourceManager.HasShader(key);
		}

		public bool HasResourceFont(string key) {
			return resourceManager.HasFont(key);
		}

		public bool HasResourceFontFamily(string key) {
			return resourceManager.HasFontFamily(key);
		}

		public Shader GetResourceShader(string key) {
			return resourceManager.GetShader(key);
		}

		public Image GetResourceImage(string key) {
			return resourceManager.GetImage(key);
		}

		public Font GetResourceFont(string key) {
			return resourceManager.GetFont(key);
		}

		public List<string> GetFontList() {
			return resourceManager.GetFontList();
		}

		/// <summary>
		/// Looks up the font family by key, then picks the size and style from it, Regular by
		/// default.
		/// </summary>
		public Font GetResourceFont(string key, int fontSize, FontFamily.Style style = FontFamily.Style.Regular) {
			return GetResourceFontFamily(key).Get(fontSize, style);
		}

		public FontFamily GetResourceFontFamily(string key) {
			return resourceManager.GetFontFamily(key);
		}

		public TileSet GetResourceTileSet(string key) {
			return resourceManager.GetTileSet(key);
		}

		/// <summary>
		/// Builds a flat listing: each non-background process is followed by its children, leaving
		/// out messages, events, attributes and streams. Processes come from GetProcesses, so they
		/// are sorted and free of duplicates; children are sorted only when asked.
		/// </summary>
		public List<Object> GetObjects(bool sortChildren = false) {
			var childTypes = new List<LiquidClass> {
				LiquidClass.Message,
				LiquidClass.Event,
				LiquidClass.Attribute,
				LiquidClass.Stream,
 			};
			var result = new List<Object>();
			foreach (var process in GetProcesses()) {
				if (!objectPool.IsA(process.ThisId, LiquidClass.BackgroundProcess)) {
					result.Add(process);
					var children = objectPool.GetProcessChildren(process);
					if (sortChildren) {
						children.Sort();
					}
					foreach (var child in children) {
						var hasChildType = false;
						foreach (var type in childTypes) {
							if (objectPool.IsA(child.ThisId, type)) {
								hasChildType = true;
								break;
							}
						}
						if (!hasChildType) {
							result.Add(child);
						}
					}
				}
			}
			return result;
		}

		public List<Process> GetProcesses() {
			// Sorting and Distinct work on a copy, so callers never reorder the live list;
			// Distinct keeps the first of any process registered twice.
			List<Process> result = processes.Clone();
			result.Sort();
			return result.Distinct().ToList();
		}

		/// <summary>
		/// Returns processes whose GetParent equals the given one under ==, in registration order
		/// and unsorted.
		/// </summary>
		public List<Process> GetProcesses(Process parentProcess) {
			var result = new List<Process>();
			foreach (Process process in processes) {
				if (process.GetParent() == parentProcess) {
					result.Add(process);
				}
			}
			return result;
		}

		/// <summary>
		/// Registering does not schedule; the process runs only after Schedule places it in a queue
		/// or the background list.
		/// </summary>
		public void AddProcess(Process process) {
			processes.Add(process);
			root.BroadcastEvent("processAdd", $"{process.ThisId}");
		}

		/// <summary>
		/// Background processes bypass the queues and are advanced every frame by
		/// evolveBackgroundProcesses, even while the sandbox is paused or crashed.
		/// </summary>
		public void Schedule(Process process) {
			var backgroundProcess = process as BackgroundProcess;
			if (backgroundProcess != null) {
				backgroundProcesses.Add(backgroundProcess);
				return;
			}
			thisQueue.Enqueue(process);
		}

		/// <summary>
		/// Removing from all three queues and the background list first means the scheduler can no
		/// longer reach the process once it leaves the registry.
		/// </summary>
		public void RemoveProcess(Process process) {
			thisQueue.Remove(process);
			thatQueue.Remove(process);
			waitQueue.Remove(process);
			var backgroundProcess = process as BackgroundProcess;
			if (backgroundProcess != null) {
				backgroundProcesses.Remove(backgroundProcess);
			}
			processes.Remove(process);
			root.BroadcastEvent("processRemove", $"{process.ThisId}");
		}

		/// <summary>
		/// Paused or crashed sandboxes advance only background processes; otherwise foreground
		/// processes also run within the quantum. evolveTime records how long the step took in
		/// atomic clock units.
		/// </summary>
		public void Evolve(int quantum) {
			clock = Program.AtomicClock;
			var start = clock;
			if (isPaused || isCrashed) {
				scheduler();
			} else {
				scheduler(quantum);
			}
			evolveTime = Program.AtomicClock - start;
		}

		public void Sweep() {
			var start = Program.AtomicClock;
			garbageCollector.Run();
			gcTime = Program.AtomicClock - start;
		}

		public void Composite() {
			compositor.Composite();
		}

		/// <summary>
		/// The id must name a GraphicElement; for any other object the cast yields null and reading
		/// the property throws.
		/// </summary>
		public bool AcceptDoubleClick(int id) {
			var graphicElement = objectPool[id] as GraphicElement;
			return graphicElement.AcceptDoubleClick;
		}

		public void ClearMouseHover() {
			mouseHover = 0;
			mouseHoverRegion = 0;
		}

		public void ClearMouseClicked() {
			mouseClicked = 0;
			mouseClickedRegion = 0;
		}

		public void SetMouseHover(int id, int region) {
			mouseHover = id;
			mouseHoverRegion = region;
		}

		public void SetMouseClicked(int id, int region) {
			mouseClicked = id;
			mouseClickedRegion = region;
		}

		/// <summary>
		/// Compares the current pool ids with the previous snapshot to gather objects that appeared
		/// since, then stores the current ids as the next snapshot; the first call has nothing to
		/// compare and only stores.
		/// </summary>
		public void RecordObjects() {
			var current = objectPool.GetAll();
			if (snapshot != null) {
				var diff = current.Except(snapshot).ToList();
				var evolvedList = new List<Object>();
				foreach (var objectId in diff) {
					evolvedList.Add(objectPool[objectId]);
				}
			}
			snapshot = current;
		}

		/// <summary>
		/// Each call moves one step through a cycle: hidden, shown with slot size 8, shown with
		/// slot size 4, hidden. Hiding leaves slot size at 4, and the next call sets it back to 8.
		/// </summary>
		public void ShowNextObjectPool() {
			if (!showObjectPool) {
				showObjectPool = true;
				compositor.SlotSize = 8;
				return;
			}
			if (compositor.SlotSize == 8) {
				compositor.SlotSize = 4;
				return;
			}
			showObjectPool = false;
		}

		private void setLogMode(DebugLogMode debugLogMode) {
			this.debugLogMode = debugLogMode;
		}

		public void ShowNextLogMode() {
		}

		/// <summary>
		/// Flips the flag only; the debug log keeps filling either way.
		/// </summary>
		public void ToggleShowDebugLog() {
			showDebugLog = !showDebugLog;
		}

		/**
		 * Called once per frame to advance background processes.
		 */
		private void evolveBackgroundProcesses() {
			// Each background process gets one Continue per frame. If root has stopped or
			// finished, the sandbox is marked done and the remaining background processes are
			// skipped this frame.
			foreach (var backgroundProcess in backgroundProcesses) {
				backgroundProcess.Continue();

				// If the process is stopped then the vm is done running

				if (backgroundProcess.IsStopped || backgroundProcess.IsFinished) {
					if (backgroundProcess == root) {
						isDone = true;
						return;
					}
				}
			}
		}

		/// <summary>
		/// Used while paused or crashed; isWaiting ends true unless root finished, since no
		/// foreground work is attempted.
		/// </summary>
		private void scheduler() {
			isWaiting = false;
			evolveBackgroundProcesses();
			if (!isDone) {
				isWaiting = true;
			}
		}

		/*
			For this function to work properly, each process or thread must be
			minimal such that it completes or calls standby() within the atomic
			clock quantum.
		*/
		private void scheduler(int quantum) {
			// If a process is in the wait queue push it back into the run queue.
			isWaiting = false;
			// Background processes go first, so a finished root ends the frame before any
			// foreground process runs.
			evolveBackgroundProcesses();
			if (!isDone) {
				// Emptying the wait queue into thisQueue gives every suspended or waiting process
				// one state check per quantum.
				while (waitQueue.Count != 0) {
					Process process = waitQueue.Dequeue();
					thisQueue.Enqueue(process);
				}
				// While clock is less than quantum time
				while (Program.AtomicClock < clock + quantum) {
					// If this queue is empty swap queues.
					if (thisQueue.Count == 0) {
						// If the other queue is empty return isWaiting = true.
						if (thatQueue.Count == 0) {
							// Both queues empty means no runnable foreground work is left, and the
							// caller sees isWaiting as true.
							isWaiting = true;
							return;
						}
						// Otherwise swap queues.
						Util.Swap(ref thisQueue, ref thatQueue);
					}
					// Get a process from the this queue
					Process thisProcess = thisQueue.Dequeue();
					// If the process is running or yielding or waiting evolve it.
					if (thisProcess.IsRunning || thisProcess.IsYielding || thisProcess.IsWaiting) {
						// Processes in any other state are not continued, only sorted into a queue
						// by the checks below.
						thisProcess.Continue();
					}
					// If the process is stopped then it is done running
					if (thisProcess.IsStopped || thisProcess.IsFinished) {
						// Finishing a backdrop AppKit, or the last AppletKit, ends the sandbox (an
						// applet the SandBar or Shell started ends alone); other finished processes
						// are just dropped from the queues without being requeued.
						if (thisProcess.IsA(LiquidClass.AppKit)) {
							// IsBackdrop is read before Free, so the decision does not depend on
							// the process after it is freed.
							bool isBackdrop = (thisProcess as AppKit).IsBackdrop;
							objectPool.Free(thisProcess);
							if (isBackdrop) {
								isDone = true;
								return;
							}
						} else if (thisProcess.IsA(LiquidClass.AppletKit)) {
							objectPool.Free(thisProcess);
							// The count is taken after this process was dequeued, so zero means it
							// was the last foreground process in any queue.
							if (thisQueue.Count + thatQueue.Count + waitQueue.Count == 0) {
								isDone = true;
								return;
							}
						}
					// If the process suspended or waiting or crashed place it in the wait queue otherwise place it in thatQueue
					} else if (thisProcess.IsSuspended || thisProcess.IsWaiting || thisProcess.IsCrashed) {
						// Crashed processes are kept in the wait queue, so they are moved back and
						// checked again on each quantum pass.
						waitQueue.Enqueue(thisProcess);
					} else {
						// Processes still runnable wait in thatQueue until every other process in
						// thisQueue has had its turn.
						thatQueue.Enqueue(thisProcess);
					}
				}
			}
		}

		/// <summary>
		/// Copies the queues into lists first, so freeing objects does not disturb the queues while
		/// they are walked. Background processes are not in the queues and are not freed here.
		/// </summary>
		public virtual void Kill() {
			var thisList = thisQueue.ToList();
			var thatList = thatQueue.ToList();
			var waitList = waitQueue.ToList();
			var allProcessList = thisList.Concat(thatList).Concat(waitList).ToList();
			// free AppKit and AppletKit objects, leave the rest of the objects for the gc.
			foreach(var process in allProcessList) {
				if (process.IsA(LiquidClass.AppKit) || process.IsA(LiquidClass.AppletKit)) {
					objectPool.Free(process);
				}
			}
			// Collecting after freeing the kits and before freeing the system processes lets their
			// objects go while router, compositor and root still exist.
			garbageCollector.Run();
			// Router, compositor and root are freed in the reverse of their creation order, and
			// each field is nulled right after its object is freed.
			objectPool.Free(router);
			router = null;
			objectPool.Free(compositor);
			compositor = null;
			objectPool.Free(root);
			root = null;
			// The second collection picks up what the three system processes held.
			garbageCollector.Run();

			// Dropping every subsystem reference leaves the sandbox unusable; Evolve, Sweep and
			// the pool helpers would hit null after this point.
			longPool = null;
			doublePool = null;
			stringPool = null;
			classPool = null;
			standardLibrary = null;
			api = null;
			objectPool = null;
			objectFactory = null;
			objectTrees = null;
			resourceManager = null;
			garbageCollector = null;
			virtualMachine = null;

			processes = null;
			backgroundProcesses = null;

			thisQueue = null;
			thatQueue = null;
			waitQueue = null;

			debugLog = null;

			snapshot = null;

			focus = null;
		}

	}

}
