/*
 * Each Liquid object is tied to a sandbox and to the process that owns it, with its class, memory,
 * properties, events and messaging set up when it is built. The events dictionary and each
 * subscriber's subscriptions list record the same links from two sides, and the subscribe and
 * cancel methods update both sides together. Each V-prefixed method looks up a script function for
 * a class in the class pool and runs it on the virtual machine. When that lookup gives -1, the
 * method calls the matching lowercase native method instead, which subclasses may override. After
 * a script runs, a crashed process state leads to an error report.
 */
using System;
using System.Collections.Generic;
using BrivoZo.Exec;

namespace BrivoZo.Liquid {
	/// <summary>
	/// An instance of a class.
	/// </summary>
	public partial class Object : IComparable<Object> {
		//The sandbox that this object runs in.
		protected readonly Sandbox sandbox;

		//The identifier of this object.
		protected readonly int thisId;

		//Identifies what type this object is.
		protected readonly LiquidClass liquidClass;

		//The process that owns this object.
		protected readonly Process process;

		//The clock of the program when this object was created.
		protected long born;

		//The clock of the program when this object was destroyed.
		protected long died;

		//Indicates if this object has been adopted.
		protected bool isAdopted;

		//True if this object is reachable.
		protected bool isMarked;

		//True if this object has been disposed.
		protected bool isDisposed;

		//True if this object can be given focus.
		protected bool isEnabled;

		//The dynamic memory segment of this object.
		protected int[] dataSpace;

		//Indicates if interrupts are enabled.
		protected bool interruptsEnabled;

		//When the last interrupt occured.
		protected long lastInterrupt;

		//True if this object can process messages.
		protected bool messagesAccepted;

		//Stores the key-value pairs of an object.
		protected Dictionary<string, string> properties;

		//True if this object can broadcast events
		protected bool broadcast;

		//Stores all of the object's registered events & subscribers.
		protected Dictionary<string, List<Object>> events;

		//When subscribed to a broadcaster, this stores the broadcaster and the subscription event type.
		protected List<Tuple<Object, string>> subscriptions;

		public Sandbox Sandbox {
			get {
				return this.sandbox;
			}
		}

		public int ThisId {
			get {
				return this.thisId;
			}
		}

		public LiquidClass LiquidClass {
			get {
				return this.liquidClass;
			}
		}

		public Process Process {
			get {
				return this.process;
			}
		}

		public long Born {
			get {
				return this.born;
			}
		}

		public long Died {
			get {
				return this.died;
			}
		}

		public bool IsAdopted {
			get {
				return this.isAdopted;
			}

			set {
				this.isAdopted = value;
			}
		}

		public bool IsMarked {
			get {
				return this.isMarked;
			}

			set {
				this.isMarked = value;
			}
		}

		public bool IsEnabled {
			get {
				return this.isEnabled;
			}
		}

		/// <summary>
		/// Null for classes whose MemoryRequired is zero or less, so callers must check before
		/// indexing.
		/// </summary>
		public int[] DataSpace {
			get {
				return this.dataSpace;
			}
		}

		public bool InterruptsEnabled {
			get {
				return this.interruptsEnabled;
			}
		}

		public bool MessagesAccepted {
			get {
				return this.messagesAccepted;
			}
		}

		/// <summary>
		/// The live dictionary is returned, not a copy, so changes made by callers change this
		/// object's properties.
		/// </summary>
		public Dictionary<string,string> Properties {
			get {
				return this.properties;
			}
		}

		public Dictionary<string,List<Object>> Events {
			get {
				return this.events;
			}
		}

		public List<Tuple<Object,string>> Subscriptions {
			get {
				return this.subscriptions;
			}
		}

		/// <summary>
		/// Compares against the sandbox's single Focus reference, so at most one object per sandbox
		/// reports true; onFocus is what moves that reference.
		/// </summary>
		public bool HasFocus {
			get {
				return (this.sandbox.Focus == this);
			}
		}

