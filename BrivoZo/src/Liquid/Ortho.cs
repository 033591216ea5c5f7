/*
 * Wraps a framebuffer as a drawing surface. Most methods bind this surface's GLFramebuffer through
 * Graphics.Bind and then forward to the global Graphics or Graphics.Ortho routines, so each call
 * draws into this surface's target. The surface also holds the ink, tile set and font. The tile
 * set and font are pool copies kept until they are replaced, disposed or shut down, and Tile,
 * Tiles, CenterTile and Print draw with them. Ink is pushed into the global Graphics state when it
 * is set, while GlobalTint and DepthValue are global values read and written directly.
 */
using OpenTK.Graphics.OpenGL;

using BrivoZo.Sprockets;
using static BrivoZo.Sprockets.Graphics;

namespace BrivoZo.Liquid
{
    public class Ortho : Object
    {
        protected GLFramebuffer glFramebuffer;

        /// <summary>
        /// The last ink set; the global Graphics.Ink changes only through the Ink setter.
        /// </summary>
        protected uint ink;

        protected TileSet tileSet;
        protected Font font;

        public GLFramebuffer GLFramebuffer
        {
            get
            {
                return glFramebuffer;
            }
        }

        public uint Ink
        {
            get
            {
                return ink;
            }
            set
            {
                // The value is kept here and copied into the global ink while this surface is
                // bound.
                ink = value;

                bind();
                Graphics.Ink = value;
                unbind();
            }
        }

        /// <summary>
        /// Not per surface: this reads and writes Graphics.GlobalTint directly, so a change affects
        /// every surface.
        /// </summary>
        public uint GlobalTint
        {
            get
            {
                return Graphics.GlobalTint;
            }
            set
            {
                Graphics.GlobalTint = value;
            }
        }

        /// <summary>
        /// Also global: this passes through to Graphics.Ortho.DepthValue.
        /// </summary>
        public int DepthValue
        {
            get
            {
                return Graphics.Ortho.DepthValue;
            }
            set
            {
                Graphics.Ortho.DepthValue = value;
            }
        }

        public TileSet TileSet
        {
            get
            {
                return tileSet;
            }
        }

        public Font Font
        {
            get
            {
                return font;
            }
        }

        /// <summary>
        /// The render context the GL registrations draw through; it binds this surface's target.
        /// </summary>
        private Exec.GLContext glContext;
        /// <summary>
        /// Created on first access and reused afterwards; it is given this surface and its bind
        /// method.
        /// </summary>
        public Exec.GLContext context => glContext ?? (glContext = new Exec.GLContext( this, bind ));

        public Ortho( Exec.Sandbox sandbox, int id ) : base( sandbox, id ) {}

        public override string Inspect()
        {
            return "Ortho";
        }

        public void Constructor( GLFramebuffer glFramebuffer )
        {
            Constructor();

            this.glFramebuffer = glFramebuffer;

            // Set on the field and not through Ink, so nothing reaches the global Graphics state
            // until Ink is assigned.
            ink = 0xFFFFFFFF;            

            // Defaults to the Icons tile set and the Code font at size 15, so Tile and Print work
            // without setup; Menu.Render swaps in its own font and tile set.
            TileSet tileSet = sandbox.GetResourceTileSet( "Icons" );
            SetTileSet( tileSet );

            Font font = sandbox.GetResourceFont( "Code", 15, FontFamily.Style.Regular );
            SetFont( font );
        }

        private void bind()
        {
            // Each wrapper calls this before forwarding, so the global call draws into this
            // surface's framebuffer.
            Graphics.Bind( glFramebuffer );
        }

        private void unbind()
        {
        }

        public void BezierCurve( int x0, int y0, int x1, int y1, int x2, int y2, int x3, int y3 )
        {
            bind();
            Graphics.Ortho.BezierCurve( x0, y0, x1, y1, x2, y2, x3, y3 );
            unbind();
        }

        public void Blend( bool mode )
        {
            bind();
            // True turns blending on and false turns it off, both while this surface is bound.
            if ( mode )
                Graphics.Blend();
            else
                Graphics.NoBlend();
            unbind();
        }

