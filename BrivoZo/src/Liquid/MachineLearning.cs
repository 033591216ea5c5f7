/*
 * Serves as the argument that the InputData, Estimator and PredictionEngine constructors accept,
 * though none of them keep it, and Inspect always reports a fixed name.
 */
using System;
using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
    /// <summary>
    /// Machine-learning placeholder with only base construction and shutdown.
    /// </summary>
    public class MachineLearning : Object
    {
        public MachineLearning(Sandbox sandbox, int id)
            : base(sandbox, id)
        {
        }

        public override string Inspect() =>
            "MachineLearning";

        public void Constructor()
        {
            base.Constructor();
        }

        protected override void shutdown()
        {
            base.shutdown();
        }
    }
}
