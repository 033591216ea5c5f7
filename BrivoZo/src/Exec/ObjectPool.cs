/*
 * Stores Liquid objects in a generic Pool under integer ids, where 0 means "none": a 0 from New is
 * treated as exhaustion, parent walks stop at 0, and cursor scans end at 0. The bag holds a parent
 * link for each id, and GetProcess, BelongsTo and the leftover queries either walk up these links
 * or scan every slot with Head, Cursor and Next. Lifetime is reference counted: Copy increments
 * the count, and Free decrements it and, when DecReferenceCount returns false, runs the object's
 * destructor, dispose and shutdown hooks and queues the id with the sandbox garbage collector.
 * Sweep disposes the object, detaches its id from the sandbox services, and releases the slot.
 * SetParent works with ObjectTrees so that update and render registrations follow the new parent.
 */
using System;
using System.Collections.Generic;
using BrivoZo.DSL;
using BrivoZo.Liquid;

namespace BrivoZo.Exec
{
    public class ObjectPool
    {
        private readonly Sandbox       sandbox;
        /// <summary>
        /// Holds the slots, parent links, class tags, reference counts and the scan cursor that
        /// every method here relies on.
        /// </summary>
        private readonly Pool<Liquid.Object> bag;

        public int Count
        {
            get
            {
                return bag.Count;
            }
        }
        public int Capacity
        {
            get
            {
                return bag.Capacity;
            }
        }
        public Liquid.Object this[int id]
        {
            get
            {
                return bag[id];
            }
            // Replaces the object stored at id; Sweep uses this to store null before the slot is
            // freed.
            set
            {
                bag[id] = value;
            }
        }
        
        public ObjectPool(Sandbox sandbox)
        {
            this.sandbox = sandbox;
            bag = new Pool<Liquid.Object>();
        }
        
        /// <summary>
        /// A 0 id from the bag becomes an exception, so callers never get 0 back from this method.
        /// </summary>
        public int New(int parentId, LiquidClass liquidClass, Liquid.Object item = null)
        {
            int id = bag.New(parentId, liquidClass, item);
            
            
            if ( id == 0 ) throw new Exception("Out of memory");

            return id;
        }
        
        public Liquid.Object Clone(Liquid.Object obj)
        {
            return obj.VClone();
        }
        /// <summary>
        /// The right-hand side is passed to VCompare by its id, not as an object.
        /// </summary>
        public int Compare(Liquid.Object lhs, Liquid.Object rhs)
        {
            return lhs.VCompare(rhs.ThisId);
        }

        /// <summary>
        /// Lists every occupied id in cursor order and skips slots whose class is Null.
        /// </summary>
        public List<int> GetAll()
        {
            List<int> all = new List<int>();

            bag.Head();
            int resultId = bag.Cursor;
            
            while ( resultId != 0 )
            {
                var resultClass = bag.GetLiquidClass(resultId);
                
                if ( resultClass != LiquidClass.Null ) all.Add(resultId);

                resultId = bag.Next();
            }

            return all;
        }

        /// <summary>
        /// The walk starts at id itself, so a Process id returns its own object; null means no
        /// object on the chain up to the root is a Process.
        /// </summary>
        public Liquid.Process GetProcess(int id)
        {
	        while ( id != 0 )
	        {
                if ( IsA(id, LiquidClass.Process) ) break;
                
                id = bag.GetParent( id );
	        }

	        if ( id == 0 )
	        {
		        return null;
	        }

            return this[ id ] as Liquid.Process;
        }
        
        /// <summary>
        /// Gathers every object whose nearest Process on its parent chain is process, excluding
        /// process itself; each candidate costs one walk up its parents.
        /// </summary>
        public List<Liquid.Object> GetProcessChildren(Liquid.Process process)
        {
            List<Liquid.Object> processChildren = new List<Liquid.Object>();

            bag.Head();
            int resultId = bag.Cursor;
            
            while ( resultId != 0 )
            {
                if ( this[ resultId ] != process && GetProcess( resultId ) == process )
                {
                    processChildren.Add(this[resultId]);
                }

                resultId = bag.Next();
            }

            return processChildren;
        }
        
