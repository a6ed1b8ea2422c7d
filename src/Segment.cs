namespace RTL
{
    /// <summary>
    /// A piece of the input: a sentence or delimiter from BreakSentencesByDelimiter, or a word
    /// or space run from GenerateSegments. A delimiter has a null State.
    /// </summary>
    public class Segment
    {
        public enum SegmentType
        {
            Sentence,
            Delimiter,
            Word,
            Space
        }

        public string Content { get; set; }
        public SegmentType Type { get; set; }
        public TextState State { get; set; }

        /// <summary>
        /// True when the content has an RTL letter, or digits that numberFormat converts: Latin
        /// digits under Arabic or Farsi, Eastern digits under English.
        /// </summary>
        public bool HasAnyRTLCharOrNumber(NumberFormat numberFormat)
        {
            foreach (var ch in Content)
            {
                if (Common.IsAnyRTL(ch))
                {
                    return true;
                }

                if (!Common.IsAnyDigit(ch))
                {
                    continue;
                }

                bool isLatinDigit = ch >= '0' && ch <= '9';

                if (isLatinDigit && (numberFormat == NumberFormat.Arabic || numberFormat == NumberFormat.Farsi))
                {
                    return true;
                }

                if (!isLatinDigit && numberFormat == NumberFormat.English)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
