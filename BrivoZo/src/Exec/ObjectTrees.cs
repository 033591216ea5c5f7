/*
 * Maps a parent id to the children registered under it, in four tables: objects with interrupts
 * enabled, running entities for update, and 2D and 3D graphic elements for rendering. Enable,
 * Start and Show file an object under its current parent and create the bucket on first use.
 * Disable, Stop and Hide delete a bucket once it empties, so ContainsKey is also the "has
 * children" test. The dispatch methods call each child's virtual hook with the child's own
 * LiquidClass. Because buckets are keyed by parent, an object must be unregistered before its
 * parent changes and registered again afterwards, as ObjectPool.SetParent does.
 */
#region

using System.Collections.Generic;
using System.Linq;
using BrivoZo.DSL;
using BrivoZo.Liquid;
using Object = BrivoZo.Liquid.Object;

#endregion

namespace BrivoZo.Exec
{
    public class ObjectTrees
    {
        private readonly Sandbox sandbox;
        
        /// <summary>
        /// Holds objects with interrupts enabled, filed under their parent's id.
        /// </summary>
        private readonly Dictionary< int, List<Object> > interruptTree;
        private readonly Dictionary< int, List<Entity> > updateTree;
        /// <summary>
        /// 2D and 3D elements are kept in separate maps, so each renderer overload only sees its
        /// own kind.
        /// </summary>
        private readonly Dictionary< int, SortedList<GraphicElement> > renderTree;
        private readonly Dictionary< int, SortedList<GraphicElement3D> > renderTree3D;

        public ObjectTrees(Sandbox sandbox)
        {
            this.sandbox   = sandbox;
            
            interruptTree = new Dictionary< int, List<Object> >();
            updateTree    = new Dictionary< int, List<Entity> >();
            renderTree    = new Dictionary< int, SortedList<GraphicElement> >();
            renderTree3D  = new Dictionary<int, SortedList<GraphicElement3D>>();
        }

        public bool HasInterruptChildren(int id)
        {
            return interruptTree.ContainsKey(id);
        }
        /// <summary>
        /// Children are interrupted in the order they were enabled.
        /// </summary>
        public void InterruptChildren(int id)
        {
            if ( !interruptTree.ContainsKey(id) ) return;

            var children = interruptTree[id].Clone<Object>();
            foreach ( var child in children )
            {
                child.VInterrupt( child.LiquidClass );
            }
        }

        /// <summary>
        /// Precondition: obj must have a parent, because unlike Disable there is no null check
        /// before reading its ThisId.
        /// </summary>
        public void Enable(Object obj)
        {
	        int parentId          = obj.GetParent().ThisId;
	        
	        if ( !interruptTree.ContainsKey( parentId ) )
	        {
		        List<Object> children = new List<Object>
		        {
			        obj
		        };
		        interruptTree.Add( parentId, children );
	        }
	        else
	        {
		        interruptTree[parentId].Add( obj );
	        }
        }
        /// <summary>
        /// Does nothing when obj has no parent, no bucket or is not in the bucket. Emptying a
        /// bucket removes the key, so HasInterruptChildren turns false.
        /// </summary>
        public void Disable(Object obj)
        {
	        Object parent = obj.GetParent();
	        if ( parent == null ) return;

	        int parentId = parent.ThisId;
	        
	        if ( interruptTree.ContainsKey( parentId ) )
	        {
		        List<Object> items = interruptTree[parentId];

		        if ( items.Contains( obj ) )
		        {
			        items.Remove( obj );
			        
			        if ( items.Count == 0 ) interruptTree.Remove( parentId );
		        }
	        }
        }

        public bool HasUpdateChildren(int id)
        {
            return updateTree.ContainsKey(id);
        }
        public void UpdateChildren(int id)
        {
	        if ( !updateTree.ContainsKey( id ) ) return;
	        
            var children = updateTree[id].Clone<Entity>();
            foreach ( var child in children )
            {
                child.VUpdate( child.LiquidClass );
            }
        }
        /// <summary>
        /// Precondition: entity must have a parent, which Stop does not require.
        /// </summary>
        public void Start( Entity entity)
        {
	        int parentId              = entity.GetParent().ThisId;
	        
	        if ( !updateTree.ContainsKey( parentId ) )
	        {
		        List<Entity> entities = new List<Entity>
		        {
			        entity
		        };
		        updateTree.Add( parentId, entities );
	        }
	        else
	        {
		        updateTree[parentId].Add( entity );
	        }
        }
        /// <summary>
        /// Removes the parent's key when its last entity stops.
        /// </summary>
        public void Stop( Entity entity )
        {
	        Object parent = entity.GetParent();
	        if ( parent == null ) return;

	        int parentId = parent.ThisId;
	        
	        if ( updateTree.ContainsKey( parentId ) )
	        {
		        List<Entity> entities = updateTree[parentId];

		        if ( entities.Contains( entity ) )
		        {
			        entities.Remove( entity );
			        
			        if ( entities.Count == 0 ) updateTree.Remove( parentId );
		        }
	        }
        }
        /// <summary>
        /// Fills the queue depth first: if parent P has children A and B, and A has child C, the
        /// queue becomes A, C, B. Unlike UpdateChildren, it walks the live lists.
        /// </summary>
        public void GetUpdateUnits(int id, Queue<Entity> queue)
        {
	        if ( !updateTree.ContainsKey( id ) ) return;

            var children = updateTree[id];
            foreach ( var child in children )
            {
                queue.Enqueue( child );
                GetUpdateUnits( child.ThisId, queue );
            }
        }
        
