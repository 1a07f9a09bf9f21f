/*
 * Plain holder of total, used and free memory figures as public doubles.
 */
namespace BrameRix.Helpers
{
    /// <summary>
    /// Metrics calc
    /// </summary>
    public class MemoryMetrics
    {
        public double Total;
        public double Used;
        public double Free; 

        public MemoryMetrics()
        { }
    }
}