        public void BlendFunc( int sFactor, int dFactor )
        {
            bind();
            // The ints are cast straight to OpenTK's BlendingFactor, so callers must pass GL
            // blend-factor values.
            Graphics.BlendFunc( (BlendingFactor)sFactor, (BlendingFactor)dFactor );
            unbind();
        }

        /// <summary>
        /// The source and destination framebuffers are given explicitly; this surface is bound
        /// first, as in the other wrappers.
        /// </summary>
        public void BlitFramebuffer( GLFramebuffer sourceFramebuffer, GLFramebuffer destFramebuffer, int dx, int dy, int dw, int dh, bool allBuffers = true )
        {
            bind();
            Graphics.Ortho.BlitFramebuffer( sourceFramebuffer, destFramebuffer, dx, dy, dw, dh, allBuffers );
            unbind();
        }

        public void BlitFramebufferAlt( GLFramebuffer sourceFramebuffer, GLFramebuffer destFramebuffer, int dx, int dy, int dw, int dh )
        {
            bind();
            Graphics.Ortho.BlitFramebufferAlt( sourceFramebuffer, destFramebuffer, dx, dy, dw, dh );
            unbind();
        }

        public void BlitFramebuffer( GLFramebuffer sourceFramebuffer, int x1, int y1, int x2, int y2, GLFramebuffer destFramebuffer, int dx, int dy, int dw, int dh, bool allBuffers = true )
        {
            bind();
            Graphics.Ortho.BlitFramebuffer( sourceFramebuffer, x1, y1, x2, y2, destFramebuffer, dx, dy, dw, dh, allBuffers );
            unbind();
        }

        public void BlitFramebufferAlt( GLFramebuffer sourceFramebuffer, int x1, int y1, int x2, int y2, GLFramebuffer destFramebuffer, int dx, int dy, int dw, int dh )
        {
            bind();
            Graphics.Ortho.BlitFramebufferAlt( sourceFramebuffer, x1, y1, x2, y2, destFramebuffer, dx, dy, dw, dh );
            unbind();
        }

        public void Circle( int cx, int cy, int radius )
        {
            bind();
            Graphics.Ortho.Circle( cx, cy, radius );
            unbind();
        }

        public void CircleFill( int cx, int cy, int radius )
        {
            bind();
            Graphics.Ortho.CircleFill( cx, cy, radius );
            unbind();
        }

        public void ClipBegin( int x1, int y1, int x2, int y2, uint color, int id, int node = 0 )
        {
            bind();
            Graphics.Ortho.ClipBegin( x1, y1, x2, y2, color, id, node );
            unbind();
        }

        public void ClipEnd()
        {
            bind();
            Graphics.Ortho.ClipEnd();
            unbind();
        }

        /// <summary>
        /// Sets the clear colour, which defaults to 0, and then clears; ClearColorBuffer below
        /// clears only the colour buffer with the same colour step.
        /// </summary>
        public void Clear( uint color = 0 )
        {
            bind();
            Graphics.ClearColor( color );
            Graphics.Clear();
            unbind();
        }

        public void ClearDepth( float depth )
        {
            bind();
            Graphics.ClearDepth( depth );
            unbind();
        }

        public void ClearColorBuffer( uint color = 0 )
        {
            bind();
            Graphics.ClearColor( color );
            Graphics.ClearColorBuffer();
            unbind();
        }

        public void ClearDepthBuffer()
        {
            bind();
            Graphics.ClearDepthBuffer();
            unbind();
        }

        public void ClearStencilBuffer()
        {
            bind();
            Graphics.ClearStencilBuffer();
            unbind();
        }

        public void DepthLink( int id, int region = 0 )
        {
            bind();
            Graphics.Ortho.DepthLink( id, region );
            unbind();
        }

        public void DepthRegion( int region = 0 )
        {
            bind();
            Graphics.Ortho.DepthRegion( region );
            unbind();
        }

