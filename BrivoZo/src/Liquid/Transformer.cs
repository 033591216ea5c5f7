/*
 * Transformer is a sandbox object constructed from InputData and an Estimator; its constructor
 * runs only the parameterless base Constructor.
 */
using System;
using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
    public class Transformer : Object
    {
        public Transformer(Sandbox sandbox, int id):
            base(sandbox, id)
        {
        }

        public override string Inspect() =>
            "Transformer";

        public void Constructor(InputData inputData, Estimator estimator)
        {
            Constructor();
        }

        protected override void shutdown()
        {
            base.shutdown();
        }
    }
}
