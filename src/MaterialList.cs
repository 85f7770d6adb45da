/*
 * A time-of-day window and the materials played in it. Its header string is the window as
 * HH:mm-HH:mm, then a dot, then each material's header joined directly.
 */
using System;
using System.Collections.Generic;

namespace QyLedHelper
{
    /// <summary>
    /// 时间段
    /// </summary>
    public class MaterialList
    {
        public DateTime beginTime { get; set; }
        public DateTime overTime { get; set; }
        public List<PlayMaterial> playMaterials { get; set; }
        public MaterialList()
        {
            playMaterials = new List<PlayMaterial>();
        }
        public string ToHeaderString()
        {
            var str = "";
            foreach (var item in playMaterials)
            {
                str += item.ToHeaderString();
            }
            // Example: 08:00 to 18:00 with two materials gives "08:00-18:00." followed by both
            // headers, which are separated by the ';' each one ends with. Only hours and minutes
            // are used.
            return beginTime.ToString("HH:mm") + "-" + overTime.ToString("HH:mm") + "." + str;
        }
        public override string ToString()
        {
            return beginTime.ToString("HH:mm") + "-" + overTime.ToString("HH:mm");
        }
    }
}
