/*
 * Records drawing calls as flat float arrays and replays them later. Begin sets the primitive type
 * and the run's start vertex, Vertex appends ten floats to the plain or the textured list
 * depending on whether a texture is bound, and End turns the run into a DrawInstruction or adds it
 * to the previous one. Compile snapshots both lists into data1 and data2, and DrawList draws each
 * nested chunk and then the compiled snapshot through Perspective.DrawList. When plainVertices
 * nears STACK_LIMIT, nest moves everything recorded so far into the nested lists so recording can
 * go on. Images bound while recording hold a pool reference until Clear or shutdown.
 */
using System.Collections.Generic;
using OpenTK.Graphics.OpenGL;
using BrivoZo.Exec;
using static BrivoZo.Sprockets.Graphics.Perspective;

namespace BrivoZo.Liquid
{
    /// <summary>
    /// Batches vertices for drawing. Each vertex takes 10 floats: x, y, z, w (always 1), r, g, b,
    /// a, u, v. Untextured vertices go to plainVertices and textured ones to texturedVertices.
    /// Draw instructions record runs of vertices that share a primitive type and a texture
    /// handle.
    /// </summary>
    public class DisplayList3D : Object
    {
        /// <summary>
        /// A limit in floats, so 655360 / 10 = 65536 vertices. Only the count of plainVertices is
        /// checked against it.
        /// </summary>
        private const int STACK_LIMIT = 655360;

        /// <summary>
        /// Primitive type set by Begin; End compares it with the last instruction and stores it in
        /// new ones.
        /// </summary>
        protected PrimitiveType mode;

        /// <summary>
        /// Current color, copied into every vertex added until Color changes it; Constructor and
        /// Clear reset it to opaque white.
        /// </summary>
        protected float r;
        protected float g;
        protected float b;

        protected float a;

        /// <summary>
        /// Texture coordinate copied only into textured vertices; plain vertices store 0, 0 in
        /// these slots.
        /// </summary>
        protected float u;
        protected float v;

        /// <summary>
        /// index is the vertex where the current run starts, set by Begin; count is the number of
        /// vertices added since the last End, and only End resets it.
        /// </summary>
        protected int index;
        protected int count;

        /// <summary>
        /// Together with handle, decides which list Vertex writes to and is part of the key End
        /// uses to merge runs.
        /// </summary>
        protected bool isTextureMapped;

        protected int handle;

        protected List<float> plainVertices;
        protected List<float> texturedVertices;

        protected List<DrawInstruction> drawInstructions;

        /// <summary>
        /// Snapshots made by Compile; Clear and nest set them back to null, so DrawList skips the
        /// current run until Compile runs again.
        /// </summary>
        protected float[] data1;
        protected float[] data2;

        /// <summary>
        /// Parallel lists with one entry per nest call; entry i of each belongs to the same chunk.
        /// </summary>
        protected List<List<DrawInstruction>> nestedDrawInstructions;
        protected List<float[]> nestedData1;
        protected List<float[]> nestedData2;

        protected Image image;

        /// <summary>
        /// Each distinct bound image appears once here, with one pool reference taken by addImage.
        /// </summary>
        protected List<Image> images;

        /// <summary>
        /// The render context the GL registrations draw through; what is drawn through it is recorded.
        /// </summary>
        private GLContext glContext;
        /// <summary>
        /// Created on first access and then reused.
        /// </summary>
        public GLContext context => glContext ?? (glContext = new GLContext(this));

        public DisplayList3D(Sandbox sandbox, int id) : base(sandbox, id) { }

        public override string Inspect()
        {
            return "DisplayList3D";
        }

        public void Constructor()
        {
            base.Constructor();

            r = 1f;
            g = 1f;
            b = 1f;

            a = 1f;

            u = 0f;
            v = 0f;

            index = 0;
            count = 0;

            isTextureMapped = false;

            handle = 0;

            plainVertices = new List<float>();
            texturedVertices = new List<float>();

            drawInstructions = new List<DrawInstruction>();

            data1 = null;
            data2 = null;

            nestedDrawInstructions = new List<List<DrawInstruction>>();
            nestedData1 = new List<float[]>();
            nestedData2 = new List<float[]>();

            image = null;
            images = new List<Image>();
        }