		/// <summary>
		/// Creates a new object.
		/// </summary>
		/// <param name="sandbox">The sandbox this object is created within.</param>
		/// <param name="id">The identifier of this object.</param>
		public Object(Sandbox sandbox, int id) {
			this.sandbox = sandbox;
			this.thisId = id;
			// The class comes from the pool's record for this id, so the pool must already hold
			// the id before this constructor runs.
			this.liquidClass = sandbox.ObjectPool.GetLiquidClass(id);
			// A process object owns itself; every other object gets its owning process from the
			// pool by id.
			if (IsA(LiquidClass.Process)) {
				this.process = (this as Process);
			} else {
				this.process = sandbox.ObjectPool.GetProcess(id);
			}
			this.born = Program.AtomicClock;
			this.died = 0;
			this.isAdopted = false;
			this.isMarked = false;
			this.isDisposed = false;
			this.isEnabled = true;
			// The array has one more slot than MemoryRequired, so a class needing 4 gets an
			// int[5].
			int memoryRequired = this.sandbox.ClassPool[this.liquidClass].MemoryRequired;
			this.dataSpace = (memoryRequired > 0) ? (new int[memoryRequired + 1]) : null;
			this.interruptsEnabled = false;
			// Starting lastInterrupt at the birth clock makes the first VInterrupt measure its
			// delta from creation.
			this.lastInterrupt = born;
			this.messagesAccepted = true;
			this.properties = new Dictionary<string, string>();
			this.broadcast = true;
			this.events = new Dictionary<string, List<Object>>();
			this.subscriptions = new List<Tuple<Object, string>>();
		}

		/// <summary>
		/// Returns the object data as a string.
		/// </summary>
		public virtual string Inspect() {
			return "Object " + thisId;
		}

		/// <summary>
		/// Returns the object as a string for the print function.
		/// </summary>
		public virtual string[] ToStream() {
			// The print form is a single-element array, so object 7 prints as [7].
			return new string[] { "[" + thisId + "]" };
		}

		/// <summary>
		/// Returns the object data as a string.
		/// </summary>
		public override string ToString() {
			return Inspect();
		}

		/// <summary>
		/// Returns the identifier of this object.
		/// </summary>
		public override int GetHashCode() {
			// Uses the identifier, the same key CompareTo orders by.
			return thisId;
		}

		/// <summary>
		/// The initial script this object calls after it's created.
		/// </summary>
		public void Constructor() {
		}

		/// <summary>
		/// Allows objects to be sorted using their identifiers.
		/// </summary>
		public int CompareTo(Object other) {
			// A null argument sorts before any object; otherwise the order follows ThisId, so ids
			// 3 and 9 give -1.
			if ((this == null) && (other == null)) {
				return 0;
			}
			if (this == null) {
				return -1;
			}
			if (other == null) {
				return 1;
			}
			if (this.ThisId < other.ThisId) {
				return -1;
			}
			if (this.ThisId > other.ThisId) {
				return 1;
			}
			return 0;
		}

		/********************************************************************************************/
		/* Core Methods                                                                             */
		/********************************************************************************************/

		public void AcceptMessages(bool state) {
			this.messagesAccepted = state;
		}

		public void BroadcastEvent(string type, string arguments = "") {
			if (!events.ContainsKey(type)) {
				RaiseError(ErrorCode.EventNotRegistered, type);
				return;
			}
			if (broadcast) {
				// A fresh event object is made and freed for each receiver, so no handler shares
				// an event with another. Each receiver handles it through its virtual event handler.
				foreach (Object receiver in events[type]) {
					Event evt = this.sandbox.ObjectFactory.NewEvent(this, type, arguments, thisId);
					receiver.VEventHandler(receiver.LiquidClass, evt);
					this.sandbox.ObjectPool.Free(evt);
					evt = null;
				}
			}
		}

		/// <summary>
		/// Each subscriber list is emptied from the front, and the matching (this, type) tuple is
		/// removed from that subscriber's subscriptions. Tuple.Create builds a new tuple, and Tuple
		/// equality compares items, so it matches the stored entry. Event types stay registered,
		/// each with an empty list.
		/// </summary>
		public void CancelAllEvents() {
			foreach(KeyValuePair<string,List<Object>> entry in events) {
				string type = entry.Key;
				List<Object> subscribers = entry.Value;
				while (subscribers.Count != 0) {
					Object subscriber = subscribers[0];
					subscribers.RemoveAt(0);
					Tuple<Object, string> tuple = Tuple.Create(this, type);
					subscriber.Subscriptions.Remove(tuple);
				}
			}
		}