        /// <summary>
        /// Adds id, then each direct child that matches liquidClass and whose Process has ThisId
        /// equal to processId, recursing depth first. Children are collected before any recursion
        /// because each recursive call restarts the bag's shared cursor with Head, which would
        /// break this scan.
        /// </summary>
        private void addLeftoverChildren(List<int> tree, int processId, int id, LiquidClass liquidClass)
        {
	        tree.Add( id );
	        
            List<int> processChildren = new List<int>();

            bag.Head();
            int resultId = bag.Cursor;
            
            while ( resultId != 0 )
            {
                Liquid.Object resultItem = this[ resultId ];
                
                if 
		        ( 
			        id        != resultId                      && 
			        bag.GetParent( resultId )  == id           && 
			        resultItem.Process.ThisId == processId && 
			        IsA( resultId, liquidClass )
		        )
                {
                    processChildren.Add( resultId );
                }

                resultId = bag.Next();
            }

	        foreach ( var childId in processChildren )
	        {
		        addLeftoverChildren( tree, processId, childId, liquidClass );
	        }
        }
        
        /// <summary>
        /// For process P with child A and grandchild B, the walk yields [P, A, B]; reversing gives
        /// [B, A, P], and removing P leaves [B, A], so children come before their parents.
        /// </summary>
        public List<int> GetLeftoverChildren(int processId, LiquidClass liquidClass = LiquidClass.Object)
        {
	        List<int> leftovers = new List<int>();
	        addLeftoverChildren( leftovers, processId, processId, liquidClass );
	        leftovers.Reverse();
	        leftovers.Remove( processId ); // Don't want to include self as leftover of self

	        return leftovers;
        }
        
        /// <summary>
        /// Returns objects that have no Process ancestor but whose Process property still has
        /// ThisId equal to id.
        /// </summary>
        public List<int> GetLeftoverOrphans(int id)
        {
            List<int> orphans = new List<int>();

            bag.Head();
            int resultId = bag.Cursor;
            
            while ( resultId != 0 )
            {
                Liquid.Object resultItem = this[ resultId ];
                
                if 
		        ( 
			        GetProcess( resultId ) == null  && 
			        resultItem.Process.ThisId == id 
		        )
                {
                    orphans.Add( resultId );
                }

                resultId = bag.Next();
            }

            return orphans;
        }
        
        public Liquid.Object GetParent( Liquid.Object obj )
        {
            int parentId = bag.GetParent( obj.ThisId );
            if ( parentId == 0 )
                return null;

            return this[ parentId ];
        }
        /// <summary>
        /// True when parent is child itself or any ancestor of child; objects are matched by
        /// ThisId, not by reference.
        /// </summary>
        public bool BelongsTo( Liquid.Object child, Liquid.Object parent )
        {
	        for ( ; child != null; child = GetParent( child ) )
	        {
		        if ( child.ThisId == parent.ThisId ) return true;
	        }

	        return false;
        }
        
        /// <summary>
        /// Stop and Hide find their bucket through the current parent, so a running entity is
        /// stopped and a visible graphic hidden before the bag link changes. Start and Show then
        /// register the object under the new parent. Interrupts stay off for the whole move and are
        /// turned back on only if they were enabled.
        /// </summary>
        public void SetParent(int id, int parentId)
        {
	        bool isRunning = false;
	        bool isVisible = false;
	        Liquid.Object obj      = this[id];
	        bool interruptsEnabled = obj.InterruptsEnabled;

	        if ( interruptsEnabled )
	        {
		        obj.DisableInterrupts();
	        }
	        
            Liquid.Entity entity = obj as Liquid.Entity;
            if ( entity != null )
            {
                isRunning = entity.IsRunning;
	                
                if ( isRunning ) sandbox.ObjectTrees.Stop( entity );
            }

            Liquid.GraphicElement graphic = obj as Liquid.GraphicElement;
            if ( graphic != null )
            {
                isVisible = graphic.IsVisible;
	                
                if ( isVisible ) sandbox.ObjectTrees.Hide( graphic );
            }

            bag.SetParent( id, parentId );
            obj.IsAdopted = true;
            
	        if ( interruptsEnabled )
	        {
		        obj.EnableInterrupts();
	        }

            if ( isRunning ) sandbox.ObjectTrees.Start( entity  );
            if ( isVisible ) sandbox.ObjectTrees.Show(  graphic );
        }

