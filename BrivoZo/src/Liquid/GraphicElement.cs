/*
 * Gives a scriptable on-screen element its position, scale, rotation and tint, all stored as named
 * attributes, and draws it. Show and Hide add the element to or remove it from the sandbox render
 * tree. VRender runs once per frame: preRender pushes a transform built from the attributes, then
 * either a script's Render function or the native render draws the element, then its children are
 * drawn, and postRender undoes the transform. Mouse messages are parsed in messageHandler and
 * dispatched to overridable hooks. Hover and click state is read from the sandbox by id, and
 * dispose clears it.
 */
using System;
using System.Linq;
using BrivoZo.Exec;

namespace BrivoZo.Liquid {
	public class GraphicElement : Element, IComparable<GraphicElement> {
		public struct Rect {
			public int X1, Y1, X2, Y2;

			public Rect( int x1, int y1, int x2, int y2 ) {
				X1 = x1;
				Y1 = y1;
				X2 = x2;
				Y2 = y2;
			}
		};

		protected bool isVisible;
		protected bool includeInRenderTree;
		protected long lastRender;

		protected RenderComponent renderComponent;

		protected string tag;
		protected int priority;

		protected uint globalTint;

		protected bool acceptDoubleClick;

		public bool IsClicked {
			get {
				return sandbox.MouseClicked == thisId;
			}
		}

		public bool IsHover {
			get {
				return sandbox.MouseHover == thisId;
			}
		}

		/// <summary>
		/// True when the pointer is over this element and either no element holds a press, or this
		/// element holds it and the pointer is over the region where the press began; if region 2
		/// was pressed and the pointer drags to region 3, this is false.
		/// </summary>
		public bool IsHoverOnly {
			get {
				return IsHover &&
				( sandbox.MouseClicked == 0 ||
				( IsClicked && GetClickedRegion == GetHoverRegion ) );
			}
		}

		public int GetClickedRegion {
			get {
				return sandbox.MouseClickedRegion;
			}
		}

		public int GetHoverRegion {
			get {
				return sandbox.MouseHoverRegion;
			}
		}

		public bool IsVisible => isVisible;

		/// <summary>
		/// Show and Hide read this flag when they are called, so a change made while the element is
		/// visible only affects the next Show or Hide.
		/// </summary>
		public bool IncludeInRenderTree {
			get => includeInRenderTree;
			set => includeInRenderTree = value;
		}

		public long LastRender => lastRender;

		public RenderComponent RenderComponent => renderComponent;

		public string Tag {
			get => tag;
			set => tag = value;
		}

		public int Priority {
			get => priority;
			// A changed priority while visible is applied between a Hide and a Show, so
			// ObjectTrees sees the element leave and re-enter with the new value; an unchanged
			// value does nothing.
			set {
				if ( priority != value ) {
					bool wasVisible = isVisible;

					if ( wasVisible )
						Hide();

					priority = value;

					if ( wasVisible )
						Show();
				}
			}
		}

		public bool AcceptDoubleClick => acceptDoubleClick;

		public GraphicElement( Sandbox sandbox, int id ) : base( sandbox, id ) {
		}

		public override string Inspect() {
			return "GraphicElement";
		}

		/// <summary>
		/// Sets the defaults that preRender and the move, scale and tint helpers expect to find.
		/// lastRender starts at the current process clock, so the first VRender measures elapsed
		/// time from construction.
		/// </summary>
		public void Constructor() {
			base.Constructor();

			isVisible = false;
			includeInRenderTree = true;
			lastRender = process.Clock;
			renderComponent = RenderComponent.RealTime;

			tag = "";
			priority = 0;

			acceptDoubleClick = false;

			SetAttribute( "x-position", 0 );
			SetAttribute( "y-position", 0 );
			SetAttribute( "x-scale", 1.0 );
			SetAttribute( "y-scale", 1.0 );
			SetAttribute( "z-rotate", 0.0 );
			SetAttribute( "tint", 0xFFFFFFFFU );
		}

		public int CompareTo( GraphicElement other ) {
			if ( this == null && other == null ) {
				return 0;
			}
			else if ( this == null ) {
				return -1;
			}
			else if ( other == null ) {
				return 1;
			}

			int thisPriority = this.priority;
			int otherPriority = other.priority;

			if ( thisPriority < otherPriority ) {
				return -1;
			}
			else if ( thisPriority > otherPriority ) {
				return 1;
			}

			return 0;
		}

