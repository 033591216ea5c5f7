/*
 * Declares a sandbox object with two Constructor overloads: one takes a MachineLearning with a
 * file path and separator, the other a MachineLearning with a string sequence, and both just run
 * the parameterless Constructor.
 */
using System;
using System.Collections.Generic;
using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
    /// <summary>
    /// Machine-learning placeholder. Neither constructor stores the path, separator or data given.
    /// </summary>
    public class InputData : Object
    {
        public InputData(Sandbox sandbox, int id):
            base(sandbox, id)
        {
        }

        public override string Inspect() =>
            "InputData";

        /// <summary>
        /// The separator defaults to a comma when omitted, but like the other arguments it is never
        /// read.
        /// </summary>
        public void Constructor(MachineLearning machineLearning, string dataPath, char separatorChar = ',')
        {
            Constructor();
        }

        public void Constructor(MachineLearning machineLearning, IEnumerable<string> data)
        {
            Constructor();
        }

        protected override void shutdown()
        {
            base.shutdown();
        }
    }
}
