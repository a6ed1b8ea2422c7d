using UnityEngine;

namespace RTL
{
    /// <summary>
    /// The font settings ConvertWordWrap copies into the style it measures with.
    /// </summary>
    public class UnityFontInfo
    {
        public int FontSize { get; set; }
        public FontStyle FontStyle { get; set; }
        public Font Font { get; set; }
    }
}