		/// <summary>
		/// Keeps the colour channels of the current tint and replaces only its alpha; AlphaTo does
		/// the same through an attribute transition over the given duration.
		/// </summary>
		public void Alpha( float alpha ) {
			uint tint = GetAttribute( "tint" ).CastToColor();

			tint = BrivoZo.Sprockets.Color.WithAlpha( tint, alpha );

			SetAttribute( "tint", tint );
		}

		public void AlphaTo( float alpha, int duration ) {
			uint tint = GetAttribute( "tint" ).CastToColor();

			tint = BrivoZo.Sprockets.Color.WithAlpha( tint, alpha );

			SetAttributeTransition( "tint", tint, duration );
		}

		/// <summary>
		/// Walks up the parents until it finds a View; a Widget parent is swapped for its View
		/// before that test. A plain view centres on its visible size and a scroll view on its
		/// document size, using integer halves, so a width of 641 gives x = 320. If no View is
		/// found, it falls back to the AppKit screen, then to the AppletKit window's view, and last
		/// to the Program screen constants.
		/// </summary>
		public void Center() {
			Object parent = GetParent();

			while ( parent != null ) {
				Widget widgetParent = parent as Widget;

				if ( widgetParent != null ) {
					parent = widgetParent.View;
				}

				View viewParent = parent as View;

				if ( viewParent != null ) {
					if ( !viewParent.IsScrollView ) {
						SetAttribute( "x-position", viewParent.ViewWidth / 2 );
						SetAttribute( "y-position", viewParent.ViewHeight / 2 );

						return;
					}
					else {
						SetAttribute( "x-position", viewParent.DocumentWidth / 2 );
						SetAttribute( "y-position", viewParent.DocumentHeight / 2 );

						return;
					}
				}

				parent = parent.GetParent();
			}

			if ( !IsA( LiquidClass.Window ) ) {
				AppKit appKit = process as AppKit;

				if ( appKit != null && appKit.Screen != null )
				{
					BrivoZo.Liquid.Framebuffer screen = appKit.Screen.BackingStore;

					if ( screen != null ) {
						SetAttribute( "x-position", screen.Width / 2 );
						SetAttribute( "y-position", screen.Height / 2 );

						return;
					}
				}

				AppletKit appletKit = process as AppletKit;

				if ( appletKit != null && appletKit.Window != null ) {
					View view = appletKit.Window.View;

					if ( view != null ) {
						if ( !view.IsScrollView ) {
							SetAttribute( "x-position", view.ViewWidth / 2 );
							SetAttribute( "y-position", view.ViewHeight / 2 );

							return;
						}
						else {
							SetAttribute( "x-position", view.DocumentWidth / 2 );
							SetAttribute( "y-position", view.DocumentHeight / 2 );

							return;
						}
					}
				}
			}
			else {
				// Windows are centred on the screen backing store, with the header and menu bar
				// heights added to the screen height before halving.
				AppKit appKit = process as AppKit;

				if ( appKit != null && appKit.Screen != null ) {
					BrivoZo.Liquid.Framebuffer screen = appKit.Screen.BackingStore;

					if ( screen != null ) {
						SetAttribute( "x-position", screen.Width / 2 );
						SetAttribute( "y-position",
							( screen.Height + Program.Header + Program.MenuBarHeight ) / 2 );
						return;
					}
				}
			}

			SetAttribute( "x-position", Program.ScreenWidth / 2 );
			SetAttribute( "y-position", Program.ScreenHeight / 2 + Program.Header + Program.MenuBarHeight );
		}

		public void Hide() {
			if ( isVisible ) {
				isVisible = false;

				if ( includeInRenderTree )
					sandbox.ObjectTrees.Hide( this );
			}
		}

		public void Move( int xPosition, int yPosition ) {
			SetAttribute( "x-position", xPosition );
			SetAttribute( "y-position", yPosition );
		}

		/// <summary>
		/// With enqueue false, the transitions are set directly on the attributes; with true, they
		/// are queued behind earlier transitions. The target is converted to double either way.
		/// </summary>
		public void MoveTo( int xPosition, int yPosition, int duration, bool enqueue = false ) {
			if ( !enqueue ) {
				SetAttributeTransition( "x-position", (double) xPosition, duration );
				SetAttributeTransition( "y-position", (double) yPosition, duration );
			}
			else {
				QueueAttributeTransition( "x-position", (double) xPosition, duration );
				QueueAttributeTransition( "y-position", (double) yPosition, duration );
			}
		}