		/// <summary>
		/// Only the broadcasters' subscriber lists change. This object's own subscriptions list is
		/// read here and left as it is, so the foreach loop does not change the list while walking
		/// it.
		/// </summary>
		public void CancelAllSubscriptions() {
			foreach (Tuple<Object, string> tuple in subscriptions) {
				Object broadcaster = tuple.Item1;
				string type = tuple.Item2;
				Dictionary<string, List<Object>> broadcasterEvents = broadcaster.events;
				if (!broadcasterEvents.ContainsKey(type)) {
					RaiseError(ErrorCode.EventNotRegistered, type);
					continue;
				}
				List<Object> subscribers = broadcasterEvents[type];
				// A tuple with no matching entry raises EventNotSubscribed and the loop moves on,
				// so one stale record does not stop the rest from being cancelled.
				if (!subscribers.Contains(this)) {
					RaiseError(ErrorCode.EventNotSubscribed, type);
					continue;
				}
				subscribers.Remove(this);
			}
		}

		public void CanFocus(bool state) {
			this.isEnabled = state;
		}

		/// <summary>
		/// The flag check means the object trees get a Disable call only when interrupts are
		/// actually on. EnableInterrupts below follows the same rule for Enable.
		/// </summary>
		public void DisableInterrupts() {
			if (this.interruptsEnabled) {
				this.interruptsEnabled = false;
				this.sandbox.ObjectTrees.Disable(this);
			}
		}

		public void EchoMessage(string type, string parameters = "") {
			// The message goes to this object's parent from the pool, sent through this object's
			// own process queue.
			Object receiver = GetParent();
			SendMessage(receiver, type, parameters);
		}

		public void EnableInterrupts() {
			if (!this.interruptsEnabled) {
				this.interruptsEnabled = true;
				this.sandbox.ObjectTrees.Enable(this);
			}
		}

		public Object GetParent() {
			return this.sandbox.ObjectPool.GetParent(this);
		}

		/// <summary>
		/// Falls back to this object's own process when the pool reports no parent.
		/// </summary>
		public Process GetParentProcess() {
			Object parent = this.sandbox.ObjectPool.GetParent(this);
			if (parent != null) {
				return parent.Process;
			}
			return this.Process;
		}

		/// <summary>
		/// A missing key raises KeyNotFound and returns an empty string, so callers cannot tell a
		/// missing key from a stored empty value.
		/// </summary>
		public string GetProperty(string key) {
			if (!properties.ContainsKey(key)) {
				RaiseError(ErrorCode.KeyNotFound, key);
				return "";
			}
			return properties[key];
		}

		public List<string> GetPropertyList() {
			List<string> list = new List<string>();
			foreach (KeyValuePair<string,string> entry in properties) {
				list.Add(entry.Key);
			}
			return list;
		}

		public int GetReferenceCount() {
			return this.sandbox.ObjectPool.GetReferenceCount(thisId);
		}

		public string GetTypeOf() {
			return this.sandbox.ClassPool.GetTag(liquidClass);
		}

		public bool IsA(LiquidClass liquidClass) {
			return this.sandbox.ObjectPool.IsA(thisId, liquidClass);
		}

		/// <summary>
		/// Errors are raised on the owning process and not on this object.
		/// </summary>
		public void RaiseError(ErrorCode errorCode, string errorData = "") {
			this.process.RaiseError(errorCode, errorData);
		}

		/// <summary>
		/// A duplicate registration raises EventAlreadyRegistered without passing the event type as
		/// error data.
		/// </summary>
		public void RegisterEvent(string type) {
			if (this.events.ContainsKey(type)) {
				RaiseError(ErrorCode.EventAlreadyRegistered);
				return;
			}
			List<Object> subscribers = new List<Object>();
			this.events.Add(type, subscribers);
		}

		public void RemoveProperty(string key) {
			if (!this.properties.Remove(key)) {
				RaiseError(ErrorCode.KeyNotFound, key);
				return;
			}
		}