        /// <summary>
        /// End runs first so the vertices of the open run are counted in an instruction before that
        /// instruction moves into the nested lists. After the move index is 0 and count is 0, so
        /// the rest of the open run is recorded from the start of the emptied lists and closed by
        /// the caller's own End. Textured vertices move too, although only the plain count triggers
        /// nest.
        /// </summary>
        private void nest()
        {
            End();

            List<DrawInstruction> tmpDrawInstructions = drawInstructions.Clone<DrawInstruction>();
            float[] tmpData1 = plainVertices.ToArray();
            float[] tmpData2 = texturedVertices.ToArray();

            nestedDrawInstructions.Add(tmpDrawInstructions);
            nestedData1.Add(tmpData1);
            nestedData2.Add(tmpData2);

            plainVertices.Clear();
            texturedVertices.Clear();

            drawInstructions.Clear();

            index = 0;

            data1 = null;
            data2 = null;
        }

        private void clearImages()
        {
            // Frees the one pool reference that addImage took for each image.
            foreach (Image image in images) sandbox.ObjectPool.Free(image);
            images.Clear();
        }

        /// <summary>
        /// The Contains check keeps it to one reference per image, so binding the same image again
        /// takes no extra reference and clearImages frees it exactly once.
        /// </summary>
        private void addImage(Image image)
        {
            if (!images.Contains(image))
            {
                sandbox.ObjectPool.Copy(image);
                images.Add(image);
            }
        }

        private void addPosColor(float x, float y, float z)
        {
            plainVertices.Add(x);
            plainVertices.Add(y);
            plainVertices.Add(z);
            plainVertices.Add(1f);

            plainVertices.Add(r);
            plainVertices.Add(g);
            plainVertices.Add(b);
            plainVertices.Add(a);

            // Zero texture coordinates keep plain vertices in the same ten-float layout as
            // textured ones.
            plainVertices.Add(0f);
            plainVertices.Add(0f);
        }

        private void addPosColorTexCoord(float x, float y, float z, float u, float v)
        {
            texturedVertices.Add(x);
            texturedVertices.Add(y);
            texturedVertices.Add(z);
            texturedVertices.Add(1f);

            texturedVertices.Add(r);
            texturedVertices.Add(g);
            texturedVertices.Add(b);
            texturedVertices.Add(a);

            texturedVertices.Add(u);
            texturedVertices.Add(v);
        }

        /// <summary>
        /// Only the color is reset; texture coordinates, the bound texture flag and handle, mode,
        /// index and count keep their values. All held images are freed, including one still bound.
        /// </summary>
        public void Clear()
        {
            r = 1f;
            g = 1f;
            b = 1f;

            a = 1f;

            plainVertices.Clear();
            texturedVertices.Clear();

            drawInstructions.Clear();

            data1 = null;
            data2 = null;

            nestedDrawInstructions.Clear();
            nestedData1.Clear();
            nestedData2.Clear();

            clearImages();
        }

        public void Begin(PrimitiveType mode)
        {
            this.mode = mode;
            // A vertex index, not a float index: 30 floats in plainVertices gives index 3. It is
            // taken from the list the vertices go to.
            index = (isTextureMapped ? texturedVertices.Count : plainVertices.Count) / 10;
        }

        /// <summary>
        /// The check runs before the add: at 65535 plain vertices (655350 floats), 655350 + 10
        /// reaches 655360, so nest runs before the 65536th vertex is stored.
        /// </summary>
        public void Vertex(float x, float y, float z)
        {
            if (plainVertices.Count + 10 >= STACK_LIMIT)
            {
                nest();
            }

            if (!isTextureMapped) addPosColor(x, y, z);
            else addPosColorTexCoord(x, y, z, u, v);

            count++;
        }

        /// <summary>
        /// Bytes are read from low to high as red, green, blue and alpha. For 0x80FF0000 red and
        /// green are 0, blue is 255 giving 1, and alpha is 128 giving about 0.502.
        /// </summary>
        public void Color(uint color)
        {
            uint red = color & 0xff;
            uint green = (color >> 8) & 0xff;
            uint blue = (color >> 16) & 0xff;
            uint alpha = color >> 24;

            r = red / 255f;
            g = green / 255f;
            b = blue / 255f;

            a = alpha / 255f;
        }

