namespace BotManagerDotNetAgent.Models
{
    /// <summary>
    /// Block type enum
    /// </summary>
    public enum BlockType
    {
        /// <summary>
        /// Deny access
        /// </summary>
        Deny = 0,
        
        /// <summary>
        /// Captcha challenge
        /// </summary>
        Captcha = 1,
        
        /// <summary>
        /// Browser challenge
        /// </summary>
        BrowserChallenge = 2,

        /// <summary>
        /// No block
        /// </summary>
        None = 3
    }
}
