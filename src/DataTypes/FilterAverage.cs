/*
 * Moving average over the last values given: each new value replaces the oldest one once the
 * window is full, and until then the mean is taken over the values given so far.
 */
namespace DataTypes
{
    public class FilterAverage
    {
        private double[] values;
        private int count;
        private int next;

        public FilterAverage(int size)
        {
            values = new double[size];
        }

        public double GetNewAverage(double value)
        {
            values[next] = value;
            next = (next + 1) % values.Length;
            if (count < values.Length)
                count++;

            double sum = 0;
            for (int i = 0; i < count; i++)
                sum += values[i];
            return sum / count;
        }
    }
}
