using System;

namespace QyLedHelper
{
    class CommonHelper
    {
        public static string GetTimeStamp()
        {
            return ((uint)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds).ToString();
        }
    }
}
