/*
 * Checks RTLService.Convert and ConvertWordWrap by comparing their output with expected strings
 * for each NumberFormat and ConvertDirection. The wrap tests convert each word group again with
 * Convert and measure each line with GUIStyle.GetCursorPixelPosition, so they rest on both calls
 * agreeing.
 */
using System.Linq;
using RTL;
using UnityEngine;
using Xunit;

namespace RTL.Tests
{
    /// <summary>
    /// RTLService's public calls, then the rules they rest on. Expected strings are in display
    /// order, in presentation forms.
    /// </summary>
    public class RTLServiceTests
    {
        /// <summary>
        /// Nine words, too long for one line at widths 60 and 100, so every wrap test on it must
        /// break.
        /// </summary>
        const string LongPersian = "این یک متن طولانی است که باید شکسته شود";

        [Theory]
        [InlineData("سلام دنیا", "ﺎﻴﻧﺩ ﻡﻼﺳ")]
        [InlineData("بَب", "ﺐَﺑ")]
        [InlineData("دلا", "ﻻﺩ")]
        [InlineData("الله", "ﷲ")]
        [InlineData("", "")]
        [InlineData(null, "")]
        public void ShapesArabicAndPersian(string input, string expected)
        {
            Assert.Equal(expected, RTLService.Convert(input));
        }

        /// <summary>
        /// Context keeps ۷۸ and the Latin digits as typed, while English turns ۷۸ into 78.
        /// </summary>
        [Theory]
        [InlineData("عدد 123 و 456 و ۷۸", NumberFormat.Context, "۷۸ ﻭ 456 ﻭ 123 ﺩﺪﻋ")]
        [InlineData("عدد 123 و 456 و ۷۸", NumberFormat.English, "78 ﻭ 456 ﻭ 123 ﺩﺪﻋ")]
        [InlineData("عدد 123 و 456 و ۷۸", NumberFormat.Arabic, "۷۸ ﻭ ٤٥٦ ﻭ ١٢٣ ﺩﺪﻋ")]
        [InlineData("عدد 123 و 456 و ۷۸", NumberFormat.Farsi, "۷۸ ﻭ ۴۵۶ ﻭ ١٢٣ ﺩﺪﻋ")]
        [InlineData("عدد 3.14 است", NumberFormat.Context, "ﺖﺳﺍ 3.14 ﺩﺪﻋ")]
        public void DigitsInChosenFormat(string input, NumberFormat format, string expected)
        {
            Assert.Equal(expected, RTLService.Convert(input, format));
        }

        /// <summary>
        /// Latin runs keep their order and spelling, and «» and () come out mirrored so they still
        /// enclose the reversed word.
        /// </summary>
        [Theory]
        [InlineData("Hello سلام دنیا world", "Hello ﺎﻴﻧﺩ ﻡﻼﺳ world")]
        [InlineData("Hello سلام world", "Hello ﻡﻼﺳ world")]
        [InlineData("سلام Hello world دنیا", "ﺎﻴﻧﺩ Hello world ﻡﻼﺳ")]
        [InlineData("«سلام» گفت.", ".ﺖﻔﮔ «ﻡﻼﺳ»")]
        [InlineData("(שלום) עולם", "םלוע (םולש)")]
        public void MixedDirectionsPunctuationAndHebrew(string input, string expected)
        {
            Assert.Equal(expected, RTLService.Convert(input));
        }

        [Theory]
        [InlineData("سلام دنیا", "ﻡﻼﺳ ﺎﻴﻧﺩ")]
        [InlineData("Hello سلام دنیا world", "Hello ﻡﻼﺳ ﺎﻴﻧﺩ world")]
        public void BackwardKeepsWordsInReadingOrder(string input, string expected)
        {
            Assert.Equal(expected, RTLService.Convert(input, NumberFormat.Context, ConvertDirection.Backward));
        }

        [Theory]
        [InlineData(LongPersian)]
        [InlineData("This is a long English line that wraps between its words")]
        public void WrapsWholeWordsToWidth(string input)
        {
            var lines = RTLService.ConvertWordWrap(input, 100, new UnityFontInfo()).Split('\n');
            var words = input.Split(' ');
            var taken = 0;

            Assert.True(lines.Length > 1);

            // Each line is the conversion of the next words in reading order, and fits the width.
            foreach (var line in lines.Select(l => l.Trim()))
            {
                // Relies on the Trim above, since a leading or trailing space would count as an
                // extra word.
                var count = line.Split(' ').Length;
                // The line must equal Convert of exactly the next words, so breaks fall only
                // between words and each line is converted on its own.
                Assert.Equal(RTLService.Convert(string.Join(" ", words.Skip(taken).Take(count))), line);
                // A width of 1000 stops any wrap, and fontSize 0 means size 12, a 6 px advance: 16
                // characters give 96 and pass, 17 give 102 and fail.
                Assert.True(new GUIStyle().GetCursorPixelPosition(new Rect(0, 0, 1000, 300), new GUIContent(line), line.Length).x <= 100);
                taken += count;
            }

            // Every word is taken exactly once, none dropped or repeated.
            Assert.Equal(words.Length, taken);
        }

        /// <summary>
        /// In بلإ the ب joins the lam, so the lam-alef takes its final form, ﻺ.
        /// </summary>
        [Theory]
        [InlineData("بدب", "ﺏﺪﺑ")]
        [InlineData("اَب", "ﺏَﺍ")]
        [InlineData("بلإ", "ﻺﺑ")]
        public void SeparatedLettersAndHarakatBreakTheJoinAndLamAlefTakesItsAlef(string input, string expected)
        {
            Assert.Equal(expected, RTLService.Convert(input));
        }

        /// <summary>
        /// The digits change only under Arabic, even in a line with no RTL letter.
        /// </summary>
        [Theory]
        [InlineData("Total 12", NumberFormat.Context, "Total 12")]
        [InlineData("Total 12", NumberFormat.Arabic, "Total ١٢")]
        public void DigitsConvertOnlyWhenTheFormatAsks(string input, NumberFormat format, string expected)
        {
            Assert.Equal(expected, RTLService.Convert(input, format));
        }

        [Fact]
        public void WordWrapKeepsInputLinesAndTheirEnd()
        {
            var twoLines = "سلام دنیا\nHello world";

            // At width 1000 nothing wraps, so the input '\n' is kept and the Latin line is
            // unchanged.
            Assert.Equal(RTLService.Convert("سلام دنیا") + "\nHello world", RTLService.ConvertWordWrap(twoLines, 1000));
            Assert.True(RTLService.ConvertWordWrap(LongPersian, 60).Split('\n').Length >
                        RTLService.ConvertWordWrap(LongPersian, 100).Split('\n').Length);
            // FontSize 24 doubles the advance to 12 px, so fewer characters fit per line.
            Assert.True(RTLService.ConvertWordWrap(LongPersian, 100, new UnityFontInfo { FontSize = 24 }).Split('\n').Length >
                        RTLService.ConvertWordWrap(LongPersian, 100).Split('\n').Length);
            Assert.EndsWith("\n", RTLService.ConvertWordWrap(twoLines + "\n", 1000));
            Assert.Equal("", RTLService.ConvertWordWrap("", 100));
            // Null gives an empty string, as Convert does.
            Assert.Equal("", RTLService.ConvertWordWrap(null, 100));
        }
    }
}
