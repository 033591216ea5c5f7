/*
 * Loads a GPU shader program from media files for the Ortho Put and Stamp overloads that take a
 * Shader. Both constructors resolve each path through the process's FileManager, keep the resolved
 * paths and source text, and ask Graphics.Ortho to build the GLShader. A failure raises
 * FileNotFound or Denied and leaves GLShader null. dispose frees the GL program and shutdown drops
 * the reference.
 */
using System.IO;

using BrivoZo.Sprockets;
using static BrivoZo.Sprockets.Graphics;

namespace BrivoZo.Liquid
{
    public class Shader : Object
    {
        /// <summary>
        /// Stays null until LoadShader succeeds.
        /// </summary>
        protected GLShader glShader;

        protected string vertexPath;
        protected string fragmentPath;

        protected string vertexCode;
        protected string fragmentCode;

        public GLShader GLShader
        {
            get
            {
                return glShader;
            }
        }

        public string VertexPath
        {
            get
            {
                return vertexPath;
            }
        }

        public string FragmentPath
        {
            get
            {
                return fragmentPath;
            }
        }

        public string VertexCode
        {
            get
            {
                return vertexCode;
            }
        }

        public string FragmentCode
        {
            get
            {
                return fragmentCode;
            }
        }

        /// <summary>
        /// The render context the GL registrations lock drawing through.
        /// </summary>
        private Exec.GLContext glContext;
        public Exec.GLContext context => glContext ?? (glContext = new Exec.GLContext( this ));

        public Shader( Exec.Sandbox sandbox, int id ) : base( sandbox, id ) { }

        public override string Inspect()
        {
            return "Shader";
        }

		public void Constructor( string fragmentPath )
		{
			Constructor();

			string foundFragmentPath = process.FileManager.FindMedia( fragmentPath );

            // An empty result from FindMedia means not found; the error carries only the file
            // name, and nothing else is set.
            if ( foundFragmentPath == "" )
            {
                RaiseError( ErrorCode.FileNotFound, Path.GetFileName( fragmentPath ) );
                return;
            }

            // Empty vertex path and code mark a shader built from a fragment file alone.
            vertexPath = "";
            this.fragmentPath = foundFragmentPath;

            vertexCode = "";
            try
            {
                fragmentCode = File.ReadAllText( foundFragmentPath );

                glShader = Graphics.Ortho.LoadShader( foundFragmentPath );
            }
            catch
            {
                RaiseError( ErrorCode.Denied, "" );
            }
        }

        public void Constructor( string vertexPath, string fragmentPath )
        {
            Constructor();

            // The vertex file is resolved first; if it is missing, the fragment path is never
            // looked up.
            string foundVertexPath = process.FileManager.FindMedia( vertexPath );

            if ( foundVertexPath == "" )
            {
                RaiseError( ErrorCode.FileNotFound, Path.GetFileName( vertexPath ) );
                return;
            }

            string foundFragmentPath = process.FileManager.FindMedia( fragmentPath );

            if ( foundFragmentPath == "" )
            {
                RaiseError( ErrorCode.FileNotFound, Path.GetFileName( fragmentPath ) );
                return;
            }

            this.vertexPath = foundVertexPath;
            this.fragmentPath = foundFragmentPath;

            try
            {
                vertexCode = File.ReadAllText( foundVertexPath );
                fragmentCode = File.ReadAllText( foundFragmentPath );

                glShader = Graphics.Ortho.LoadShader( foundVertexPath, foundFragmentPath );
            }
            catch
            {
                RaiseError( ErrorCode.Denied, "" );
            }
        }

        protected override void dispose()
        {
            // Frees the GL program only if loading succeeded.
            if ( glShader != null )
                glShader.Free();

            base.dispose();
        }

        protected override void shutdown()
        {
            glShader = null;

            base.shutdown();
        }
    }
}
