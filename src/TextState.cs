namespace RTL
{
    /// <summary>
    /// What a piece of text is made of, as Common.GenerateTextState finds it.
    /// </summary>
    public class TextState
    {
        public bool HasRTLCharacter { get; set; }
        public bool IsPunctuation { get; set; }
        public bool IsWhiteSpace { get; set; }
        public bool IsLTRTextOnly { get; set; }
        public bool IsEngMath { get; set; }
        public bool IsLTRNumber { get; set; }
    }
}
