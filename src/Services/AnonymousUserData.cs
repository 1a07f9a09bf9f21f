namespace BrameRix.Services
{
    /// <summary>
    /// Static fallback data for Anonymous user when Anonymous user lookup fails.
    /// This ensures audit trails and foreign key constraints are maintained
    /// even if the Anonymous user becomes unavailable.
    /// </summary>
    public static class AnonymousUserData
    {
        /// <summary>
        /// Anonymous user ID - used as fallback when the Anonymous user is unavailable.
        /// </summary>
        public static readonly long Id = 0;
        
        /// <summary>
        /// Anonymous user username
        /// </summary>
        public static readonly string UserName = "Anonymous";
        
        /// <summary>
        /// Anonymous user full name
        /// </summary>
        public static readonly string Name = "Anonymous User";
        
        /// <summary>
        /// Anonymous user email
        /// </summary>
        public static readonly string Email = "anonymous@system.local";
    }
}