        /// <summary>
        /// This toggles depth testing without binding this surface first.
        /// </summary>
        public void DepthTest( bool depthTest )
        {
            if ( depthTest )
                Graphics.DepthTest();
            else
                Graphics.NoDepthTest();
        }

        public void Ellipse( int cx, int cy, int xRadius, int yRadius )
        {
            bind();
            Graphics.Ortho.Ellipse( cx, cy, xRadius, yRadius );
            unbind();
        }

        public void EllipseFill( int cx, int cy, int xRadius, int yRadius )
        {
            bind();
            Graphics.Ortho.EllipseFill( cx, cy, xRadius, yRadius );
            unbind();
        }

        public void Frame( int x1, int y1, int x2, int y2, uint color, int depth )
        {
            bind();
            Graphics.Ortho.Frame( x1, y1, x2, y2, color, depth );
            unbind();
        }

        public void GhostRectangle( int x1, int y1, int x2, int y2 )
        {
            bind();
            Graphics.Ortho.GhostRectangle( x1, y1, x2, y2 );
            unbind();
        }

        public void Line( int x1, int y1, int x2, int y2 )
        {
            bind();
            Graphics.Ortho.Line( x1, y1, x2, y2 );
            unbind();
        }

        public void LineWidth( float width )
        {
            bind();
            Graphics.LineWidth( width );
            unbind();
        }

        public void LoadIdentity()
        {
            bind();
            Graphics.LoadIdentity();
            unbind();
        }

        /// <summary>
        /// Pure colour arithmetic through Color.Mix, with no binding or drawing.
        /// </summary>
        public uint MixColors( uint src, uint dst )
        {
            return Color.Mix( src, dst );
        }

        /// <summary>
        /// Draws a single point through Graphics.Ortho.Point.
        /// </summary>
        public void Plot( int x, int y )
        {
            bind();
            Graphics.Ortho.Point( x, y );
            unbind();
        }

        public void PointSize( float size )
        {
            bind();
            Graphics.PointSize( size );
            unbind();
        }

        public void PopMatrix()
        {
            bind();
            Graphics.PopMatrix();
            unbind();
        }

        public void PushMatrix()
        {
            bind();
            Graphics.PushMatrix();
            unbind();
        }

        public void Rectangle( int x1, int y1, int x2, int y2 )
        {
            bind();
            Graphics.Ortho.Rectangle( x1, y1, x2, y2 );
            unbind();
        }

        public void RectangleFill( int x1, int y1, int x2, int y2 )
        {
            bind();
            Graphics.Ortho.RectangleFill( x1, y1, x2, y2 );
            unbind();
        }

        public void Reset()
        {
            bind();
            Graphics.Ortho.Reset();
            unbind();
        }

        /// <summary>
        /// The angle is narrowed from double to float for Graphics.Rotate.
        /// </summary>
        public void Rotate( double r )
        {
            bind();
            Graphics.Rotate( (float)r );
            unbind();
        }

        public void RoundedRectangle( int x1, int y1, int x2, int y2, int radius )
        {
            bind();
            Graphics.Ortho.RoundedRectangle( x1, y1, x2, y2, radius );
            unbind();
        }

        public void RoundedRectangleFill( int x1, int y1, int x2, int y2, int radius )
        {
            bind();
            Graphics.Ortho.RoundedRectangleFill( x1, y1, x2, y2, radius );
            unbind();
        }

        /// <summary>
        /// Scales x and y by the same factor and keeps z at 1.
        /// </summary>
        public void Scale( double s )
        {
            bind();
            Graphics.Scale( (float)s, (float)s, 1.0f );
            unbind();
        }

        public void Scale( double x, double y )
        {
            bind();
            Graphics.Scale( (float)x, (float)y, 1.0f );
            unbind();
        }