		public void ResumeEvents() {
			this.broadcast = true;
		}

		/// <summary>
		/// A message object is built from the factory with this object as sender, put on the owning
		/// process's queue, then passed to the pool's Free.
		/// </summary>
		public void SendMessage(Object to, string type, string parameters = "") {
			Message message = this.sandbox.ObjectFactory.NewMessage(this, to, type, parameters, thisId);
			this.process.EnqueueMessage(message);
			this.sandbox.ObjectPool.Free(message);
		}

		public void SetParent(Object parent) {
			this.sandbox.ObjectPool.SetParent(thisId, parent.ThisId);
		}

		/// <summary>
		/// Adds the key when it is new and overwrites the value when it exists, so this never
		/// raises an error.
		/// </summary>
		public void SetProperty(string key, string value) {
			if (!this.properties.ContainsKey(key)) {
				this.properties.Add(key, value);
				return;
			}
			this.properties[key] = value;
		}

		/// <summary>
		/// The broadcaster must have registered the type first, and subscribing twice to the same
		/// type raises EventAlreadySubscribed.
		/// </summary>
		public void SubscribeEvent(Object broadcaster, string type) {
			Dictionary<string, List<Object>> broadcasterEvents = broadcaster.events;
			if (!broadcasterEvents.ContainsKey(type)) {
				RaiseError(ErrorCode.EventNotRegistered, type);
				return;
			}
			List<Object> subscribers = broadcasterEvents[type];
			if (subscribers.Contains(this)) {
				RaiseError(ErrorCode.EventAlreadySubscribed, type);
				return;
			}
			// Both sides are updated: this object joins the broadcaster's list, and a
			// (broadcaster, type) tuple goes into this object's subscriptions.
			subscribers.Add(this);
			Tuple<Object, string> tuple = Tuple.Create(broadcaster, type);
			subscriptions.Add(tuple);
		}

		public void SuspendEvents() {
			this.broadcast = false;
		}

		/// <summary>
		/// Each subscriber's tuple for this type is removed before the type's key is dropped, which
		/// keeps the two-sided record in step.
		/// </summary>
		public void UnregisterEvent(string type) {
			if (!events.ContainsKey(type)) {
				RaiseError(ErrorCode.EventNotRegistered, type);
				return;
			}
			foreach (Object subscriber in events[type]) {
				subscriber.Subscriptions.Remove(Tuple.Create(this, type));
			}
			events.Remove(type);
		}

		public void UnsubscribeEvent(Object broadcaster, string type) {
			Dictionary<string, List<Object>> broadcasterEvents = broadcaster.events;
			// An unregistered type returns without raising an error, unlike an unsubscribed one
			// below.
			if (!broadcasterEvents.ContainsKey(type)) {
				return;
			}
			List<Object> subscribers = broadcasterEvents[type];
			if (!subscribers.Contains(this)) {
				RaiseError(ErrorCode.EventNotSubscribed, type);
				return;
			}
			subscribers.Remove(this);
			Tuple<Object, string> tuple = Tuple.Create(broadcaster, type);
			subscriptions.Remove(tuple);
		}

		/********************************************************************************************/
		/* Interface Methods                                                                        */
		/********************************************************************************************/

		public virtual void onFocus(Object from, Object to, string name) {
			// Handling a focus message moves the sandbox focus to the message's recipient,
			// whatever the name argument says.
			sandbox.Focus = to;
		}

		public virtual void onKeyDown(Object from, Object to, int key) {
		}

		public virtual void onKeyUp(Object from, Object to, int key) {
		}

		/********************************************************************************************/
		/* Virtual Methods                                                                          */
		/********************************************************************************************/

		public Object VClone() {
			// A result of -1 means the class has no script clone, and the native clone is used.
			int functionId = this.sandbox.ClassPool[this.liquidClass].Clone;
			if (functionId != -1) {
				// The script's return value is read as an object id and looked up in the pool. A
				// crash returns null instead.
				int objectId = this.sandbox.VirtualMachine.Run(this.thisId, functionId, 0);
				if (this.process.PCB.State == ProcessState.Crashed) {
					this.process.CreateErrorReport();
					return null;
				}
				return this.sandbox.ObjectPool[objectId];
			}
			return clone();
		}

