/*
 * Top-level play list: a millisecond-timestamp id and its time windows, serialized as the payload
 * of the header frame.
 */
using System.Collections.Generic;

namespace QyLedHelper
{
    public class PlayList
    {
        string id { get; set; }
        public List<MaterialList> MaterialLists { get; set; }
        public PlayList()
        {
            id = CommonHelper.GetTimeStamp();
            MaterialLists = new List<MaterialList>();
        }
        public string ToHeaderString()
        {
            var str = "";
            foreach (var item in MaterialLists)
            {
                str += item.ToHeaderString();
                str += ",";
            }
            // Drops the trailing comma. With no lists, Remove gets index -1 and throws;
            // QyLed.SendPlayList returns MATERIALLIST_EMPTY before reaching this.
            str = str.Remove(str.Length - 1, 1);
            return id + "," + str;
        }
    }
}