        /// <summary>
        /// Corners may come in either order and are swapped into ascending order first. For
        /// example, (10, 40, 5, 20) becomes x 5..10 and y 20..40, giving a width of 5 and a height
        /// of 20 for Graphics.Scissor.
        /// </summary>
        public void Scissor( int x1, int y1, int x2, int y2 )
        {
            if ( x1 > x2 )
                Util.Swap( ref x1, ref x2 );
            if ( y1 > y2 )
                Util.Swap( ref y1, ref y2 );
            int width = x2 - x1;
            int height = y2 - y1;

            bind();
            Graphics.Scissor( x1, y1, width, height );
            unbind();
        }

        public void Translate( int x, int y )
        {
            bind();
            Graphics.Translate( x, y, 0 );
            unbind();
        }

        public void Triangle( int x1, int y1, int x2, int y2, int x3, int y3 )
        {
            bind();
            Graphics.Ortho.Triangle( x1, y1, x2, y2, x3, y3 );
            unbind();
        }

        public void TriangleFill( int x1, int y1, int x2, int y2, int x3, int y3 )
        {
            bind();
            Graphics.Ortho.TriangleFill( x1, y1, x2, y2, x3, y3 );
            unbind();
        }

        public void View( int width, int height )
        {
            bind();
            Graphics.Ortho.View( width, height );
            unbind();
        }

        /// <summary>
        /// The two locals land in the ty1 and ty2 slots of Sprite, so flip swaps the vertical
        /// texture range: false gives 0 to 1 and true gives 1 to 0, matching the overloads below
        /// that swap ty1 and ty2.
        /// </summary>
        public void Put( int x, int y, int handle, int width, int height, bool flip, bool isCentered )
        {
            float tx1 = flip == false ? 0.0f : 1.0f;
            float tx2 = flip == false ? 1.0f : 0.0f;

            bind();
            Graphics.Ortho.Sprite( x, y, handle, width, height, 0.0f, tx1, 1.0f, tx2, isCentered );
            unbind();
        }

        public void Put( Shader shader, int x, int y, int handle, int width, int height, bool flip, bool isCentered )
        {
            float tx1 = flip == false ? 0.0f : 1.0f;
            float tx2 = flip == false ? 1.0f : 0.0f;

            bind();
            Graphics.Ortho.Sprite( shader.GLShader, x, y, handle, width, height, 0.0f, tx1, 1.0f, tx2, isCentered );
            unbind();
        }

        /// <summary>
        /// Flip swaps only ty1 and ty2, so 0.25..0.75 becomes 0.75..0.25, while the tx values pass
        /// through unchanged.
        /// </summary>
        public void Put( int x, int y, int handle, int width, int height, float tx1, float ty1, float tx2, float ty2, bool flip, bool isCentered )
        {
            if ( flip )
                Util.Swap( ref ty1, ref ty2 );

            bind();
            Graphics.Ortho.Sprite( x, y, handle, width, height, tx1, ty1, tx2, ty2, isCentered );
            unbind();
        }

        public void Put( Shader shader, int x, int y, int handle, int width, int height, float tx1, float ty1, float tx2, float ty2, bool flip, bool isCentered )
        {
            if ( flip )
                Util.Swap( ref ty1, ref ty2 );

            bind();
            Graphics.Ortho.Sprite( shader.GLShader, x, y, handle, width, height, tx1, ty1, tx2, ty2, isCentered );
            unbind();
        }

        /// <summary>
        /// A null image raises NullObject and draws nothing; otherwise image.Sync() runs before its
        /// GLTexture is read, as in every Stamp overload.
        /// </summary>
        public void Stamp( int x, int y, Image image, bool isCentered = false )
        {
            if ( image == null )
            {
                RaiseError( ErrorCode.NullObject, "" );
                return;
            }

            image.Sync();

            bind();
            Graphics.Ortho.Sprite( x, y, image.GLTexture, isCentered );
            unbind();
        }

        public void Stamp( int x, int y, Image image, int w, int h, bool isCentered = false )
        {
            if ( image == null )
            {
                RaiseError( ErrorCode.NullObject, "" );
                return;
            }

            image.Sync();

            bind();
            Graphics.Ortho.Sprite( x, y, image.GLTexture, w, h, isCentered );
            unbind();
        }