		public int VCompare(int rhs) {
			int lhs = this.ThisId;
			// Id 0 is ordered before every other id without running any compare code: (0,0) gives
			// 0, (0,5) gives -1 and (5,0) gives 1.
			if (lhs == 0) {
				if (rhs == 0) {
					return 0;
				}
				return -1;
			} else {
				if (rhs == 0) {
					return 1;
				}
			}
			int functionId = this.sandbox.ClassPool[this.liquidClass].Compare;
			if (functionId != -1) {
				// Both ids are passed to the pool's Copy before they go into VM slots 1 and 2.
				// After the run, Free is called on whatever ids those slots then hold, so each
				// Copy has a matching Free.
				this.sandbox.ObjectPool.Copy(rhs);
				this.sandbox.ObjectPool.Copy(lhs);
				this.sandbox.VirtualMachine.Poke(1, rhs);
				this.sandbox.VirtualMachine.Poke(2, lhs);
				int result = this.sandbox.VirtualMachine.Run(this.thisId, functionId, 2);
				int slot1Id = this.sandbox.VirtualMachine.Peek(1);
				int slot2Id = this.sandbox.VirtualMachine.Peek(2);
				this.sandbox.ObjectPool.Free(slot1Id);
				this.sandbox.ObjectPool.Free(slot2Id);
				if (this.process.PCB.State == ProcessState.Crashed) {
					this.process.CreateErrorReport();
					return 0;
				}
				return result;
			}
			// The native compare orders by id, so lhs 4 against rhs 9 gives -1.
			return compare(lhs, rhs);
		}

		public void VDestructor(LiquidClass liquidClass) {
			int functionId = this.sandbox.ClassPool[liquidClass].Destructor;
			if (functionId != -1) {
				this.sandbox.VirtualMachine.Run(this.thisId, functionId, 0);
				if (this.process.PCB.State == ProcessState.Crashed) {
					this.process.CreateErrorReport();
					return;
				}
			} else {
				this.destructor();
			}
		}

		public void VDispose(LiquidClass liquidClass) {
			// isDisposed is set after either path, even when the script crashed, so later calls do
			// nothing.
			if (!this.isDisposed) {
				int functionId = this.sandbox.ClassPool[liquidClass].Dispose;
				if (functionId != -1) {
					this.sandbox.VirtualMachine.Run(this.thisId, functionId, 0);
					if (this.process.PCB.State == ProcessState.Crashed) {
						this.process.CreateErrorReport();
					}
				} else {
					dispose();
				}
				this.isDisposed = true;
			}
		}

		/// <summary>
		/// Whichever class is passed chooses the handler; BroadcastEvent passes the receiver's own
		/// class.
		/// </summary>
		public void VEventHandler(LiquidClass liquidClass, Event evt) {
			int functionId = this.sandbox.ClassPool[liquidClass].EventHandler;
			if (functionId != -1) {
				// The event is copied before its id goes into slot 1, and whatever id slot 1 holds
				// after the run is freed. The same pattern is used in VMessageHandler.
				this.sandbox.ObjectPool.Copy(evt);
				this.sandbox.VirtualMachine.Poke(1, evt.ThisId);
				this.sandbox.VirtualMachine.Run(this.thisId, functionId, 1);
				int ptr = this.sandbox.VirtualMachine.Peek(1);
				this.sandbox.ObjectPool.Free(ptr);
				if (this.process.PCB.State == ProcessState.Crashed) {
					this.process.CreateErrorReport();
					return;
				}
			} else {
				eventHandler(evt);
			}
		}

		public void VInterrupt(LiquidClass liquidClass) {
			long clock = this.process.Clock;
			// The process clock difference is divided by 1000 with integer division, so clock 5000
			// and lastInterrupt 2500 give deltaTime 2.
			int deltaTime = (int)((clock - this.lastInterrupt) / 1000);
			this.lastInterrupt = clock;
			int functionId = this.sandbox.ClassPool[liquidClass].Interrupt;
			if (functionId != -1) {
				this.sandbox.VirtualMachine.Poke(1, deltaTime);
				this.sandbox.VirtualMachine.Run(this.thisId, functionId, 1);
				if (this.process.PCB.State == ProcessState.Crashed) {
					this.process.CreateErrorReport();
				}
			} else {
				interrupt(deltaTime);
			}
			// Children are interrupted after this object's handler has run, even when the script
			// crashed.
			this.sandbox.ObjectTrees.InterruptChildren(thisId);
		}

