/*
 * Implements a set of int items on top of a List, keeping insertion order and rejecting duplicates
 * by checking Contains before each Enqueue. Union (Add with two sets), intersection (Multiply) and
 * difference (Subtract) build a new set owned by the left operand's parent and require both
 * operands to share an item class. Add, Remove and Clear set isModified, and enumeration walks a
 * copy of the list's items taken in EnumInit. shutdown returns the list to the object pool.
 */
using System;
using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
	public class HashSet : Collection
	{
		/// <summary>
		/// Backing storage; created in Constructor and returned to the pool in shutdown.
		/// </summary>
		protected List list;
		
		public int Count
		{
			get { return list.Count; }
		}
		
		public bool IsEmpty
		{
			get { return list.Count == 0; }
		}
		
		public HashSet (Sandbox sandbox, int id) : base (sandbox, id)
		{
		}
		
		public override string Inspect ()
		{
			return "HashSet";
		}

		public void Constructor (LiquidClass liquidClass)
		{
			base.Constructor (liquidClass);
			
			// The list gets this set's id as its second argument, the same position where the set
			// operations pass ownerId.
			list = sandbox.ObjectFactory.NewList (liquidClass, thisId);
		}
		
		public override void MarkCollection ()
		{
			// Marking is delegated to the list and skipped for item classes up to Basic.
			if (itemLiquidClass > LiquidClass.Basic) {
				list.MarkCollection ();
			}
		}
		
		public override void InitNext (int item)
		{
			Add (item);
		}
		
		public override void EnumInit ()
		{
			enumIndex = -1;
			isModified = false;
			// Enumeration reads from this copy of the list's items; isModified is cleared here,
			// and Add, Remove or Clear set it again.
			items = (int []) list.Items.Clone ();
		}
		
		public override int EnumLoad ()
		{
			// Returns the index into the copied items array, not the item itself.
			return enumIndex;
		}
		
		public override bool EnumNext ()
		{
			// Bounded by the live list count: with 3 items enumIndex goes from -1 to 0, 1, 2 and
			// the fourth call returns false.
			if (enumIndex < list.Count - 1) {
				enumIndex++;
				return true;
			}
			
			return false;
		}
		
		public bool Add (int item)
		{
			// A duplicate leaves the set and isModified untouched and reports false.
			if (list.Contains (item)) {
				return false;
			}
				
			list.Enqueue (item);
			isModified = true;
			return true;
		}
		
		public HashSet Add (HashSet lhs, HashSet rhs)
		{
			// Null operands raise NullObject and differing item classes raise Denied; both return
			// null without creating a set.
			if (lhs == null || rhs == null) {
				RaiseError (ErrorCode.NullObject, "");
				return null;
			}
			
			LiquidClass itemLiquidClass = lhs.ItemLiquidClass;
			
			if (itemLiquidClass != rhs.ItemLiquidClass) {
				RaiseError (ErrorCode.Denied, "");
				return null;
			}
			
			// The result is owned by the parent of lhs, not by the instance the method is called
			// on.
			int ownerId = lhs.GetParent ().ThisId;
			HashSet hashSet = sandbox.ObjectFactory.NewHashSet (itemLiquidClass, ownerId);
			
			// lhs holds no duplicates, so its items are copied without checks and keep their order
			// ahead of the rhs-only items.
			for (int i = 0; i < lhs.list.Count; i++) {
				int item = lhs.list.GetItem (i);
				hashSet.list.Enqueue (item);
			}
			
			// Do not add common elements again.
			for (int i = 0; i < rhs.list.Count; i++) {
				int item = rhs.list.GetItem (i);
				if (!hashSet.list.Contains (item)) {
					hashSet.list.Enqueue (item);
				}
			}
			
			hashSet.isModified = true;
			return hashSet;
		}
		
		public void Clear ()
		{
			list.Clear ();
			isModified = true;
		}

		public bool Contains (int item)
		{
			return list.Contains (item);
		}
		
		public bool IsProperSubsetOf (HashSet otherHashSet)
		{
			for (int i = 0; i < list.Count; i++) {
				int item = list.GetItem (i);
				if (!otherHashSet.list.Contains (item)) {
					return false;
				}
			}
			
			// Every item is in the other set and neither holds duplicates, so a larger count means
			// the other has something extra: {1,2} against {1,2,3} is true, against {1,2} false.
			return otherHashSet.list.Count > list.Count;
		}

		public bool IsProperSupersetOf (HashSet otherHashSet)
		{
			for (int i = 0; i < otherHashSet.list.Count; i++) {
				int item = otherHashSet.list.GetItem (i);
				if (!list.Contains (item)) {
					return false;
				}
			}
			
			return list.Count > otherHashSet.list.Count;
		}

		/// <summary>
		/// An empty set is a subset of any set, since the loop never runs.
		/// </summary>
		public bool IsSubsetOf (HashSet otherHashSet)
		{
			for (int i = 0; i < list.Count; i++) {
				int item = list.GetItem (i);
				if (!otherHashSet.list.Contains (item)) {
					return false;
				}
			}
			
			return true;
		}

		public bool IsSupersetOf (HashSet otherHashSet)
		{
			for (int i = 0; i < otherHashSet.list.Count; i++) {
				int item = otherHashSet.list.GetItem (i);
				if (!list.Contains (item)) {
					return false;
				}
			}
			
			return true;
		}
		
		/// <summary>
		/// Intersection: keeps lhs items that rhs also contains, in lhs order; e.g. {3,1,2} and
		/// {2,3} give {3,2}.
		/// </summary>
		public HashSet Multiply (HashSet lhs, HashSet rhs)
		{
			if (lhs == null || rhs == null) {
				RaiseError (ErrorCode.NullObject, "");
				return null;
			}
			
			LiquidClass itemLiquidClass = lhs.ItemLiquidClass;
			
			if (itemLiquidClass != rhs.ItemLiquidClass) {
				RaiseError (ErrorCode.Denied, "");
				return null;
			}
			
			int ownerId = lhs.GetParent ().ThisId;
			HashSet hashSet = sandbox.ObjectFactory.NewHashSet (itemLiquidClass, ownerId);
			
			for (int i = 0; i < lhs.list.Count; i++) {
				int item = lhs.list.GetItem (i);
				
				if (rhs.list.Contains (item)) {
					hashSet.list.Enqueue (item);
				}
			}
			
			hashSet.isModified = true;
			return hashSet;
		}
		
		public bool Remove (int item)
		{
			// list.Remove returns -1 when the item is absent; then isModified is left as it was.
			if (list.Remove (item) == -1) {
				return false;
			}
			
			isModified = true;
			return true;
		}
		
		/// <summary>
		/// Difference: keeps lhs items absent from rhs, in lhs order; e.g. {1,2,3} minus {2} gives
		/// {1,3}.
		/// </summary>
		public HashSet Subtract (HashSet lhs, HashSet rhs)
		{
			if (lhs == null || rhs == null) {
				RaiseError (ErrorCode.NullObject, "");
				return null;
			}
			
			LiquidClass itemLiquidClass = lhs.ItemLiquidClass;
			
			if (itemLiquidClass != rhs.ItemLiquidClass) {
				RaiseError (ErrorCode.Denied, "");
				return null;
			}
			
			int ownerId = lhs.GetParent ().ThisId;
			HashSet hashSet = sandbox.ObjectFactory.NewHashSet (itemLiquidClass, ownerId);
			
			for (int i = 0; i < lhs.list.Count; i++) {
				int item = lhs.list.GetItem (i);
				
				if (!rhs.list.Contains (item)) {
					hashSet.list.Enqueue (item);
				}
			}

			hashSet.isModified = true;
			return hashSet;
		}
		
		protected override void shutdown ()
		{
			// The list goes back to the pool and the field is cleared before the base shutdown
			// runs.
			sandbox.ObjectPool.Free (list);
			list = null;			
			base.shutdown ();
		}
	}
}
