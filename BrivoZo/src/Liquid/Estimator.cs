/*
 * Estimator is a sandbox object whose constructor accepts a MachineLearning instance and column
 * names and then runs only the parameterless base Constructor; shutdown defers to the base.
 */
using System;
using BrivoZo.Exec;
using BrivoZo.Sprockets;

namespace BrivoZo.Liquid
{
    public class Estimator : Object
    {
        public Estimator(Sandbox sandbox, int id):
            base(sandbox, id)
        {
        }

        public override string Inspect() =>
            "Estimator";

        public void Constructor(MachineLearning machineLearning, string outputColumnName, string inputColumnName, string labelColumnName = "Labels", string featureColumnName = "Features")
        {
            Constructor();
        }

        protected override void shutdown()
        {
            base.shutdown();
        }
    }
}