		/// <summary>
		/// direction is in degrees, with sine moving x and cosine moving y, so 0 moves along +y and
		/// 90 along +x. For direction 90 and step 10, x grows by 10, and y changes only by the
		/// rounding error of cos(π/2).
		/// </summary>
		public void MoveDirection( double direction, double step ) {
			double xPosition = GetAttribute( "x-position" ).CastToDouble();
			double yPosition = GetAttribute( "y-position" ).CastToDouble();

			xPosition += Math.Sin( direction * Math.PI / 180.0 ) * step;
			yPosition += Math.Cos( direction * Math.PI / 180.0 ) * step;

			SetAttribute( "x-position", xPosition );
			SetAttribute( "y-position", yPosition );
		}

		public void MoveRelative( int xStep, int yStep ) {
			double xPosition = GetAttribute( "x-position" ).CastToDouble();
			double yPosition = GetAttribute( "y-position" ).CastToDouble();

			xPosition += xStep;
			yPosition += yStep;

			SetAttribute( "x-position", xPosition );
			SetAttribute( "y-position", yPosition );
		}

		public void Rotate( double rotation ) {
			SetAttribute( "z-rotate", rotation );
		}

		public void RotateTo( double rotation, int duration, bool enqueue = false ) {
			if ( !enqueue ) {
				SetAttributeTransition( "z-rotate", rotation, duration );
			}
			else {
				QueueAttributeTransition( "z-rotate", rotation, duration );
			}
		}

		public void Scale( double scale ) {
			SetAttribute( "x-scale", scale );
			SetAttribute( "y-scale", scale );
		}

		public void Scale( double xScale, double yScale ) {
			SetAttribute( "x-scale", xScale );
			SetAttribute( "y-scale", yScale );
		}

		public void ScaleTo( double scale, int duration, bool enqueue = false ) {
			if ( !enqueue ) {
				SetAttributeTransition( "x-scale", scale, duration );
				SetAttributeTransition( "y-scale", scale, duration );
			}
			else {
				QueueAttributeTransition( "x-scale", scale, duration );
				QueueAttributeTransition( "y-scale", scale, duration );
			}
		}

		public void ScaleTo( double xScale, double yScale, int duration, bool enqueue = false ) {
			if ( !enqueue ) {
				SetAttributeTransition( "x-scale", xScale, duration );
				SetAttributeTransition( "y-scale", yScale, duration );
			}
			else {
				QueueAttributeTransition( "x-scale", xScale, duration );
				QueueAttributeTransition( "y-scale", yScale, duration );
			}
		}

		public void Show() {
			if ( !isVisible ) {
				isVisible = true;

				if ( includeInRenderTree )
					sandbox.ObjectTrees.Show( this );
			}
		}

		public void Tint( uint color ) {
			SetAttribute( "tint", color );
		}

		public void TintTo( uint color, int duration, bool enqueue = false ) {
			if ( !enqueue ) {
				SetAttributeTransition( "tint", color, duration );
			}
			else {
				QueueAttributeTransition( "tint", color, duration );
			}
		}

		/// <summary>
		/// The per-frame render entry point; preRender and postRender always run as a pair, so the
		/// matrix stack and the global tint return to their earlier state for siblings.
		/// </summary>
		public void VRender( LiquidClass liquidClass, Ortho gl ) {
			long time = process.Clock;

			long timePassed = time - lastRender;

			timePassed = timePassed / 1000L;

			lastRender = time;

			preRender( gl );

			// An index of -1 means the class has no script Render function, so the native render
			// override draws instead.
			int functionIndex = sandbox.ClassPool[liquidClass].Render;

			if ( functionIndex != -1 ) {
				// The Ortho is copied into the object pool and its id is placed in VM slot 1 as
				// the argument. After the run, the slot is read back and that pool object is
				// freed. A crash during the script produces an error report instead of being
				// thrown.
				sandbox.ObjectPool.Copy( gl );

				sandbox.VirtualMachine.Poke( 1, gl.ThisId );

				sandbox.VirtualMachine.Run( thisId, functionIndex, 1 );

				int objectid = sandbox.VirtualMachine.Peek( 1 );

				sandbox.ObjectPool.Free( objectid );

				if ( process.PCB.State == ProcessState.Crashed )
					process.CreateErrorReport();
			}
			else {
				render( gl );
			}

			renderChildren( gl );

			postRender( gl );
		}

