/*
 * Holds one license cap: ten export items under a standard license.
 */
namespace BrameRix.Helpers
{
    public static class LicenseLimits    
    {       
        public const int StandardLicenseExportItems = 10;              
    }  
}
