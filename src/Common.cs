using System.Globalization;

namespace RTL
{
    /// <summary>
    /// Character tests and lookups shared by RTLService and Segment.
    /// </summary>
    public static class Common
    {
        /// <summary>
        /// Letters that never join the next letter: the alef forms, dal, thal, reh, zain, jeh, waw
        /// and their kin in ConvertArabic's switch, hamza, and the lam-alef glyphs. The harakat
        /// count too, so CheckExceptions looks through them to the letter behind.
        /// </summary>
        const string RTLSeparatedChars = "اﺍأﺃٲإﺇٳآﺁدډذرړزژوؤءﭐﮂﮄﮆﮈﮌںﮞﮤەےﮮۓﮰﯗۆﯙﯛﯞﯠۉﯢﯨﯪﯬﯮﯰﯲﯴﴽﱝ\uEBA4ﻵﻶﻷﻸﻹﻺﻻﻼ";

        /// <summary>
        /// Each paired sign followed by its mirror.
        /// </summary>
        const string BlockSigns = "()[]{}<>«»﴾﴿";

        /// <summary>
        /// Latin, Arabic-Indic and Extended Arabic-Indic digits.
        /// </summary>
        public static bool IsAnyDigit(char ch)
        {
            return (ch >= '0' && ch <= '9') || (ch >= '\u0660' && ch <= '\u0669') || (ch >= '\u06F0' && ch <= '\u06F9');
        }

        public static bool IsHebrew(char ch)
        {
            return (ch >= '\u0590' && ch <= '\u05FF') || (ch >= '\uFB1D' && ch <= '\uFB4F');
        }

        /// <summary>
        /// Arabic-script and Hebrew letters and marks. Digits, punctuation and signs in those
        /// blocks are not RTL here.
        /// </summary>
        public static bool IsAnyRTL(char ch)
        {
            var category = char.GetUnicodeCategory(ch);

            bool isLetterOrMark = char.IsLetter(ch) || category == UnicodeCategory.NonSpacingMark ||
                                  category == UnicodeCategory.SpacingCombiningMark ||
                                  category == UnicodeCategory.EnclosingMark;

            return isLetterOrMark && (IsHebrew(ch) || (ch >= '\u0600' && ch <= '\u06FF') ||
                                      (ch >= '\u0750' && ch <= '\u077F') || (ch >= '\u08A0' && ch <= '\u08FF') ||
                                      (ch >= '\uFB50' && ch <= '\uFDFF') || (ch >= '\uFE70' && ch <= '\uFEFF'));
        }

        /// <summary>
        /// Letters of left-to-right scripts and digits, which read left to right in any script.
        /// </summary>
        public static bool IsAnyLTR(char ch)
        {
            return (char.IsLetter(ch) && !IsAnyRTL(ch)) || IsAnyDigit(ch);
        }

        public static bool IsPunctuationMarks(char ch)
        {
            return char.IsPunctuation(ch) || char.IsSymbol(ch);
        }

        public static bool IsRTLSeparatedChar(char ch)
        {
            return RTLSeparatedChars.IndexOf(ch) >= 0 || IsRTLVowel(ch);
        }

        /// <summary>
        /// The harakat, fathatan to sukun, and the superscript alef.
        /// </summary>
        public static bool IsRTLVowel(char ch)
        {
            return (ch >= '\u064B' && ch <= '\u0652') || ch == '\u0670';
        }

        /// <summary>
        /// In the reversed array an alef at current with a lam at next make one lam-alef glyph.
        /// code is its "0x" code: the final form when isLamJoined says the letter before the lam
        /// joins it, else the isolated form.
        /// </summary>
        public static bool IsLamAlef(char current, char next, char nextNext, char nextNextNext, bool isLamJoined,
            out string code)
        {
            code = "";

            if (next != 'ل')
            {
                return false;
            }

            switch (current)
            {
                case 'ا':
                case 'ﺍ':
                    code = isLamJoined ? "0xFEFC" : "0xFEFB";
                    return true;

                case 'أ':
                case 'ﺃ':
                case 'ٲ':
                    code = isLamJoined ? "0xFEF8" : "0xFEF7";
                    return true;

                case 'إ':
                case 'ﺇ':
                case 'ٳ':
                    code = isLamJoined ? "0xFEFA" : "0xFEF9";
                    return true;

                case 'آ':
                case 'ﺁ':
                    code = isLamJoined ? "0xFEF6" : "0xFEF5";
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Gives the mirror of a paired sign, so it faces the right way once an RTL base flips the
        /// order. Signs are kept in an LTR base unless the text is of the closed type.
        /// </summary>
        public static char ReverseBlockSign(char sign, bool isClosedType, bool isLTR)
        {
            int index = BlockSigns.IndexOf(sign);

            if (index < 0 || (isLTR && !isClosedType))
            {
                return sign;
            }

            return BlockSigns[index ^ 1];
        }

        public static TextState GenerateTextState(string text)
        {
            var state = new TextState();
            bool hasText = text.Length > 0;
            bool hasLTRLetter = false;
            bool hasLatinDigit = false;
            bool allLatinDigits = hasText;
            bool allLatinMath = hasText;
            bool allWhiteSpace = hasText;
            bool allPunctuation = hasText;

            foreach (var ch in text)
            {
                bool isLatinDigit = ch >= '0' && ch <= '9';

                state.HasRTLCharacter |= IsAnyRTL(ch);
                hasLTRLetter |= char.IsLetter(ch) && !IsAnyRTL(ch);
                hasLatinDigit |= isLatinDigit;
                allLatinDigits &= isLatinDigit;
                allLatinMath &= isLatinDigit || IsPunctuationMarks(ch);
                allWhiteSpace &= char.IsWhiteSpace(ch);
                allPunctuation &= IsPunctuationMarks(ch);
            }

            state.IsWhiteSpace = allWhiteSpace;
            state.IsPunctuation = allPunctuation;
            state.IsLTRTextOnly = hasLTRLetter && !state.HasRTLCharacter;
            state.IsLTRNumber = allLatinDigits;
            state.IsEngMath = hasLatinDigit && allLatinMath;

            return state;
        }
    }
}