        public LiquidClass GetLiquidClass(int id)
        {
            return bag.GetLiquidClass(id);
        }

        /// <summary>
        /// Class values at or below Null never match. Any other pair goes to ClassPool.IsA, which
        /// checks objectClass against liquidClass.
        /// </summary>
        public bool IsA( int id, LiquidClass liquidClass )
        {
	        // Null is forbidden from comparison
	        if ( liquidClass <= LiquidClass.Null ) return false;

	        LiquidClass objectClass = bag.GetLiquidClass(id);
	        return sandbox.ClassPool.IsA(objectClass, liquidClass);
        }

        public int GetReferenceCount(int id)
        {
            return bag.GetReferenceCount(id);
        }
        public void IncReferenceCount(int id)
        {
            bag.IncReferenceCount(id);
        }
        public bool DecReferenceCount(int id)
        {
            return bag.DecReferenceCount(id);
        }
        /// <summary>
        /// Shares the same id and allocates no new slot.
        /// </summary>
        public int Copy(int id)
        {
            IncReferenceCount(id);
            return id;
        }
        public Liquid.Object Copy(Liquid.Object obj)
        {
	        if (obj == null) return null;
	        
            IncReferenceCount(obj.ThisId);
            return obj;
        }

        /// <summary>
        /// Id 0 is ignored. The object and its class are read before the count drops; if
        /// DecReferenceCount returns true, nothing else happens.
        /// </summary>
        public void Free(int id)
        {
            if (id == 0) return;

            var liquidClass = bag.GetLiquidClass(id);
            var obj = bag[id];

            if (DecReferenceCount(id)) return;

            obj.VDestructor(liquidClass);
            obj.VDispose(liquidClass);
            obj.VShutdown(liquidClass);
            
            sandbox.GarbageCollector.Add( id );
        }
        /// <summary>
        /// Works like Free(int), but starts from an object, and a null object is ignored.
        /// </summary>
        public void Free(Liquid.Object obj)
        {
	        if (obj == null) return;
	        
	        int id            = obj.ThisId;
            var liquidClass = bag.GetLiquidClass(id);

            if (DecReferenceCount(id)) return;

            obj.VDestructor(liquidClass);
            obj.VDispose(liquidClass);
            obj.VShutdown(liquidClass);
            
            sandbox.GarbageCollector.Add( id );
        }
        
        /// <summary>
        /// With bruteForce, entries left in the long, double and string pools for this id are also
        /// freed. The slot is set to null before bag.Free.
        /// </summary>
        public void Sweep( int id, bool bruteForce )
        {
	        if ( id == 0 ) return;

	        var liquidClass = bag.GetLiquidClass(id);

	        bag[id].VDispose( liquidClass );
	        
	        disconnect(id);

	        if ( bruteForce )
	        {
		        sandbox.LongPool.FreeLeftover(id);
		        sandbox.DoublePool.FreeLeftover(id);
		        sandbox.StringPool.FreeLeftover(id);
	        }	        
	        
	        bag[id] = null;
	        bag.Free(id);
        }
        /// <summary>
        /// Clears sandbox focus and key focus when they point at id. It also removes id from the
        /// compositor and drops its child buckets in ObjectTrees. Messages still queued for id are
        /// purged as well. Null-conditional calls let this run when a service is absent.
        /// </summary>
        private void disconnect( int id )
        {
	        if ( sandbox.Focus?.ThisId == id ) sandbox.Focus = null;
	        if ( Program.Exec.KeyFocus?.ThisId == id ) Program.Exec.KeyFocus = null;
	        
	        sandbox.Compositor?.Remove( id );

	        sandbox.ObjectTrees?.Remove( id );
	        sandbox.Router?.PurgeMessagesTo( id );
        }
    }
}
