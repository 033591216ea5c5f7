namespace LiquidCompiler
{
    /// <summary>
    /// Wraps one System.Random instance so repeated calls draw from a single seeded sequence.
    /// </summary>
    public class Random
    {
        private System.Random rnd = new System.Random();

        /// <summary>
        /// Returns a number between 0.0 [inclusive] and 1.0 [exclusive].
        /// </summary>
        public double Sample()
        {
            return this.rnd.NextDouble();
        }

        /// <summary>
        /// Returns random integer between min and max value inclusive. Min and max values can be negative.
        /// </summary>
        /// <param name="min">Beginning of desired random range, can be negative</param>
        /// <param name="max">End of desired random range, can be negative but must be higher than min</param>
        public int Range(int min, int max)
        {
            // Next excludes its upper bound, so max + 1 makes max reachable; for example Range(-2,
            // 2) yields -2 to 2. When max is int.MaxValue, max + 1 overflows.
            return this.rnd.Next(min, max + 1);
        }

        public double Range(double min, double max)
        {
            if (min > max)
            {
                // Reversed bounds are swapped, so Range(5.0, 1.0) behaves like Range(1.0, 5.0).
                Util.Swap(ref min, ref max);
            }

            // The result lies in [min, max); for example min 1 and max 5 map a sample of 0.5 to 3.
            return (this.rnd.NextDouble() * (max - min)) + min;
        }
    }
}
