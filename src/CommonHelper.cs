/*
 * GetTimeStamp gives the current UTC time as whole milliseconds since the Unix epoch, as a decimal
 * string.
 */
using System;

namespace QyLedHelper
{
    class CommonHelper
    {
        public static string GetTimeStamp()
        {
            return ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds).ToString();
        }
    }
}
