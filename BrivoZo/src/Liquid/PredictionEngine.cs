/*
 * PredictionEngine is a sandbox object constructed from a MachineLearning instance and a
 * Transformer; its constructor runs only the parameterless base Constructor.
 */
using System;
using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
    public class PredictionEngine : Object
    {
        public PredictionEngine(Sandbox sandbox, int id):
            base(sandbox, id)
        {
        }

        public override string Inspect() =>
            "PredictionEngine";

        public void Constructor(MachineLearning machineLearning, Transformer transformer)
        {
            Constructor();
        }

        protected override void shutdown()
        {
            base.shutdown();
        }
    }
}