        public void Stamp( int x, int y, Image image, float tx1, float ty1, float tx2, float ty2, bool isCentered = false )
        {
            if ( image == null )
            {
                RaiseError( ErrorCode.NullObject, "" );
                return;
            }

            image.Sync();

            bind();            
            Graphics.Ortho.Sprite( x, y, image.GLTexture, tx1, ty1, tx2, ty2, isCentered );
            unbind();
        }

        /// <summary>
        /// This overload passes the texture handle with the explicit size, not the texture object.
        /// </summary>
        public void Stamp( int x, int y, Image image, int w, int h, float tx1, float ty1, float tx2, float ty2, bool isCentered = false )
        {
            if ( image == null )
            {
                RaiseError( ErrorCode.NullObject, "" );
                return;
            }

            image.Sync();

            bind();
            Graphics.Ortho.Sprite( x, y, image.GLTexture.Handle, w, h, tx1, ty1, tx2, ty2, isCentered );
            unbind();
        }

        public void Stamp( Shader shader, int x, int y, Image image, bool isCentered = false )
        {
            if ( image == null )
            {
                RaiseError( ErrorCode.NullObject, "" );
                return;
            }

            image.Sync();

            bind();
            Graphics.Ortho.Sprite( shader.GLShader, x, y, image.GLTexture, isCentered );
            unbind();
        }

        public void Stamp( Shader shader, int x, int y, Image image, int w, int h, bool isCentered = false )
        {
            if ( image == null )
            {
                RaiseError( ErrorCode.NullObject, "" );
                return;
            }

            image.Sync();

            bind();
            Graphics.Ortho.Sprite( shader.GLShader, x, y, image.GLTexture, w, h, isCentered );
            unbind();
        }

        /// <summary>
        /// With no w and h given, the image's own Width and Height size the sprite.
        /// </summary>
        public void Stamp( Shader shader, int x, int y, Image image, float tx1, float ty1, float tx2, float ty2, bool isCentered = false )
        {
            if ( image == null )
            {
                RaiseError( ErrorCode.NullObject, "" );
                return;
            }

            image.Sync();

            bind();
            Graphics.Ortho.Sprite( shader.GLShader, x, y, image.GLTexture.Handle, image.Width, image.Height, tx1, ty1, tx2, ty2, isCentered );
            unbind();
        }

        public void Stamp( Shader shader, int x, int y, Image image, int w, int h, float tx1, float ty1, float tx2, float ty2, bool isCentered = false )
        {
            if ( image == null )
            {
                RaiseError( ErrorCode.NullObject, "" );
                return;
            }

            image.Sync();

            bind();
            Graphics.Ortho.Sprite( shader.GLShader, x, y, image.GLTexture.Handle, w, h, tx1, ty1, tx2, ty2, isCentered );
            unbind();
        }

        /// <summary>
        /// A null argument raises NullObject and keeps the current tile set; passing the tile set
        /// already held does nothing.
        /// </summary>
        public void SetTileSet( TileSet tileSet )
        {
            if ( tileSet == null )
            {
                RaiseError( ErrorCode.NullObject, "" );
                return;
            }

            // On a change, this stops listening for the old set's dispose, frees the surface's old
            // pool copy, takes a new pool copy and subscribes to dispose so that eventHandler can
            // drop it.
            if ( this.tileSet != tileSet )
            {
                if ( this.tileSet != null )
                    UnsubscribeEvent( this.tileSet, "dispose" );

                sandbox.ObjectPool.Free( this.tileSet );
                this.tileSet = null;
                this.tileSet = sandbox.ObjectPool.Copy( tileSet ) as TileSet;
                SubscribeEvent( tileSet, "dispose" );
            }
        }

        public void CenterTile( int x, int y, int tile )
        {
            if ( tileSet == null )
            {
                RaiseError( ErrorCode.NullObject, "" );
                return;
            }

            // Offsets by half a tile so the tile is centred on the point; a 16x16 tile at (100,
            // 50) is drawn at (92, 42).
            x -= tileSet.PixelWidth / 2;
            y -= tileSet.PixelHeight / 2;

            Tile( x, y, tile );
        }