        /// <summary>
        /// gl only selects the overload; the lookup uses the 2D map.
        /// </summary>
        public bool HasRenderChildren(int id, Ortho gl)
        {
            return renderTree.ContainsKey(id);
        }
        /// <summary>
        /// ToList takes a snapshot, so a child that shows or hides elements while rendering does
        /// not change this loop.
        /// </summary>
        public void RenderChildren(int id, Ortho gl)
        {
	        if ( !renderTree.ContainsKey( id ) ) return;

	        var children = renderTree[id].ToList();
            foreach ( var child in children )
            {
                child.VRender( child.LiquidClass, gl);
            }
        }
        /// <summary>
        /// Renders only children that are of baseClass. The 3D overload with a class argument does
        /// the opposite and skips that class.
        /// </summary>
        public void RenderChildren(int id, Ortho gl, LiquidClass baseClass)
        {
	        if ( !renderTree.ContainsKey( id ) ) return;

	        var children = renderTree[id].ToList();
            foreach ( var child in children )
            {
                if ( child.IsA( baseClass ) ) child.VRender( child.LiquidClass, gl);
            }
        }
        /// <summary>
        /// Precondition: graphicElement must have a parent. The first element creates the bucket,
        /// and later ones are added with Enqueue.
        /// </summary>
        public void Show(GraphicElement graphicElement)
        {
	        int parentId                      = graphicElement.GetParent().ThisId;
	        
	        if ( !renderTree.ContainsKey( parentId ) )
	        {
		        SortedList<GraphicElement> layers = new SortedList<GraphicElement>( graphicElement );
		        renderTree.Add( parentId, layers );
	        }
	        else
	        {
		        renderTree[parentId].Enqueue( graphicElement );
	        }
        }
        public void Hide( GraphicElement graphicElement )
        {
	        Object parent = graphicElement.GetParent();
	        if ( parent == null ) return;

	        int parentId = parent.ThisId;
	        
	        if ( renderTree.ContainsKey( parentId ) )
	        {
		        SortedList<GraphicElement> layers = renderTree[parentId];

		        if ( layers.Contains( graphicElement ) )
		        {
			        layers.Remove( graphicElement );
			        
			        if ( layers.Count == 0 ) renderTree.Remove( parentId );
		        }
	        }
        }
        
        public bool HasRenderChildren(int id, Perspective gl)
        {
            return renderTree3D.ContainsKey(id);
        }
        /// <summary>
        /// Renders every registered 3D child of id from a snapshot of the list.
        /// </summary>
        public void RenderChildren(int id, Perspective gl, List<Object> skipList = null)
        {
	        if ( !renderTree3D.ContainsKey( id ) ) return;

	        var children = renderTree3D[id].ToList();
            foreach ( var child in children )
            {
                child.VRender( child.LiquidClass, gl);
            }
        }
        /// <summary>
        /// Skips children that are of skipClass and renders all others.
        /// </summary>
        public void RenderChildren(int id, Perspective gl, LiquidClass skipClass)
        {
	        if ( !renderTree3D.ContainsKey( id ) ) return;

	        var children = renderTree3D[id].ToList();
            foreach ( var child in children )
            {
                if ( !child.IsA( skipClass ) ) child.VRender( child.LiquidClass, gl);
            }
        }
        /// <summary>
        /// Works like the 2D Show, but uses the 3D map.
        /// </summary>
        public void Show(GraphicElement3D graphicElement3D)
        {
	        int parentId                      = graphicElement3D.GetParent().ThisId;
	        
	        if ( !renderTree3D.ContainsKey( parentId ) )
	        {
		        SortedList<GraphicElement3D> layers = new SortedList<GraphicElement3D>( graphicElement3D );
		        renderTree3D.Add( parentId, layers );
	        }
	        else
	        {
		        renderTree3D[parentId].Enqueue( graphicElement3D );
	        }
        }
        /// <summary>
        /// Works like the 2D Hide, but removes from the 3D map and drops the key when it empties.
        /// </summary>
        public void Hide( GraphicElement3D graphicElement3D )
        {
	        Object parent = graphicElement3D.GetParent();
	        if ( parent == null ) return;

	        int parentId = parent.ThisId;
	        
	        if ( renderTree3D.ContainsKey( parentId ) )
	        {
		        SortedList<GraphicElement3D> layers = renderTree3D[parentId];

		        if ( layers.Contains( graphicElement3D ) )
		        {
			        layers.Remove( graphicElement3D );
			        
			        if ( layers.Count == 0 ) renderTree3D.Remove( parentId );
		        }
	        }
        }

        /// <summary>
        /// Drops only the buckets keyed by id, which hold the children registered under it. An
        /// entry for id inside its own parent's bucket is not touched.
        /// </summary>
        public void Remove(int id)
        {
	        if ( interruptTree.ContainsKey( id ) )
	        {
		        interruptTree[id] = null;
		        interruptTree.Remove( id );
	        }
	        
	        if ( updateTree.ContainsKey( id ) )
	        {
		        updateTree[id] = null;
		        updateTree.Remove( id );
	        }

	        if ( renderTree.ContainsKey( id ) )
	        {
		        renderTree[id] = null;
		        renderTree.Remove( id );
	        }

	        if ( renderTree3D.ContainsKey( id ) )
	        {
		        renderTree3D[id] = null;
		        renderTree3D.Remove( id );
	        }
        }
    }
}
