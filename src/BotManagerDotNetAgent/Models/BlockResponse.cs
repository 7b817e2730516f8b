using System.Collections.Generic;

namespace BotManagerDotNetAgent.Models
{
    /// <summary>
    /// Response object for blocked requests that indicates an action should be taken.
    /// </summary>
    public class BlockResponse
    {
        /// <summary>
        /// Leaves WhitelistCodes null. The other constructors always set it to a non-null list.
        /// </summary>
        public BlockResponse()
        {
        }

        /// <summary>
        /// Basic constructor without detection data
        /// </summary>
        public BlockResponse(int code, int blockType, string message, List<int?> whitelistCodes = null)
        {
            Code = code;
            BlockType = blockType;
            Message = message;
            // A null argument becomes an empty list, so readers can enumerate the list without a
            // null check.
            WhitelistCodes = whitelistCodes ?? new List<int?>();
        }

        /// <summary>
        /// Full constructor with all properties
        /// </summary>
        public BlockResponse(int code, int blockType, string message, int detectionType, int secondVerifyType, List<int?> whitelistCodes = null)
        {
            Code = code;
            BlockType = blockType;
            Message = message;
            DetectionType = detectionType;
            SecondVerifyType = secondVerifyType;
            WhitelistCodes = whitelistCodes ?? new List<int?>();
        }

        /// <summary>
        /// Status code
        /// </summary>
        public int Code { get; set; }
        
        /// <summary>
        /// Type of block (Deny, Captcha, BrowserChallenge, None)
        /// </summary>
        public int BlockType { get; set; }
        
        /// <summary>
        /// Description of why the request was blocked
        /// </summary>
        public string Message { get; set; }
        
        /// <summary>
        /// Type of detection that caused the block
        /// </summary>
        public int DetectionType { get; set; }
        
        /// <summary>
        /// Level of secondary verification required
        /// </summary>
        public int SecondVerifyType { get; set; }
        
        /// <summary>
        /// List of whitelist rule codes that matched (if any)
        /// </summary>
        public List<int?> WhitelistCodes { get; set; }
        
        /// <summary>
        /// Action type to take
        /// </summary>
        public int? ActionType { get; set; }
        
        /// <summary>
        /// URL for the challenge or captcha screen if applicable
        /// </summary>
        public string ScreenUrl { get; set; }
    }

    /// <summary>
    /// Extension methods for BlockType enum
    /// </summary>
    public static class BlockTypeExtensions
    {
        /// <summary>
        /// URLs for different block types
        /// </summary>
        private static readonly Dictionary<BlockType, string> Urls = new Dictionary<BlockType, string>
        {
            { BlockType.Deny, "/deny/index.html" },
            { BlockType.Captcha, "/captcha/index.html" },
            { BlockType.BrowserChallenge, "/challenge/index.html" },
            { BlockType.None, null }
        };

        /// <summary>
        /// Gets the URL for a block type
        /// </summary>
        public static string GetUrl(this BlockType blockType)
        {
            // BlockType.None is mapped to null on purpose. Enum values missing from Urls also give
            // null rather than throwing.
            string url;
            return Urls.TryGetValue(blockType, out url) ? url : null;
        }

        /// <summary>
        /// Converts a second verify type (integer) to BlockType (enum)
        /// </summary>
        public static BlockType FromSecondVerifyType(int secondVerifyType)
        {
            // The input numbering does not match the enum: 1 gives BrowserChallenge (2) and 2
            // gives Captcha (1). Any other value, including negatives, falls back to Deny, the
            // strictest outcome.
            switch (secondVerifyType)
            {
                case 0: return BlockType.Deny;
                case 1: return BlockType.BrowserChallenge;
                case 2: return BlockType.Captcha;
                default: return BlockType.Deny;
            }
        }
    }

    /// <summary>
    /// Response object for DetectResult method that contains all necessary information
    /// for building an HTTP response.
    /// </summary>
    public class DetectResultResponse
    {
        /// <summary>
        /// Leaves WhitelistCodes null. Only the full constructor replaces null with an empty list.
        /// </summary>
        public DetectResultResponse()
        {
        }

        /// <summary>
        /// Constructor with all properties
        /// </summary>
        public DetectResultResponse(int code, int blockType, string message, List<int?> whitelistCodes = null,
            string sessionId = null, string loginId = null, string redirectUrl = null,
            string originalUrl = null, string bypassKey = null)
        {
            // All values are stored as given except WhitelistCodes. The optional strings stay null
            // when omitted.
            Code = code;
            BlockType = blockType;
            Message = message;
            WhitelistCodes = whitelistCodes ?? new List<int?>();
            SessionId = sessionId;
            LoginId = loginId;
            RedirectUrl = redirectUrl;
            OriginalUrl = originalUrl;
            BypassKey = bypassKey;
        }

        /// <summary>
        /// Status code
        /// </summary>
        public int Code { get; set; }

        /// <summary>
        /// Type of block (Deny, Captcha, BrowserChallenge, None)
        /// </summary>
        public int BlockType { get; set; }

        /// <summary>
        /// Description of why the request was blocked
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// List of whitelist rule codes that matched (if any)
        /// </summary>
        public List<int?> WhitelistCodes { get; set; }

        /// <summary>
        /// Session ID
        /// </summary>
        public string SessionId { get; set; }

        /// <summary>
        /// Login ID
        /// </summary>
        public string LoginId { get; set; }

        /// <summary>
        /// Redirect URL
        /// </summary>
        public string RedirectUrl { get; set; }

        /// <summary>
        /// Original request URL
        /// </summary>
        public string OriginalUrl { get; set; }

        /// <summary>
        /// Bypass key
        /// </summary>
        public string BypassKey { get; set; }
    }
}
