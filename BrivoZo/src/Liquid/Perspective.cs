/*
 * Exposes fixed-function OpenGL drawing to scripts for one framebuffer. Each drawing or state call
 * first binds the framebuffer set in Constructor(GLFramebuffer) and then forwards the call to
 * Sprockets.Graphics or its Perspective helper. Double arguments are narrowed to float, and
 * integer enum arguments are cast directly to OpenTK enums. Global tint and texture-mapped state
 * live in Sprockets.Graphics, not in this object.
 */
using System;
using OpenTK.Graphics.OpenGL;
using BrivoZo.Exec;

namespace BrivoZo.Liquid {
	public class Perspective : Object {
		protected BrivoZo.Sprockets.Graphics.GLFramebuffer glFramebuffer;

		public uint GlobalTint {
			get => Sprockets.Graphics.GlobalTint;
			set => Sprockets.Graphics.GlobalTint = value;
		}

		public bool IsTextureMapped => Sprockets.Graphics.Perspective.IsTextureMapped;

		/// <summary>
		/// The render context the GL registrations draw through; it binds this object's framebuffer.
		/// </summary>
		private Exec.GLContext glContext;
		/// <summary>
		/// Created on first access with bind as its callback, then cached, so every later read
		/// returns the same context.
		/// </summary>
		public Exec.GLContext context => glContext ?? (glContext = new Exec.GLContext( this, bind ));

		public Perspective( Sandbox sandbox, int id ) : base( sandbox, id ) {
		}

		public override string Inspect() {
			return "Perspective";
		}

		/// <summary>
		/// Calls the base Constructor first and then stores the framebuffer that every later bind
		/// targets.
		/// </summary>
		public void Constructor( BrivoZo.Sprockets.Graphics.GLFramebuffer glFramebuffer ) {
			Constructor();
			this.glFramebuffer = glFramebuffer;
		}

		private void bind() {
			Sprockets.Graphics.Bind( glFramebuffer );
		}

		private void unbind() {
		}

		public void Begin( PrimitiveType mode ) {
			bind();

			Sprockets.Graphics.Perspective.Begin( mode );

			unbind();
		}

		/// <summary>
		/// A null image raises NullObject and draws nothing. Sync runs before the texture handle is
		/// read, so the image is synced before its handle is bound.
		/// </summary>
		public void BindTexture( Image image ) {
			if ( image == null ) {
				RaiseError( ErrorCode.NullObject, "" );

				return;
			}

			image.Sync();

			bind();

			Sprockets.Graphics.Perspective.BindTexture( image.GLTexture.Handle );

			unbind();
		}

		public void Blend( bool mode ) {
			bind();

			if ( mode )
				Sprockets.Graphics.Blend();
			else
				Sprockets.Graphics.NoBlend();

			unbind();
		}

		/// <summary>
		/// The ints are cast unchanged to BlendingFactor, so callers must pass raw GL enum values;
		/// DepthFunc does the same with DepthFunction.
		/// </summary>
		public void BlendFunc( int sFactor, int dFactor ) {
			bind();

			Sprockets.Graphics.BlendFunc( (BlendingFactor) sFactor, (BlendingFactor) dFactor );

			unbind();
		}

		/// <summary>
		/// Sets the clear colour before clearing, so each call clears with its own colour;
		/// ClearColorBuffer follows the same order.
		/// </summary>
		public void Clear( uint color = 0 ) {
			bind();

			Sprockets.Graphics.ClearColor( color );
			Sprockets.Graphics.Clear();

			unbind();
		}

		public void ClearDepth( float depth ) {
			bind();

			Sprockets.Graphics.ClearDepth( depth );

			unbind();
		}

		public void ClearColorBuffer( uint color = 0 ) {
			bind();

			Sprockets.Graphics.ClearColor( color );
			Sprockets.Graphics.ClearColorBuffer();

			unbind();
		}

		public void ClearDepthBuffer() {
			bind();

			Sprockets.Graphics.ClearDepthBuffer();

			unbind();
		}

		public void ClearStencilBuffer() {
			bind();

			Sprockets.Graphics.ClearStencilBuffer();

			unbind();
		}

		public void Color( uint color ) {
			bind();

			Sprockets.Graphics.Perspective.Color( color );

			unbind();
		}

		public void Color( float r, float g, float b, float a = 1.0F ) {
			bind();

			Sprockets.Graphics.Perspective.Color( r, g, b, a );

			unbind();
		}

		public void DepthFunc( int func ) {
			bind();

			Sprockets.Graphics.DepthFunc( (DepthFunction) func );

			unbind();
		}

		public void DepthTest( bool mode ) {
			bind();

			if ( mode )
				Sprockets.Graphics.DepthTest();
			else
				Sprockets.Graphics.NoDepthTest();

			unbind();
		}

		public void End() {
			bind();

			Sprockets.Graphics.Perspective.End();

			unbind();
		}

		public void LineWidth( float width ) {
			bind();

			Sprockets.Graphics.LineWidth( width );

			unbind();
		}

		public void LoadIdentity() {
			bind();

			Sprockets.Graphics.LoadIdentity();

			unbind();
		}

		/// <summary>
		/// Pure colour arithmetic, so it neither binds the framebuffer nor changes GL state.
		/// </summary>
		public uint MixColors( uint src, uint dst ) {
			return Sprockets.Color.Mix( src, dst );
		}

		public void Normal( double x, double y, double z ) {
			bind();

			Sprockets.Graphics.Perspective.Normal( (float) x, (float) y, (float) z );

			unbind();
		}

		public void PointSize( float size ) {
			bind();

			Sprockets.Graphics.PointSize( size );

			unbind();
		}

		public void PopMatrix() {
			bind();

			Sprockets.Graphics.PopMatrix();

			unbind();
		}

		public void PushMatrix() {
			bind();

			Sprockets.Graphics.PushMatrix();

			unbind();
		}

		public void Reset() {
			bind();

			Sprockets.Graphics.Perspective.Reset();

			unbind();
		}

		public void Rotate( double x, double y, double z ) {
			bind();

			Sprockets.Graphics.Rotate( (float) x, (float) y, (float) z );

			unbind();
		}

		public void Scale( double x, double y, double z ) {
			bind();

			Sprockets.Graphics.Scale( (float) x, (float) y, (float) z );

			unbind();
		}

		public void TexCoord( double u, double v ) {
			bind();

			Sprockets.Graphics.Perspective.TexCoord( (float) u, (float) v );

			unbind();
		}

		public void Translate( double x, double y, double z ) {
			bind();

			Sprockets.Graphics.Translate( (float) x, (float) y, (float) z );

			unbind();
		}

		public void UnbindTexture() {
			bind();

			Sprockets.Graphics.Perspective.UnbindTexture();

			unbind();
		}

		/// <summary>
		/// Once the Perspective helper counts 65536 vertices, the call raises StackOverflow and
		/// adds no vertex.
		/// </summary>
		public void Vertex( double x, double y, double z ) {
			if ( Sprockets.Graphics.Perspective.VertexCount >= 65536) {
				RaiseError( ErrorCode.StackOverflow, "" );

				return;
			}

			bind();

			Sprockets.Graphics.Perspective.Vertex( (float) x, (float) y, (float) z );

			unbind();
		}

		public void View( double fovy, double aspect, double zNear, double zFar ) {
			bind();

			Sprockets.Graphics.Perspective.View( fovy, aspect, zNear, zFar );

			unbind();
		}

		/// <summary>
		/// Drops the framebuffer reference before the base shutdown runs.
		/// </summary>
		protected override void shutdown() {
			glFramebuffer = null;

			base.shutdown();
		}
	}
}