        /// <summary>
        /// Each channel is clamped to 0..1 and truncated to a step of 1/255, matching the values
        /// Color(uint) can produce: 0.5 gives 127.5, cast to 127, then 127 / 255 = about 0.498.
        /// </summary>
        public void Color(float r, float g, float b, float a = 1f)
        {
            this.r = (uint)(Util.Clamp(r, 0f, 1f) * 255f) / 255f;
            this.g = (uint)(Util.Clamp(g, 0f, 1f) * 255f) / 255f;
            this.b = (uint)(Util.Clamp(b, 0f, 1f) * 255f) / 255f;

            this.a = (uint)(Util.Clamp(a, 0f, 1f) * 255f) / 255f;
        }

        public void TexCoord(float u, float v)
        {
            // Kept until the next TexCoord call, so it applies to every following textured vertex.
            this.u = u;
            this.v = v;
        }

        public void BindTexture(Image image)
        {
            this.image = image;

            // Sync runs before GLTexture.Handle is read, and the handle becomes part of the
            // instructions End records.
            image.Sync();

            isTextureMapped = true;
            handle = image.GLTexture.Handle;

            addImage(image);
        }

        /// <summary>
        /// The image stays in images, keeping its pool reference, until Clear or shutdown.
        /// </summary>
        public void UnbindTexture()
        {
            image = null;

            isTextureMapped = false;
            handle = 0;
        }

        /// <summary>
        /// A run is merged when the last instruction has the same primitive type, texture flag and
        /// handle; its vertex count is added and the earlier start index kept. Two untextured
        /// triangle runs of three vertices give one instruction with Index 0 and Count 6. The local
        /// count is the instruction count; this.count is the run's vertex count.
        /// </summary>
        public void End()
        {
            int count = drawInstructions.Count;

            if (count > 0 && drawInstructions[count - 1].PrimitiveType == mode && drawInstructions[count - 1].IsTextureMapped == isTextureMapped && drawInstructions[count - 1].Handle == handle)
            {
                drawInstructions[count - 1].Count += this.count;
            }
            else
            {
                drawInstructions.Add(new DrawInstruction
                {
                    PrimitiveType = mode,
                    Index = index,
                    Count = this.count,
                    IsTextureMapped = isTextureMapped,
                    Handle = handle
                });
            }

            this.count = 0;
        }

        /// <summary>
        /// A command draws through the context, which comes back to this list's own methods, so its
        /// drawing is recorded now and drawn with the list.
        /// </summary>
        public void AddCommand(System.Action command)
        {
            command();
        }

        /// <summary>
        /// Vertices added after this call are not drawn until Compile runs again; nested chunks
        /// already hold their own arrays.
        /// </summary>
        public void Compile()
        {
            data1 = plainVertices.ToArray();
            data2 = texturedVertices.ToArray();
        }

        public void DrawList()
        {
            // Nested chunks are drawn in the order nest created them, before the current compiled
            // data.
            for (int i = 0; i < nestedDrawInstructions.Count; i++)
            {
                float[] tmpData1 = nestedData1[i];
                float[] tmpData2 = nestedData2[i];

                List<DrawInstruction> tmpDrawInstructions = nestedDrawInstructions[i];

                // Arrays made by nest come from ToArray and are not null, so in practice this
                // skips chunks with no instructions.
                if (tmpData1 != null && tmpData2 != null && tmpDrawInstructions.Count > 0) BrivoZo.Sprockets.Graphics.Perspective.DrawList(tmpData1, tmpData2, tmpDrawInstructions);
            }

            if (data1 != null && data2 != null && drawInstructions.Count > 0) BrivoZo.Sprockets.Graphics.Perspective.DrawList(data1, data2, drawInstructions);
        }

        /// <summary>
        /// Releases every image kept by addImage, the bound image included, before the base shutdown.
        /// </summary>
        protected override void shutdown()
        {
            image = null;

            clearImages();

            base.shutdown();

            // The lists are released only after base.shutdown has run.
            plainVertices = null;
            texturedVertices = null;

            drawInstructions = null;

            data1 = null;
            data2 = null;

            nestedDrawInstructions = null;
            nestedData1 = null;
            nestedData2 = null;

            images = null;
        }
    }
}