		/// <summary>
		/// The message's type string picks the native action when the class has no script handler.
		/// </summary>
		public void VMessageHandler(LiquidClass liquidClass, Message message) {
			int functionId = this.sandbox.ClassPool[liquidClass].MessageHandler;
			if (functionId != -1) {
				this.sandbox.ObjectPool.Copy(message);
				this.sandbox.VirtualMachine.Poke(1, message.ThisId);
				this.sandbox.VirtualMachine.Run(this.thisId, functionId, 1);
				int ptr = this.sandbox.VirtualMachine.Peek(1);
				this.sandbox.ObjectPool.Free(ptr);
				if (this.process.PCB.State == ProcessState.Crashed) {
					this.process.CreateErrorReport();
					return;
				}
			} else {
				messageHandler(message);
			}
		}

		/// <summary>
		/// Unlike VDispose, nothing here records that shutdown already ran, so repeated calls run
		/// the handler again.
		/// </summary>
		public void VShutdown(LiquidClass liquidClass) {
			int functionId = this.sandbox.ClassPool[liquidClass].Shutdown;
			if (functionId != -1) {
				this.sandbox.VirtualMachine.Run(this.thisId, functionId, 0);
				if (this.process.PCB.State == ProcessState.Crashed) {
					this.process.CreateErrorReport();
					return;
				}
			} else {
				shutdown();
			}
		}

		/********************************************************************************************/
		/* Native Methods                                                                           */
		/********************************************************************************************/

		protected virtual Object clone() {
			// A plain object holds nothing to duplicate, so its clone is a new reference to itself.
			return this.sandbox.ObjectPool.Copy(this);
		}

		/// <summary>
		/// Plain integer ordering of the two ids, which VCompare reaches only when neither id is 0.
		/// </summary>
		protected virtual int compare(int lhs, int rhs) {
			if (lhs < rhs) {
				return -1;
			}
			if (lhs > rhs) {
				return 1;
			}
			return 0;
		}

		protected virtual void interrupt(int deltaTime) {
		}

		protected virtual void messageHandler(Message message) {
			Object from = message.From;
			Object to = message.To;
			string type = message.Type;
			string parameters = message.Parameters;
			// The three known types are handled here, and any other type is ignored. For key
			// messages the parameters string is parsed with Util.Int to get the key code.
			switch (type) {
				case "focus":
					onFocus(from, to, parameters);
					break;
				case "keyDown":
					onKeyDown(from, to, Util.Int(parameters));
					break;
				case "keyUp":
					onKeyUp(from, to, Util.Int(parameters));
					break;
			}
		}

		protected virtual void eventHandler(Event evt) {
		}

		protected virtual void destructor() {
		}

		/// <summary>
		/// The death time is stamped first. Then interrupts stop and broadcasting is suspended
		/// before the event and subscription links are cancelled from both sides.
		/// </summary>
		protected virtual void dispose() {
			this.died = Program.AtomicClock;
			DisableInterrupts();
			SuspendEvents();
			CancelAllEvents();
			CancelAllSubscriptions();

			// Walks up the process chain, purging queued messages addressed to this id from each
			// process. The walk stops at null or when a process returns itself as its parent.
			Process p = process;
			while (p != null) {
				p.PurgeMessagesTo(thisId);
				Process parent = p.GetParentProcess();
				if (p == parent) {
					break;
				}
				p = parent;
			}
		}

		/// <summary>
		/// Releases the memory, property and event collections by setting them to null. Any later
		/// call that uses them, such as GetProperty or BroadcastEvent, would throw a
		/// NullReferenceException.
		/// </summary>
		protected virtual void shutdown() {
			this.dataSpace = null;
			this.properties = null;
			this.events = null;
			this.subscriptions = null;
		}
	}
}
