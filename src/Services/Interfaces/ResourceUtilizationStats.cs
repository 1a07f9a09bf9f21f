/*
 * Holds a snapshot of how many operations are running, per category and overall, next to their
 * configured limits, and derives an overall utilization percentage from the global in-use count
 * against the concurrent-operation maximum.
 */
namespace BrameRix.Services.Interfaces;

public class ResourceUtilizationStats
{
    public int MaxConcurrentOperations { get; set; }
    public int GlobalResourcesInUse { get; set; }
    public int CpuOperationsActive { get; set; }
    public int IoOperationsActive { get; set; }
    public int DatabaseOperationsActive { get; set; }
    public int CpuLimit { get; set; }
    public int IoLimit { get; set; }
    public int DatabaseLimit { get; set; }
    
    /// <summary>
    /// The cast to double keeps the division from truncating, and a maximum of zero or less yields
    /// 0 instead of dividing by zero; for example, 3 in use of 8 gives 3 / 8 * 100 = 37.5.
    /// </summary>
    public double GlobalUtilizationPercent => 
        MaxConcurrentOperations > 0 ? (double)GlobalResourcesInUse / MaxConcurrentOperations * 100 : 0;
    
    public override string ToString()
    {
        return $"ResourceManager Stats: {GlobalResourcesInUse}/{MaxConcurrentOperations} used ({GlobalUtilizationPercent:F1}%), " +
               $"Active: CPU={CpuOperationsActive}, I/O={IoOperationsActive}, DB={DatabaseOperationsActive}, " +
               $"Limits: CPU={CpuLimit}, I/O={IoLimit}, DB={DatabaseLimit}";
    }
}