		public virtual void onMouseMove( Object from, Object to, int x, int y, int region ) {
		}

		public virtual void onMouseDown( Object from, Object to, int region ) {
		}

		public virtual void onMouseUp( Object from, Object to, int region ) {
		}

		public virtual void onClicked( Object from, Object to, int region ) {
		}

		public virtual void onDoubleClicked( Object from, Object to, int region ) {
		}

		public virtual void onMouseWheel( Object from, Object to, int delta ) {
		}

		/// <summary>
		/// parameters holds a decimal integer that Util.Int parses into the region, or into the
		/// wheel delta for mouseWheel; unknown message types go to the base handler.
		/// </summary>
		protected override void messageHandler( Message message ) {
			Object from = message.From;
			Object to = message.To;
			string type = message.Type;
			string parameters = message.Parameters;

			switch ( type ) {
				case "mouseMove":
					int x = Sprockets.Input.MouseXPosition;
					// Subtracting Program.Header puts y in coordinates that begin below the
					// header.
					int y = Sprockets.Input.MouseYPosition - Program.Header;

					onMouseMove( from, to, x, y, Util.Int(parameters) );

					break;

				case "mouseDown":
					onMouseDown( from, to, Util.Int(parameters) );

					break;

				case "mouseUp":
					onMouseUp( from, to, Util.Int(parameters) );

					break;

				case "clicked":
					onClicked( from, to, Util.Int(parameters) );

					break;

				case "doubleClicked":
					onDoubleClicked( from, to, Util.Int(parameters) );

					break;

				case "mouseWheel":
					onMouseWheel( from, to, Util.Int(parameters) );

					break;

				default:
					base.messageHandler( message );

					break;
			}
		}

		/// <summary>
		/// Builds this element's transform on top of the parent's: the current global tint is kept
		/// in a field for postRender, the matrix is pushed and reset, and translate, rotate and
		/// scale are applied in that order, each skipped when it holds its identity value.
		/// </summary>
		protected virtual void preRender( Ortho gl ) {
			int xPosition = GetAttribute( "x-position" ).CastToInt();

			int yPosition = GetAttribute( "y-position" ).CastToInt();

			double xScale = GetAttribute( "x-scale" ).CastToDouble();

			double yScale = GetAttribute( "y-scale" ).CastToDouble();

			double zRotate = GetAttribute( "z-rotate" ).CastToDouble();

			uint tint = GetAttribute( "tint" ).CastToColor();

			if ( sandbox.Compositor.ObjectPoolHoverId == thisId ) {
				// Pulses the tint while the compositor marks this element as hovered: the sine's
				// result is mapped from [-1, 1] onto [0.5, 1.0] of 255, so lum swings between 127
				// and 255. When the sine is 0, lum is 0.75 × 255, truncated to 191.
				byte lum = (byte) ( ( ( Math.Sin( sandbox.Clock / 200L / 1000.0) + 1.0 ) / 2.0 / 2.0 + 0.5 ) * 255.0 );

				tint = gl.MixColors( tint, Sprockets.Color.Cast( lum, lum, lum, 1.0F ) );
			}

			globalTint = gl.GlobalTint;

			gl.PushMatrix();

			gl.Reset();

			// The element's tint is mixed with the inherited global tint, so tints multiply down
			// the tree; postRender restores the saved value.
			gl.GlobalTint = gl.MixColors( tint, globalTint );

			gl.DepthLink( thisId, 0 );

			if ( xPosition != 0 || yPosition != 0 ) {
				gl.Translate( xPosition, yPosition );
			}

			if ( zRotate != 0.0 ) {
				gl.Rotate( zRotate );
			}

			if ( xScale != 1.0 || yScale != 1.0 ) {
				gl.Scale( xScale, yScale );
			}
		}

		protected virtual void render( Ortho gl ) {
		}

		protected virtual void renderChildren( Ortho gl ) {
			sandbox.ObjectTrees.RenderChildren( thisId, gl );
		}

		protected virtual void postRender( Ortho gl ) {
			gl.PopMatrix();

			gl.GlobalTint = globalTint;
		}

		/// <summary>
		/// Hides first so the render tree drops the element, then clears any sandbox hover or click
		/// state still pointing at this id before the base disposal.
		/// </summary>
		protected override void dispose() {
			Hide();

			if ( IsHover )
				sandbox.ClearMouseHover();

			if ( IsClicked )
				sandbox.ClearMouseClicked();

			base.dispose();
		}
	}
}
