/*
 * Keeps a double-ended queue of int items in a ring buffer held in the inherited items array, with
 * head at the front slot and tail at the slot after the back item. Pushes at either end wrap their
 * index around capacity and call grow once the ends meet, which enlarges the storage by half and
 * moves the front run so the order survives. Peeks and pushes pass non-zero items through
 * copyDelegate. Clear hands live items to freeDelegate, and MarkCollection reports them to the
 * garbage collector when their item class is above Basic.
 */
using System;
using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
	public class Deque : Collection
	{
		/// <summary>
		/// Ring size used in all wrap arithmetic; starts at 16 and grows by half, e.g. 16 to 24 to
		/// 36.
		/// </summary>
		protected int capacity;
		protected int count;
		/// <summary>
		/// Slot of the front item; tail is the slot after the back item, so head equals tail when
		/// the deque is empty and also, until grow runs, when it is full.
		/// </summary>
		protected int head;
		protected int tail;

		public int Count
		{
			get { return count; }
		}
		
		public bool IsEmpty
		{
			get { return count == 0; }
		}
		
		public Deque (Sandbox sandbox, int id) : base (sandbox, id)
		{
		}
		
		public override string Inspect ()
		{
			return string.Format ("Deque (Count: {0}, Capacity: {1})", count, capacity);
		}
		
		public void Constructor (LiquidClass liquidClass)
		{
			base.Constructor (liquidClass);
			
			capacity = 16;
			count = 0;
			// Starting in the middle leaves room to push at either end before wrapping.
			head = capacity / 2;
			tail = head;
			
			items = new int [capacity + 1];
		}
		
		/// <summary>
		/// Called only when a push makes tail meet head, so all capacity slots are full. If head is
		/// 0 the items already sit in order from slot 0, so tail just moves to count. Otherwise the
		/// run from head to the old end is copied to the top of the new storage: with old capacity
		/// 16 and head 10, slots 10..15 move to 18..23 and head becomes 18, leaving tail at 10 and
		/// a free gap at 10..17.
		/// </summary>
		private void grow ()
		{
			int oldCapacity = capacity;
			
			// capacity * 1.5
			capacity = capacity * 3 / 2;
			System.Array.Resize (ref items, capacity + 1);
			
			if (head == 0) {
				tail = count;
				return;
			}
			
			// Move the front part to the end of the enlarged storage.
			int top = capacity;
			int i = oldCapacity - 1;
			// Copying from the highest index down keeps the run intact when source and target
			// overlap, as with head 2, where slots 2..15 move to 10..23.
			while (i >= head) {
				items [--top] = items [i--];
			}
			
			head = top;
		}
		
		public override void MarkCollection ()
		{
			if (itemLiquidClass > LiquidClass.Basic) {
				for (int i = 0; i < count; i++) {
					sandbox.GarbageCollector.MarkObject (items [(head + i) % capacity]);
				}
			}
		}
		
		public override void InitNext (int item)
		{
			PushBack (item);
		}
		
		// Enumerates the live items from front to back.
		public override int EnumLoad ()
		{
			// Returns the storage slot of the enumIndex-th item from the front, wrapping past
			// capacity back to 0.
			return (head + enumIndex) % capacity;
		}
		
		protected override int enumCount => count;
		
		public void Clear ()
		{
			if (count != 0) {
				if (freeDelegate != null) {
					// When head < tail the items are contiguous; otherwise they wrap and occupy
					// head to the end plus 0 to tail-1.
					if (head < tail) {
						for (int i = 0; i < count; i++) {
							freeDelegate (items [head + i]);
						}
						
					} else {
						for (int i = 0; i < tail; i++) {
							freeDelegate (items [i]);
						}
						
						for (int i = head; i < capacity; i++) {
							freeDelegate (items [i]);
						}
					}
				}
				
				count = 0;
				// Old values stay in the array but fall outside the live range.
				head = capacity / 2;
				tail = head;
			}
		}
		
		public int PeekBack ()
		{
			if (count == 0) {
				RaiseError (ErrorCode.ItemNotFound, "");
				return 0;
			}
			
			// tail is one past the back item, so when it is 0 the back item is in the last slot.
			int top = tail != 0 ? tail : capacity;
			top--;
			
			int item = items [top];
			
			// Callers get the value copyDelegate returns; zero items are returned unchanged.
			if (copyDelegate != null && item != 0) {
				item = copyDelegate (thisId, item);
			}
			
			return item;
		}
		
		public int PeekFront ()
		{
			if (count == 0) {
				RaiseError (ErrorCode.ItemNotFound, "");
				return 0;
			}
			
			int item = items [head];
			
			if (copyDelegate != null && item != 0) {
				item = copyDelegate (thisId, item);
			}
			
			return item;
		}
		
		public int PopBack ()
		{
			if (count == 0) {
				RaiseError (ErrorCode.ItemNotFound, "");
				return 0;
			}

			if (tail == 0) {
				tail = capacity;
			}
			
			tail--;
			count--;
			
			// Unlike the peeks, popping returns the stored value without passing it through
			// copyDelegate.
			return items [tail];
		}

		public int PopFront ()
		{
			if (count == 0) {
				RaiseError (ErrorCode.ItemNotFound, "");
				return 0;
			}
				
			count--;
			
			int item = items [head];
			head++;
			
			if (head == capacity) {
				head = 0;
			}
			
			return item;
		}
		
		public void PushBack (int item)
		{
			// What gets stored is the value copyDelegate returns, not the caller's item.
			if (copyDelegate != null && item != 0) {
				item = copyDelegate (thisId, item);
			}
			
			items [tail] = item;
			count++;
			
			tail++;
			
			if (tail == capacity) {
				tail = 0;
			}
			
			// Meeting head after the write means every slot is filled, so storage must grow before
			// the next push overwrites the front.
			if (tail == head) {
				grow ();
			}
		}
		
		public void PushFront (int item)
		{
			// Step head back with wrap: from 0 it moves to capacity-1.
			if (head == 0) {
				head = capacity;
			}
			
			head--;
			
			if (copyDelegate != null && item != 0) {
				item = copyDelegate (thisId, item);
			}
			
			items [head] = item;
			count++;
			
			if (tail == head) {
				grow ();
			}
		}
		
		protected override void shutdown ()
		{
			// Clearing first lets freeDelegate see every live item before the base class shuts
			// down.
			Clear ();
			base.shutdown ();
		}
	}
}