        public void Tile( int x, int y, int tile )
        {
            if ( tileSet == null )
            {
                RaiseError( ErrorCode.NullObject, "" );
                return;
            }

            // The tile index goes straight to Graphics.Ortho.Tile after the tile set's image is
            // synced.
            tileSet.Image.Sync();

            bind();
            Graphics.Ortho.Tile( x, y, tileSet.GLTileSet, tile );
            unbind();
        }

        public void Tiles( int x, int y, string text )
        {
            if ( tileSet == null )
            {
                RaiseError( ErrorCode.NullObject, "" );
                return;
            }

            tileSet.Image.Sync();

            bind();

            // Each character is mapped through LookupChar, and the resulting index is stored as a
            // char code. For example, a text whose letters map to 3 and 7 becomes a two-char
            // string with codes 3 and 7, and all the tiles are drawn in one call.
            string tileCodes = "";
            foreach ( char c in text )
            {
                int tileIndex = tileSet.LookupChar( c );
                tileCodes += ( (char)tileIndex ).ToString();
            }
            Graphics.Ortho.Tiles( x, y, tileSet.GLTileSet, tileCodes );
            unbind();
        }

        /// <summary>
        /// Follows the same rules as SetTileSet: null raises NullObject, the same font does
        /// nothing, and a new font replaces the pool copy and its dispose subscription.
        /// </summary>
        public void SetFont( Font font )
        {
            if ( font == null )
            {
                RaiseError( ErrorCode.NullObject, "" );
                return;
            }

            if ( this.font != font )
            {
                if ( this.font != null )
                    UnsubscribeEvent( this.font, "dispose" );

                sandbox.ObjectPool.Free( this.font );
                this.font = null;
                this.font = sandbox.ObjectPool.Copy( font ) as Font;
                SubscribeEvent( font, "dispose" );
            }
        }

        public void Print( int x, int y, string text, HorizontalAlignment hAlign = HorizontalAlignment.Left, VerticalAlignment vAlign = VerticalAlignment.Top )
        {
            if ( font == null )
            {
                RaiseError( ErrorCode.NullObject, "" );
                return;
            }

            // Empty text returns before the font is measured or anything is bound.
            if ( text.Length == 0 )
                return;

            int width = font.GetWidth( text );
            int height = font.GetHeight();
            // Alignment moves the origin by the measured size. With a width of 80 and a font
            // height of 18, Center with Center shifts x by 40 and y by 9, and Right with Bottom
            // shifts them by 80 and 18.
            switch ( hAlign )
            {
                case HorizontalAlignment.Left:
                    break;
                case HorizontalAlignment.Center:
                    x -= width / 2;
                    break;
                case HorizontalAlignment.Right:
                    x -= width;
                    break;
            }
            switch ( vAlign )
            {
                case VerticalAlignment.Top:
                    break;
                case VerticalAlignment.Center:
                    y -= height / 2;
                    break;
                case VerticalAlignment.Bottom:
                    y -= height;
                    break;
            }

            bind();
            Graphics.Ortho.Text( x, y, font.GLFont, text );
            unbind();
        }

        /// <summary>
        /// When a held tile set or font is disposed, its field is cleared, so later Tile, Tiles,
        /// CenterTile or Print calls raise NullObject instead of drawing with it.
        /// </summary>
        protected override void eventHandler( Event evt )
        {
            base.eventHandler( evt );

            Object from = evt.From;
            string type = evt.Type;
            string data = evt.Parameters;

            switch ( type )
            {
                case "dispose":
                    {
                        if ( from == this.tileSet )
                        {
                            this.tileSet = null;
                        }
                        else if ( from == this.font )
                        {
                            this.font = null;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Frees the pool copies of the tile set and font before base teardown.
        /// </summary>
        protected override void shutdown()
        {
            glFramebuffer = null;

            sandbox.ObjectPool.Free( tileSet );
            tileSet = null;
            sandbox.ObjectPool.Free( font );
            font = null;

            base.shutdown();
        }
    }
}
