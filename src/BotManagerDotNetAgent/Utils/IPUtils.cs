using BotManagerDotNetAgent.Domain;
using System;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;

namespace BotManagerDotNetAgent.Utils
{
    public static class IPUtils
    {
        private static readonly TraceSource Logger = BotManager.Logger;

        /// <summary>
        /// Checked in this order; only the first element of the first header that has a usable
        /// value is used.
        /// </summary>
        private static readonly string[] HeadersToCheck = new[]
        {
            "X-Forwarded-For",
            "Proxy-Client-IP",
            "WL-Proxy-Client-IP",
            "HTTP_CLIENT_IP",
            "HTTP_X_FORWARDED_FOR"
        };

        /// <summary>
        /// As soon as a source yields a value, FilterToIPv4's result is returned, even when the
        /// filter rejects it. A client seen only as IPv6 therefore gives null instead of falling
        /// through to later sources. An empty string means no source yielded anything or an
        /// exception occurred.
        /// </summary>
        public static string GetClientIp(object request)
        {
            try
            {
                if (request == null)
                    return "";

                var requestType = request.GetType();

                // 1. ASP.NET 传统 HttpRequest.UserHostAddress (an HttpListenerRequest's is the server's own address)
                var userHostAddressProp = request is System.Net.HttpListenerRequest ? null : requestType.GetProperty("UserHostAddress");
                if (userHostAddressProp != null)
                {
                    string userHostAddress = userHostAddressProp.GetValue(request, null)?.ToString();
                    if (!string.IsNullOrEmpty(userHostAddress) && !IsUnknown(userHostAddress))
                    {
                        return FilterToIPv4(userHostAddress);
                    }
                }
                
                // headers from the request's Headers property, only where the request has no remote address of its own
                var headersProp = requestType.GetProperty("RemoteEndPoint") == null && requestType.GetMethod("GetRemoteAddr") == null
                    ? requestType.GetProperty("Headers") : null;
                if (headersProp != null)
                {
                    var headersObj = headersProp.GetValue(request, null);
                    if (headersObj != null)
                    {
                        var headersType = headersObj.GetType();

                        // a dictionary of string arrays has a "TryGetValue" method
                        var tryGetValueMethod = headersType.GetMethod("TryGetValue");
                        // A NameValueCollection has no TryGetValue and is skipped here. So is any
                        // collection whose values are not string arrays, because the as-cast below
                        // then gives null.
                        if (tryGetValueMethod != null)
                        {
                            foreach (var header in HeadersToCheck)
                            {
                                // After Invoke, args[1] holds the out parameter's value.
                                object[] args = new object[] { header, null };
                                bool gotIt = (bool)tryGetValueMethod.Invoke(headersObj, args);
                                string[] valueArr = args[1] as string[];
                                if (gotIt && valueArr != null && valueArr.Length > 0)
                                {
                                    var val = valueArr[0];
                                    if (!string.IsNullOrEmpty(val) && !IsUnknown(val))
                                    {
                                        return FilterToIPv4(val);
                                    }
                                }
                            }
                        }

                    }
                }
                // 2. RemoteEndPoint.Address (e.g. HttpListenerRequest)
                var remoteEndPointProp = requestType.GetProperty("RemoteEndPoint");
                if (remoteEndPointProp != null)
                {
                    var remoteEndPointObj = remoteEndPointProp.GetValue(request, null);
                    if (remoteEndPointObj != null)
                    {
                        var addressProp = remoteEndPointObj.GetType().GetProperty("Address");
                        if (addressProp != null)
                        {
                            var ipObj = addressProp.GetValue(remoteEndPointObj, null);
                            string realAddr = ipObj != null ? ipObj.ToString() : null;
                            if (!string.IsNullOrEmpty(realAddr) && !IsUnknown(realAddr))
                            {
                                return FilterToIPv4(realAddr);
                            }
                        }
                    }
                }


                // 3. GetRemoteAddr method
                var getRemoteAddrMethod = requestType.GetMethod("GetRemoteAddr");
                if (getRemoteAddrMethod != null)
                {
                    var remoteAddr = getRemoteAddrMethod.Invoke(request, null)?.ToString();
                    if (!string.IsNullOrEmpty(remoteAddr) && !IsUnknown(remoteAddr))
                    {
                        return FilterToIPv4(remoteAddr);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.TraceEvent(TraceEventType.Error, 0, $"[IPUtils] Failed to get client IP: {ex.Message}");
            }

            return "";
        }

        public static string FilterToIPv4(string fullIp)
        {
            string ip = RemovePortFromIp(fullIp);
            if (string.IsNullOrEmpty(ip))
                return null;

    
            if (ip == "::1" || ip == "[::1]")
            {
                return "127.0.0.1";
            }

            if (ip.Contains(","))
            {
                var ipList = ip.Split(',').Select(p => p.Trim()).ToArray();
                foreach (var ipItem in ipList)
                {
                    var ipv4 = FilterToIPv4(ipItem);
                    if (ipv4 != null)
                        return ipv4;
                }
            }

            if (!ip.Contains(":"))
            {
                
                if (!IsValidIPv4(ip))
                    return null;

                return ip;
            }
            
            // A multi-colon string ending in a colon, such as fe80::, has nothing after its last
            // colon, so the whole string is tested instead and fails.
            int lastColon = ip.LastIndexOf(':');
            if (lastColon == -1 || ip.Length <= lastColon + 1)
            {
                if (!IsValidIPv4(ip))
                    return null;

                return ip;
            }

            string possibleIPv4 = ip.Substring(lastColon + 1);
            if (IsValidIPv4(possibleIPv4))
            {
                return possibleIPv4;
            }

            // Anything still containing a colon cannot match the dotted-quad pattern, so remaining
            // IPv6 forms end here as null.
            if (!IsValidIPv4(ip))
                return null;

            return ip;
        }

        public static bool IsValidIPv4(string ip)
        {
            if (string.IsNullOrEmpty(ip))
                return false;

            var pattern = @"^(\d{1,3}\.){3}\d{1,3}$";
            if (!Regex.IsMatch(ip, pattern))
                return false;

            return ip.Split('.').All(segment =>
            {
                return int.TryParse(segment, out int num) && num >= 0 && num <= 255;
            });
        }

        private static string RemovePortFromIp(string ip)
        {
            if (string.IsNullOrEmpty(ip))
                return null;

            if (ip.StartsWith("[") && ip.Contains("]:"))
            {
                int closeBraceIndex = ip.LastIndexOf("]:")+1;
                return ip.Substring(1, closeBraceIndex - 2);
            }

            if (ip.Count(c => c == ':') > 1)
                return ip;

            int lastColonIndex = ip.LastIndexOf(':');
            if (lastColonIndex > 0)
            {
                return ip.Substring(0, lastColonIndex);
            }

            return ip;
        }

        /// <summary>
        /// Treats empty values and the literal unknown, in any letter case, as absent.
        /// </summary>
        private static bool IsUnknown(string ip)
        {
            return string.IsNullOrEmpty(ip) || ip.Equals("unknown", StringComparison.OrdinalIgnoreCase);
        }
    }
}
