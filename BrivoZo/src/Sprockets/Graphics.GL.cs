using System;
using System.Collections.Generic;
using OpenTK.Graphics.OpenGL;

namespace BrivoZo.Sprockets
{
	public static partial class Graphics
	{
		/// <summary>
		/// A texture and its pixels: Data holds Width x Height colours 0xAABBGGRR, the top row first,
		/// and is uploaded as RGBA bytes (Update after changing it). Repeat wrap and nearest
		/// filtering unless asked otherwise.
		/// </summary>
		public class GLTexture
		{
			public int Handle;
			public int Width;
			public int Height;
			public int Size => Width * Height;
			public uint[] Data;
			public bool LinearFilter;
			public TextureWrapMode TextureWrapMode;

			public GLTexture(int width, int height)
				: this(width, height, new uint[width * height])
			{
			}

			/// <summary>
			/// The texture keeps data as its Data, it is not copied.
			/// </summary>
			public GLTexture(int width, int height, uint[] data)
				: this(width, height, data, TextureWrapMode.Repeat, false)
			{
			}

			public GLTexture(int width, int height, uint[] data, TextureWrapMode textureWrapMode, bool smooth)
			{
				Width = width;
				Height = height;
				Data = data;
				TextureWrapMode = textureWrapMode;
				LinearFilter = smooth;
				Handle = GL.GenTexture();
				GL.BindTexture(TextureTarget.Texture2D, Handle);
				GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)textureWrapMode);
				GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)textureWrapMode);
				setFilter();
				if (Size == 0)
					GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba8, width, height, 0, PixelFormat.Rgba, PixelType.UnsignedByte, IntPtr.Zero);
				else
					GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba8, width, height, 0, PixelFormat.Rgba, PixelType.UnsignedByte, Data);
				GL.BindTexture(TextureTarget.Texture2D, 0);
			}

			private void setFilter()
			{
				int filter = (int)(LinearFilter ? TextureMinFilter.Linear : TextureMinFilter.Nearest);
				GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, filter);
				GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, filter);
			}

			/// <summary>
			/// Linear (true) or nearest filtering when the texture is scaled.
			/// </summary>
			public void Smooth(bool linearFilter)
			{
				LinearFilter = linearFilter;
				GL.BindTexture(TextureTarget.Texture2D, Handle);
				setFilter();
				GL.BindTexture(TextureTarget.Texture2D, 0);
			}

			/// <summary>
			/// Uploads Data to the texture.
			/// </summary>
			public void Update()
			{
				if (Size == 0)
					return;
				GL.BindTexture(TextureTarget.Texture2D, Handle);
				GL.TexSubImage2D(TextureTarget.Texture2D, 0, 0, 0, Width, Height, PixelFormat.Rgba, PixelType.UnsignedByte, Data);
				GL.BindTexture(TextureTarget.Texture2D, 0);
			}

			public void Free()
			{
				if (Handle != 0)
					GL.DeleteTexture(Handle);
				Handle = 0;
			}
		}

		/// <summary>
		/// An offscreen framebuffer: an RGBA colour texture (ColorTexture) with a 24-bit depth and
		/// 8-bit stencil renderbuffer. linearFilter smooths ColorTexture when drawn scaled.
		/// </summary>
		public class GLFramebuffer
		{
			public int Width;
			public int Height;
			public int ColorTexture;
			internal int Handle;
			private int depthStencil;

			public GLFramebuffer(int width, int height, bool linearFilter)
			{
				Width = width;
				Height = height;
				int filter = (int)(linearFilter ? TextureMinFilter.Linear : TextureMinFilter.Nearest);
				ColorTexture = GL.GenTexture();
				GL.BindTexture(TextureTarget.Texture2D, ColorTexture);
				GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba8, width, height, 0, PixelFormat.Rgba, PixelType.UnsignedByte, IntPtr.Zero);
				GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, filter);
				GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, filter);
				GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
				GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
				GL.BindTexture(TextureTarget.Texture2D, 0);
				depthStencil = GL.GenRenderbuffer();
				GL.BindRenderbuffer(RenderbufferTarget.Renderbuffer, depthStencil);
				GL.RenderbufferStorage(RenderbufferTarget.Renderbuffer, RenderbufferStorage.Depth24Stencil8, width, height);
				GL.BindRenderbuffer(RenderbufferTarget.Renderbuffer, 0);
				Handle = GL.GenFramebuffer();
				GL.BindFramebuffer(FramebufferTarget.Framebuffer, Handle);
				GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, TextureTarget.Texture2D, ColorTexture, 0);
				GL.FramebufferRenderbuffer(FramebufferTarget.Framebuffer, FramebufferAttachment.DepthStencilAttachment, RenderbufferTarget.Renderbuffer, depthStencil);
				var status = GL.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
				if (status != FramebufferErrorCode.FramebufferComplete)
					throw new InvalidOperationException("Framebuffer " + width + "x" + height + ": " + status);
				GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit | ClearBufferMask.StencilBufferBit);
				Rebind();
			}

			public void Free()
			{
				Forget(this);
				if (Handle != 0)
				{
					GL.DeleteFramebuffer(Handle);
					GL.DeleteRenderbuffer(depthStencil);
					GL.DeleteTexture(ColorTexture);
				}
				Handle = 0;
				ColorTexture = 0;
			}
		}

		/// <summary>
		/// A linked vertex and fragment program (GLSL 1.20, fixed-function inputs such as
		/// gl_Vertex, gl_Color and gl_MultiTexCoord0). Sprites drawn with it set its uniforms "time"
		/// (float, seconds) and "resolution" (vec2, the sprite's size) where it declares them; the
		/// texture is on unit 0.
		/// </summary>
		public class GLShader
		{
			internal int Handle;
			// the uniforms' locations, -1 where the program doesn't declare them
			internal int Time, Resolution;

			internal GLShader(string vertexCode, string fragmentCode)
			{
				int vertex = compile(ShaderType.VertexShader, vertexCode);
				int fragment = compile(ShaderType.FragmentShader, fragmentCode);
				Handle = GL.CreateProgram();
				GL.AttachShader(Handle, vertex);
				GL.AttachShader(Handle, fragment);
				GL.LinkProgram(Handle);
				GL.DeleteShader(vertex);
				GL.DeleteShader(fragment);
				GL.GetProgram(Handle, GetProgramParameterName.LinkStatus, out int linked);
				if (linked == 0)
				{
					string log = GL.GetProgramInfoLog(Handle);
					GL.DeleteProgram(Handle);
					throw new InvalidOperationException("Shader link: " + log);
				}
				Time = GL.GetUniformLocation(Handle, "time");
				Resolution = GL.GetUniformLocation(Handle, "resolution");
			}

			private static int compile(ShaderType type, string code)
			{
				int shader = GL.CreateShader(type);
				GL.ShaderSource(shader, code);
				GL.CompileShader(shader);
				GL.GetShader(shader, ShaderParameter.CompileStatus, out int compiled);
				if (compiled == 0)
				{
					string log = GL.GetShaderInfoLog(shader);
					GL.DeleteShader(shader);
					throw new InvalidOperationException(type + ": " + log);
				}
				return shader;
			}

			public void Free()
			{
				if (Handle != 0)
					GL.DeleteProgram(Handle);
				Handle = 0;
			}
		}

		/// <summary>
		/// A cell of a texture: pixel corners X1, Y1 (inclusive) to X2, Y2 (exclusive), and the same
		/// corners as texture coordinates. Texture stays null until the tile is added.
		/// </summary>
		public class GLTile
		{
			public float TX1;
			public float TY1;
			public float TX2;
			public float TY2;
			public int X1;
			public int Y1;
			public int X2;
			public int Y2;
			public GLTexture Texture;
		}

		/// <summary>
		/// Tiles cut from a texture it does not own (the tile set's image does): TileWidth x
		/// TileHeight cells drawn at PixelWidth x PixelHeight.
		/// </summary>
		public class GLTileSet
		{
			public GLTexture Texture;
			public int TileWidth;
			public int TileHeight;
			public int PixelWidth;
			public int PixelHeight;
			public GLTile[] Tiles;

			public GLTileSet(GLTexture texture, int tileWidth, int tileHeight, int pixelWidth, int pixelHeight, int maxTileCount)
			{
				Texture = texture;
				TileWidth = tileWidth;
				TileHeight = tileHeight;
				PixelWidth = pixelWidth;
				PixelHeight = pixelHeight;
				Tiles = new GLTile[maxTileCount];
				for (int i = 0; i < maxTileCount; i++)
					Tiles[i] = new GLTile();
			}

			public void AddTile(int index, int x1, int y1, int x2, int y2)
			{
				GLTile tile = Tiles[index];
				tile.X1 = x1;
				tile.Y1 = y1;
				tile.X2 = x2;
				tile.Y2 = y2;
				tile.TX1 = x1 / (float)Texture.Width;
				tile.TY1 = y1 / (float)Texture.Height;
				tile.TX2 = x2 / (float)Texture.Width;
				tile.TY2 = y2 / (float)Texture.Height;
				tile.Texture = Texture;
			}

			public void Free()
			{
				Tiles = null;
				Texture = null;
			}
		}

		/// <summary>
		/// A rasterized glyph, in pixels as FreeType gives them: Bearing is the bitmap's left edge and
		/// top edge from the pen position on the baseline (y up), Size the bitmap's width and height,
		/// Advance the pen step. Texture holds the bitmap alone (white, coverage in alpha).
		/// </summary>
		public class GLCharacter
		{
			public GLTexture Texture;
			public System.Drawing.Point Bearing;
			public System.Drawing.Point Size;
			public int Advance;
		}

		/// <summary>
		/// A font at one pixel size: its glyphs by character code, and all of them packed in one
		/// texture, Tiles[code] being each glyph's cell there.
		/// </summary>
		public class GLFont
		{
			public Dictionary<int, GLCharacter> Characters;
			public string FontName;
			public int FontSize;
			public GLTexture Texture;
			public GLTile[] Tiles;

			public void Free()
			{
				foreach (GLCharacter character in Characters.Values)
					character.Texture.Free();
				Texture.Free();
			}
		}
	}
}
