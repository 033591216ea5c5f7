/*
 * Configures a ProjectKit variant named Trainer with templates enabled and a shader-drawn
 * wallpaper. Its projects are ".model" files in the user models folder, labelled Model and Models.
 */
using BrivoZo.Exec;
using BrivoZo.Sprockets;
using OpenTK;

namespace BrivoZo.Liquid
{
    public class Trainer : ProjectKit
    {
        public Trainer(BrivoZo.Exec.Sandbox sandbox, int id) : base(sandbox, id)
        {
        }

        public override string Inspect()
        {
            return "Trainer";
        }

        public void Constructor(string arguments)
        {
            // Set before the base Constructor so the value is already in place while base
            // construction runs.
            hasTemplates = true;

            base.Constructor(arguments);
        }

        public void Constructor(string path, string arguments)
        {
            hasTemplates = true;

            base.Constructor(path, arguments);
        }

        protected override void setLiquidClass()
        {
            name = "Trainer";
        }

        protected override void initProjectTerms()
        {
            projectPath = Program.LiquidUserModelsPath;
            projectExtension = ".model";
            projectTerm = "Model";
            projectTerms = "Models";
        }

        protected override void initBackground()
        {
            // The shader is needed only for the Background call. Its reference is freed
            // afterwards, so this class keeps none.
            var shader = sandbox.ObjectFactory.NewShader(Program.AssetsPath + @"Wallpaper\Trainer.fs", thisId);

            Background(shader);

            sandbox.ObjectPool.Free(shader);
            shader = null;
        }

        protected override void shutdown()
        {
            base.shutdown();
        }
    }
}
