/*
 * Turns logical-order Arabic-script text into a visual-order string that uses shaped letter forms.
 * Convert finds the base direction from the first strong character and splits the input into
 * sentence and delimiter segments. For an RTL base it reverses their order, then sends each
 * sentence that holds RTL letters or numbers through ConvertToRTL. ConvertToRTL cuts a sentence
 * into word and space runs, reorders them with RearrangeSegments, and shapes each RTL run through
 * ConvertArabic, CheckExceptions and ConvertToUnicode. ConvertWordWrap runs Convert on each line
 * and breaks the result to a pixel width measured by a Unity GUIStyle. Settings and joining state
 * live in static fields that every call overwrites.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace RTL
{
    /// <summary>
    /// Holds no instance state. Convert and ConvertWordWrap store _numberFormat, _convertDirection,
    /// isLTR and _isClosedType at the start of a call. The private helpers read these fields
    /// instead of taking them as arguments, so they give meaningful results only while one of those
    /// two calls is running.
    /// </summary>
    public static class RTLService
    {
        /// <summary>
        /// Digit style for the current call, read by ConvertArabic, ConvertDigitToSelectedFormat
        /// and the pass-through test in ConvertToRTL. Under Context, Latin digits stay Latin and
        /// digits already written in Arabic script stay as written.
        /// </summary>
        static NumberFormat _numberFormat = NumberFormat.Context;
        /// <summary>
        /// Base direction of the latest input given to Convert: true unless the first strong
        /// character is RTL. ConvertWordWrap reads it right after each per-line Convert call, so
        /// nothing may change it between those two steps.
        /// </summary>
        static bool isLTR = true;
        /// <summary>
        /// True when the first strong character is Hebrew or there is no strong character. It is
        /// passed to Common.ReverseBlockSign together with every single-character punctuation
        /// delimiter.
        /// </summary>
        static bool _isClosedType = false;

        /// <summary>
        /// Under Forward, RearrangeSegments inserts each RTL word at the front of the pending run,
        /// which reverses the run. Under Backward it appends runs in logical order.
        /// </summary>
        static ConvertDirection _convertDirection = ConvertDirection.Forward;

        /// <summary>
        /// Converts one string in a fixed order. It stores the settings, takes the base direction
        /// and closed type from the whole input, splits at delimiters, reverses the segment order
        /// for an RTL base, then shapes each qualifying sentence and joins all contents. Any
        /// exception makes it return an empty string. That includes null input, whose Length read
        /// in GetDirection throws.
        /// </summary>
        public static string Convert(string input, NumberFormat numberFormat = NumberFormat.Context,
            ConvertDirection convertDirection = ConvertDirection.Forward)
        {
            try
            {
                // These are set before anything else because RearrangeSegments_RTL, ConvertToRTL
                // and the digit mapping read the fields rather than parameters.
                _numberFormat = numberFormat;
                _convertDirection = convertDirection;

                // This must run before RearrangeSegments_RTL, which returns its list unchanged
                // while isLTR is true.
                isLTR = GetDirection(input);

                _isClosedType = IsClosedType(input);

                // Produces Sentence segments that carry a State and Delimiter segments whose State
                // is null, in input order. For example, A?B, where Common.IsAnyLTR is false for A
                // or for B, becomes Sentence A, Delimiter ?, Sentence B.
                var segments = BreakSentencesByDelimiter(input);

                // Only the order of sentences and delimiters is reversed here. Word order inside
                // each sentence is handled later by RearrangeSegments within ConvertToRTL.
                if (!isLTR)
                    segments = RearrangeSegments_RTL(segments);

                var RTLText = "";

                for (int i = 0; i < segments.Count; i++)
                {
                    var segment = segments[i];
                    // A Delimiter fails the null State test and is copied as it is. A sentence
                    // with no RTL character or number for this format is copied too, so plain LTR
                    // text passes through unshaped.
                    if (segment.State != null && segment.HasAnyRTLCharOrNumber(numberFormat))
                    {
                        // The shaped text replaces the segment's own Content, so the list from
                        // BreakSentencesByDelimiter is changed in place.
                        segment.Content = ConvertToRTL(segment);
                    }

                    // Segments are joined in list order, which for an RTL base is already the
                    // reversed order.
                    RTLText += segment.Content;
                }

                return RTLText;
            }
            catch
            {
                // Every failure is swallowed. Callers cannot tell an error from empty input,
                // because an empty string yields no segments and also returns an empty string.
                return "";
            }
        }

        /// <summary>
        /// Converts text and splits it into lines no wider than elementWidth pixels, measured with
        /// the font, size and style from fontInfo. Each input line is converted separately and so
        /// gets its own base direction. The wrapped pieces are joined with Environment.NewLine
        /// through AppendLine. Any exception gives an empty string.
        /// </summary>
        public static string ConvertWordWrap(string input, float elementWidth, UnityFontInfo fontInfo = null,
            NumberFormat numberFormat = NumberFormat.Context, ConvertDirection convertDirection = ConvertDirection.Forward)
        {
            try
            {
                // Convert sets this again for every line from the same argument.
                _convertDirection = convertDirection;

                // The width is clamped to at least 4 and then reduced by 4, so the usable width is
                // never negative: 2 gives 0, and 100 gives 96.
                if (elementWidth < 4)
                {
                    elementWidth = 4;
                }

                elementWidth -= 4;

                // Only the width limits wrapping. The 300-pixel height is just part of the rect
                // that WrapLine passes to GetCursorPixelPosition.
                Rect sizeRect = new Rect(0, 0, elementWidth, 300);

                // A new style is built on each call, so WrapLine's changes to wordWrap touch no
                // shared style. Without fontInfo, measuring uses GUIStyle's default settings.
                GUIStyle customStyle = new GUIStyle();

                if (fontInfo != null)
                {
                    customStyle.fontSize = fontInfo.FontSize;
                    customStyle.fontStyle = fontInfo.FontStyle;

                    // A null Font keeps the style's default font, while the size and style from
                    // fontInfo still apply.
                    if (fontInfo.Font != null)
                    {
                        customStyle.font = fontInfo.Font;
                    }
                }

                string rtlStrWordWrap = "";

                #region Set Numbers Format

                // Convert overwrites this again for every line with the same value.
                _numberFormat = numberFormat;

                #endregion

                // Each line is converted and wrapped on its own, so no wrapped piece spans an
                // input line break.
                string[] inputArray = SplitText(input);

                StringBuilder stringBuilder = new StringBuilder();

                for (int i = 0; i < inputArray.Length; i++)
                {
                    // This call also updates isLTR for this line, and the next steps read that
                    // value.
                    var rtlString = Convert(inputArray[i], numberFormat, convertDirection);

                    // For an RTL base the converted line is in visual order, so its
                    // space-separated words are turned back to reading order before measuring.
                    // With words C B A this gives A B C. If that wraps into A B and C, the final
                    // reversal gives B A and C, so the first output line holds the first words
                    // read.
                    if (!isLTR)
                    {
                        rtlString = ReverseString(rtlString);
                    }

                    // The style measures the string in the word order prepared above, so each
                    // break falls where it would when the text is drawn.
                    string[] lineBrokenTextArray = WrapLine(rtlString, sizeRect, customStyle);

                    List<string> lineBrokenTextArrayList = new List<string>();

                    foreach (var item in lineBrokenTextArray)
                    {
                        var item2 = item;
                        // For an LTR base the line was not reversed before wrapping, so this
                        // reversal and the one at AppendLine cancel out and each piece keeps its
                        // word order.
                        if (isLTR)
                        {
                            item2 = ReverseString(item);
                        }

                        lineBrokenTextArrayList.Add(item2);
                    }

                    foreach (var item in lineBrokenTextArrayList)
                    {
                        // Each piece is reversed once more. Combined with the steps above, the
                        // word order inside a piece matches the converted text for both
                        // directions.
                        stringBuilder.AppendLine(ReverseString(item));
                    }
                }

                rtlStrWordWrap = stringBuilder.ToString();

                // AppendLine leaves a line break after the last line. It is dropped unless the
                // input itself ended with "\n".
                if (!input.EndsWith("\n"))
                {
                    if (rtlStrWordWrap.EndsWith(Environment.NewLine))
                    {
                        rtlStrWordWrap = rtlStrWordWrap.Substring(0, rtlStrWordWrap.Length - Environment.NewLine.Length);
                    }
                }

                return rtlStrWordWrap;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Maps each character of input through ConvertDigitToSelectedFormat and joins the results.
        /// Characters that are not digits come back unchanged, so '12a' under Arabic gives the
        /// mapped forms of 1 and 2 followed by 'a'.
        /// </summary>
        static string ConvertNumbersToSelectedFormat(string input)
        {
            var result = "";

            for (int i = 0; i < input.Length; i++)
            {
                result += ConvertDigitToSelectedFormat(input[i]).ToString();
            }

            return result;
        }

        /// <summary>
        /// Maps one digit to the style in _numberFormat. Latin digits change only under Arabic or
        /// Farsi. Arabic-Indic and extended Arabic-Indic digits stay as written under Arabic, Farsi
        /// and Context, and become Latin under any other format. ConvertArabic holds the same
        /// mapping but returns strings.
        /// </summary>
        static char ConvertDigitToSelectedFormat(char ch)
        {
            switch (ch.ToString())
            {
                case "0":
                {
                    if (_numberFormat != NumberFormat.Arabic && _numberFormat != NumberFormat.Farsi)
                        return '0';
                    return '٠';
                }
                case "1":
                {
                    if (_numberFormat != NumberFormat.Arabic && _numberFormat != NumberFormat.Farsi)
                        return '1';
                    return '١';
                }
                case "2":
                {
                    if (_numberFormat != NumberFormat.Arabic && _numberFormat != NumberFormat.Farsi)
                        return '2';
                    return '٢';
                }
                case "3":
                {
                    if (_numberFormat != NumberFormat.Arabic && _numberFormat != NumberFormat.Farsi)
                        return '3';
                    return '٣';
                }
                case "4":
                {
                    // 4, 5 and 6 are the digits whose Arabic and Farsi outputs differ: Arabic
                    // gives the Arabic-Indic form and Farsi gives the extended form.
                    if (_numberFormat == NumberFormat.Arabic)
                        return '٤';
                    else if (_numberFormat == NumberFormat.Farsi)
                        return '۴';
                    return '4';
                }
                case "5":
                {
                    if (_numberFormat == NumberFormat.Arabic)
                        return '٥';
                    else if (_numberFormat == NumberFormat.Farsi)
                        return '۵';
                    return '5';
                }
                case "6":
                {
                    if (_numberFormat == NumberFormat.Arabic)
                        return '٦';
                    else if (_numberFormat == NumberFormat.Farsi)
                        return '۶';
                    return '6';
                }
                case "7": 
                {
                    if (_numberFormat != NumberFormat.Arabic && _numberFormat != NumberFormat.Farsi)
                        return '7';
                    return '٧';
                }
                case "8":
                {
                    if (_numberFormat != NumberFormat.Arabic && _numberFormat != NumberFormat.Farsi)
                        return '8';
                    return '٨';
                }
                case "9":
                {
                    if (_numberFormat != NumberFormat.Arabic && _numberFormat != NumberFormat.Farsi)
                        return '9';
                    return '٩';
                }
                case "٠": 
                {
                    // Context joins Arabic and Farsi in this test, so a digit already written in
                    // this script is kept, and only the remaining formats turn it into Latin.
                    if (_numberFormat != NumberFormat.Arabic &&
                        _numberFormat != NumberFormat.Farsi &&
                        _numberFormat != NumberFormat.Context)
                        return '0';
                    return '٠';
                }
                case "۰":
                {
                    if (_numberFormat != NumberFormat.Arabic &&
                        _numberFormat != NumberFormat.Farsi &&
                        _numberFormat != NumberFormat.Context)
                        return '0';
                    return '۰';
                }
                case "١":
                {
                    if (_numberFormat != NumberFormat.Arabic &&
                        _numberFormat != NumberFormat.Farsi &&
                        _numberFormat != NumberFormat.Context)
                        return '1';
                    return '١';
                }
                case "۱":
                {
                    if (_numberFormat != NumberFormat.Arabic &&
                        _numberFormat != NumberFormat.Farsi &&
                        _numberFormat != NumberFormat.Context)
                        return '1';
                    return '۱';
                }
                case "٢":
                {
                    if (_numberFormat != NumberFormat.Arabic &&
                        _numberFormat != NumberFormat.Farsi &&
                        _numberFormat != NumberFormat.Context)
                        return '2';
                    return '٢';
                }
                case "۲":
                {
                    if (_numberFormat != NumberFormat.Arabic &&
                        _numberFormat != NumberFormat.Farsi &&
                        _numberFormat != NumberFormat.Context)
                        return '2';
                    return '۲';
                }
                case "٣":
                {
                    if (_numberFormat != NumberFormat.Arabic &&
                        _numberFormat != NumberFormat.Farsi &&
                        _numberFormat != NumberFormat.Context)
                        return '3';
                    return '٣';
                }
                case "۳":
                {
                    if (_numberFormat != NumberFormat.Arabic &&
                        _numberFormat != NumberFormat.Farsi &&
                        _numberFormat != NumberFormat.Context)
                        return '3';
                    return '۳';
                }
                case "۴":
                {
                    if (_numberFormat != NumberFormat.Arabic &&
                        _numberFormat != NumberFormat.Farsi &&
                        _numberFormat != NumberFormat.Context)
                        return '4';
                    return '۴';
                }
                case "٤":
                {
                    if (_numberFormat != NumberFormat.Arabic &&
                        _numberFormat != NumberFormat.Farsi &&
                        _numberFormat != NumberFormat.Context)
                        return '4';
                    return '٤';
                }
                case "٥":
                {
                    if (_numberFormat != NumberFormat.Arabic &&
                        _numberFormat != NumberFormat.Farsi &&
                        _numberFormat != NumberFormat.Context)
                        return '5';
                    return '٥';
                }
                case "۵":
                {
                    if (_numberFormat != NumberFormat.Arabic &&
                        _numberFormat != NumberFormat.Farsi &&
                        _numberFormat != NumberFormat.Context)
                        return '5';
                    return '۵';
                }
                case "٦":
                {
                    if (_numberFormat != NumberFormat.Arabic &&
                        _numberFormat != NumberFormat.Farsi &&
                        _numberFormat != NumberFormat.Context)
                        return '6';
                    return '٦';
                }
                case "۶":
                {
                    if (_numberFormat != NumberFormat.Arabic &&
                        _numberFormat != NumberFormat.Farsi &&
                        _numberFormat != NumberFormat.Context)
                        return '6';
                    return '۶';
                }
                case "٧":
                {
                    if (_numberFormat != NumberFormat.Arabic &&
                        _numberFormat != NumberFormat.Farsi &&
                        _numberFormat != NumberFormat.Context)
                        return '7';
                    return '٧';
                }
                case "۷":
                {
                    if (_numberFormat != NumberFormat.Arabic &&
                        _numberFormat != NumberFormat.Farsi &&
                        _numberFormat != NumberFormat.Context)
                        return '7';
                    return '۷';
                }
                case "٨":
                {
                    if (_numberFormat != NumberFormat.Arabic &&
                        _numberFormat != NumberFormat.Farsi &&
                        _numberFormat != NumberFormat.Context)
                        return '8';
                    return '٨';
                }
                case "۸":
                {
                    if (_numberFormat != NumberFormat.Arabic &&
                        _numberFormat != NumberFormat.Farsi &&
                        _numberFormat != NumberFormat.Context)
                        return '8';
                    return '۸';
                }
                case "۹":
                {
                    if (_numberFormat != NumberFormat.Arabic &&
                        _numberFormat != NumberFormat.Farsi &&
                        _numberFormat != NumberFormat.Context)
                        return '9';
                    return '۹';
                }
                case "٩":
                {
                    if (_numberFormat != NumberFormat.Arabic &&
                        _numberFormat != NumberFormat.Farsi &&
                        _numberFormat != NumberFormat.Context)
                        return '9';
                    return '٩';
                }
                default:
                    // Letters, punctuation and spaces reach this branch and are returned
                    // unchanged.
                    return ch;
            }
        }

        /// <summary>
        /// Breaks aText into the pieces that a word-wrapping GUIStyle would draw on separate lines
        /// inside aRect. It asks for the cursor position at every index, starts a new piece
        /// wherever the cursor's y grows, and removes every '\n' from split pieces. It leaves
        /// aStyle.wordWrap set to false before returning.
        /// </summary>
        static string[] WrapLine(string aText, Rect aRect, GUIStyle aStyle)
        {
            // Wrapping must be on while positions are measured, or every index would report the
            // first line's y.
            aStyle.wordWrap = true;

            List<int> wrapIndex = new List<int>(); // Stores the index at which the word got wrapped
            GUIContent aContent = new GUIContent(aText); // save us some GC
            // Index 0 gives the first line's y. Each later index is compared with the y of the
            // most recent line seen, not with index 0.
            float lastCursorY = aStyle.GetCursorPixelPosition(aRect, aContent, 0).y;

            // Starting at 1 means no break is ever recorded before the first character, so the
            // first piece starts with at least one character.
            for (int i = 1; i < aText.Length; i++)
            {
                float newCursorY = aStyle.GetCursorPixelPosition(aRect, aContent, i).y;

                // A larger y means index i sits on a new visual line. If y first rises at i = 3
                // for 'ab cd', the pieces are 'ab ' and 'cd', and the space stays on the first
                // line.
                if (newCursorY > lastCursorY) // we wrapped the line
                {
                    lastCursorY = newCursorY;
                    wrapIndex.Add(i);
                }
            }

            // This is reset before returning. The caller builds a fresh style for each
            // ConvertWordWrap call.
            aStyle.wordWrap = false;

            // With no break the text comes back whole and unchanged, while every split piece below
            // has '\n' removed.
            if (wrapIndex.Count == 0) // only one line, no wrap
            {
                return new string[] { aText };
            }

            // There is one more piece than break points. Piece k runs from wrapIndex[k-1] up to
            // wrapIndex[k], the first piece starts at 0, and the last piece runs to the end of
            // aText.
            string[] retArray = new string[wrapIndex.Count + 1];

            retArray[0] = aText.Substring(0, wrapIndex[0]).Replace("\n", "");

            for (int i = 0; i < wrapIndex.Count; i++)
            {
                if (i < wrapIndex.Count - 1)
                    retArray[i + 1] = aText.Substring(wrapIndex[i], wrapIndex[i + 1] - wrapIndex[i]).Replace("\n", "");
                else
                    retArray[i + 1] = aText.Substring(wrapIndex[i]).Replace("\n", "");
            }

            return retArray;
        }

        /// <summary>
        /// Splits on CRLF and LF and keeps empty entries, so 'a\r\nb\n' gives 'a', 'b' and an empty
        /// last line, which is then converted and wrapped like any other.
        /// </summary>
        static string[] SplitText(string input)
        {
            return input.Split(new [] { "\r\n", "\n" }, StringSplitOptions.None);
        }

        /// <summary>
        /// Reverses the order of space-separated words and leaves the characters of each word in
        /// place: 'one two three' gives 'three two one'. Empty entries survive the single-space
        /// split, so runs of spaces are kept: 'a  b' gives 'b  a'. An empty line gives an empty
        /// string.
        /// </summary>
        static string ReverseString(string line)
        {
            var stringBuilder = new StringBuilder();

            string[] splittedWords = line.Split(' ');

            for (var i = splittedWords.Length - 1; i >= 0; --i)
            {
                stringBuilder.Append(splittedWords[i]);

                if (i > 0)
                {
                    stringBuilder.Append(' ');
                }
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Returns true when the first character that Common does not count as punctuation,
        /// whitespace or a digit is Hebrew. It also returns true when no such character exists,
        /// including for empty input. Any other first strong character gives false.
        /// </summary>
        static bool IsClosedType(string input)
        {
            var currentIndex = 0;

            while (currentIndex < input.Length)
            {
                var currentChar = input[currentIndex];

                if (Common.IsPunctuationMarks(currentChar) || char.IsWhiteSpace(currentChar) ||
                    Common.IsAnyDigit(currentChar))
                {
                    currentIndex++;
                    continue;
                }

                if (Common.IsHebrew(input[currentIndex]))
                {
                    return true;
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true for an LTR base and false for RTL, deciding only from the first character
        /// that is not punctuation, whitespace or a digit. Text made only of those characters, or
        /// empty text, counts as LTR. For a line of digits and spaces followed by an RTL letter,
        /// the letter decides and the result is false.
        /// </summary>
        static bool GetDirection(string input)
        {
            var currentIndex = 0;

            while (currentIndex < input.Length)
            {
                var currentChar = input[currentIndex];

                if (Common.IsPunctuationMarks(currentChar) || char.IsWhiteSpace(currentChar) ||
                    Common.IsAnyDigit(currentChar))
                {
                    currentIndex++;
                    continue;
                }

                if (Common.IsAnyRTL(input[currentIndex]))
                {
                    return false;
                }

                return true;
            }

            return true;
        }

        /// <summary>
        /// Cuts content into alternating runs. Each maximal run of whitespace becomes a Space
        /// segment, each run of other characters becomes a Word segment, and each gets a State from
        /// Common.GenerateTextState. 'ab  cd' gives Word 'ab', Space '  ', Word 'cd'. Punctuation
        /// stays inside its word, and empty content gives an empty list.
        /// </summary>
        static List<Segment> GenerateSegments(string content)
        {
            var Segments = new List<Segment>();
            var CurrentSpaceText = "";
            var CurrentText = "";
            for (int i = 0; i < content.Length; i++)
            {
                // Whitespace first closes any open word, so words and spaces come out in input
                // order.
                if (char.IsWhiteSpace(content[i]))
                {
                    if (CurrentText != "")
                    {
                        var Segment = new Segment();
                        Segment.Content = CurrentText;
                        Segment.Type = Segment.SegmentType.Word;
                        Segment.State = Common.GenerateTextState(CurrentText);
                        Segments.Add(Segment);
                        CurrentText = "";
                    }

                    CurrentSpaceText += content[i];

                    continue;
                }
                else
                {
                    // A non-whitespace character likewise closes any open space run before it
                    // starts or extends a word.
                    if (CurrentSpaceText != "")
                    {
                        var Segment = new Segment();
                        Segment.Content = CurrentSpaceText;
                        Segment.Type = Segment.SegmentType.Space;
                        Segment.State = Common.GenerateTextState(CurrentSpaceText);
                        Segments.Add(Segment);
                        CurrentSpaceText = "";
                    }
                }

                CurrentText += content[i];
            }

            // After the loop at most one of the two buffers holds text, because adding to either
            // buffer emptied the other. So only the run that the text ends with is added here.
            if (CurrentText != "")
            {
                var Segment = new Segment();
                Segment.Content = CurrentText;
                Segment.Type = Segment.SegmentType.Word;
                Segment.State = Common.GenerateTextState(CurrentText);
                Segments.Add(Segment);
                CurrentText = "";
            }

            if (CurrentSpaceText != "")
            {
                var Segment = new Segment();
                Segment.Content = CurrentSpaceText;
                Segment.Type = Segment.SegmentType.Space;
                Segment.State = Common.GenerateTextState(CurrentSpaceText);
                Segments.Add(Segment);
                CurrentSpaceText = "";
            }

            return Segments;
        }

        /// <summary>
        /// Reverses the sentence and delimiter list of an RTL-base input in place. Each
        /// single-character punctuation delimiter goes through Common.ReverseBlockSign. Returns the
        /// same list object it was given.
        /// </summary>
        static List<Segment> RearrangeSegments_RTL(List<Segment> segments)
        {
            // Convert calls this only when isLTR is false, so this guard matters only for other
            // callers.
            if (isLTR)
                return segments;

            // List.Reverse works in place, so the caller's list is reordered: for A?B the order
            // becomes B, ?, A.
            segments.Reverse();

            for (int i = 0; i < segments.Count; i++)
            {
                var segment = segments[i];
                // Only one-character delimiters that Common counts as punctuation are replaced.
                // Sentences and other delimiters keep their content.
                if (segment.Type == Segment.SegmentType.Delimiter && segment.Content.Length == 1 &&
                    Common.IsPunctuationMarks(segment.Content[0]))
                {
                    segment.Content = Common.ReverseBlockSign(segment.Content[0], _isClosedType, isLTR).ToString();
                }
            }

            return segments;
        }

        /// <summary>
        /// Reorders the word and space runs of one sentence. Consecutive RTL runs gather in a
        /// pending list; a direction change flushes that list. Under Forward, each RTL run is
        /// inserted at the front of that list, so its words reverse while LTR words keep their
        /// order, and an LTR base appends the list in place. Example, LTR base, Forward:
        /// L1 sp R1 sp R2 sp L2 becomes L1 sp R2 sp R1 sp L2.
        /// </summary>
        static List<Segment> RearrangeSegments(List<Segment> segments)
        {
            // The finished output, filled only by flushing pendingSegments. Under an RTL base with
            // Forward, a flush inserts at index 0, so runs flushed later end up first.
            var newSegments = new List<Segment>();

            // Holds the current same-direction run, plus any whitespace that joined it, until a
            // direction change or the end of the list.
            var pendingSegments = new List<Segment>();

            // Starts as LTR, so a sentence that opens with RTL text first flushes an empty pending
            // list.
            string lastState = "LTR";

            for (int i = 0; i < segments.Count; i++)
            {
                var segment = segments[i];

                // Punctuation counts as RTL only while it follows RTL text, so a punctuation-only
                // word after an RTL word joins that run, and after LTR text it stays with the LTR
                // run.
                bool isCurrRTL = segment.State.HasRTLCharacter || (lastState == "RTL" && segment.State.IsPunctuation);

                bool isNextRTL;

                if (i + 1 < segments.Count)
                {
                    // Looks one segment ahead. Whitespace counts as RTL here, so a space between
                    // two RTL words keeps the run going. The last segment has no segment after it
                    // and gets false.
                    isNextRTL = segments[i + 1].State.HasRTLCharacter ||
                                (lastState == "RTL" && segments[i + 1].State.IsPunctuation) ||
                                segments[i + 1].State.IsWhiteSpace;
                }
                else
                {
                    isNextRTL = false;
                }

                if (segment.Type == Segment.SegmentType.Delimiter && segment.Content.Length == 1 &&
                    Common.IsPunctuationMarks(segment.Content[0]))
                {
                    segment.Content = Common.ReverseBlockSign(segment.Content[0], _isClosedType, isLTR).ToString();
                }
                else if (segment.State.IsWhiteSpace)
                {
                    // Whitespace joins the front of the pending RTL run when the previous word
                    // was RTL and the run goes on, or, in an RTL base, when either neighbour is
                    // RTL. Otherwise it is added in reading order, so in an LTR base the space
                    // after a run stays after it.
                    if ((lastState == "RTL" && (isNextRTL || !isLTR)) || (lastState == "LTR" && isNextRTL && !isLTR))
                    {
                        // Backward keeps logical order inside the run. Forward puts the space at
                        // the front, in the same reversed order as the RTL words around it.
                        if (_convertDirection == ConvertDirection.Backward)
                        {
                            pendingSegments.Add(segment);
                        }
                        else
                        {
                            pendingSegments.Insert(0, segment);
                        }
                    }
                    else
                    {
                        // A space after an LTR run, or one that ends an RTL run inside an LTR
                        // base, is appended after what is pending, so it stays behind the text it
                        // followed.
                        pendingSegments.Add(segment);
                    }

                    if (lastState == "")
                    {
                        lastState = isNextRTL ? "RTL" : "LTR";
                    }
                }
                else
                {
                    if (isCurrRTL)
                    {
                        // A switch from LTR to RTL flushes the pending LTR run before the RTL run
                        // starts collecting.
                        if (lastState == "LTR")
                        {
                            // An LTR base keeps runs in reading order. An RTL base under Forward
                            // places each flushed run before everything already output.
                            if (isLTR)
                            {
                                newSegments.AddRange(pendingSegments);
                            }
                            else
                            {
                                if (_convertDirection == ConvertDirection.Backward)
                                {
                                    newSegments.AddRange(pendingSegments);
                                }
                                else
                                {
                                    newSegments.InsertRange(0, pendingSegments);
                                }
                            }

                            pendingSegments.Clear();
                        }

                        // Under Forward, inserting at 0 reverses the RTL words: R1 and then R2 are
                        // held as R2, R1.
                        if (_convertDirection == ConvertDirection.Backward)
                        {
                            pendingSegments.Add(segment);
                        }
                        else
                        {
                            pendingSegments.Insert(0, segment);
                        }

                        lastState = "RTL";
                        continue;
                    }
                    else
                    {
                        // A switch from RTL to LTR flushes the RTL run before this LTR word starts
                        // a new run.
                        if (lastState == "RTL")
                        {
                            // An LTR base places the run where it stands, as the other flushes do.
                            if (isLTR || _convertDirection == ConvertDirection.Backward)
                            {
                                newSegments.AddRange(pendingSegments);
                            }
                            else
                            {
                                newSegments.InsertRange(0, pendingSegments);
                            }

                            pendingSegments.Clear();
                        }

                        // LTR words are always appended, so their order inside a run never
                        // changes.
                        pendingSegments.Add(segment);
                        lastState = "LTR";
                    }
                }
            }

            // Flushes what remains, using the same placement rule as the switches. Worked example,
            // RTL base under Forward: R1 sp L1 collects R1, the space goes to the front giving sp
            // R1, and L1 flushes that to the front of the output. The final flush of L1 again
            // inserts at the front, so the result is L1 sp R1. Under Backward the same input stays
            // R1 sp L1.
            if (pendingSegments.Count > 0)
            {
                if (isLTR)
                {
                    newSegments.AddRange(pendingSegments);
                }
                else
                {
                    if (_convertDirection == ConvertDirection.Backward)
                    {
                        newSegments.AddRange(pendingSegments);
                    }
                    else
                    {
                        newSegments.InsertRange(0, pendingSegments);
                    }
                }

                pendingSegments.Clear();
            }

            return newSegments;
        }

        /// <summary>
        /// Splits input at each character of a fixed delimiter set. The text before a delimiter
        /// becomes a Sentence segment and the delimiter becomes a one-character Delimiter segment.
        /// A delimiter kept in place between two characters for which Common.IsAnyLTR holds stays
        /// inside its sentence. An empty input gives an empty list.
        /// </summary>
        static List<Segment> BreakSentencesByDelimiter(string input)
        {
            var brokenSentences = new List<Segment>();
            var currentText = new StringBuilder();

            for (int i = 0; i < input.Length; i++)
            {
                string currChar = input[i].ToString();

                // Both neighbours are read from the raw input, so a delimiter next to another
                // delimiter is judged by that character, not by the text around the pair.
                bool nextCharIsLtr = i + 1 < input.Length && Common.IsAnyLTR(input[i + 1]);
                bool prevCharIsLtr = i - 1 >= 0 && Common.IsAnyLTR(input[i - 1]);

                // This is a substring test on a one-character string, so each character in the
                // literal counts as a delimiter on its own.
                bool isCurrentCharNeedsSplit = "«»],</>`~!@#$%^&*()_+.÷×=:-\\|[!}{?،﴾﴿\u06DD۞؟.;'\"؛ـ٬٫؍٪؞٭۩؎؏ﷻﷺ".Contains(currChar);
                // A delimiter between two LTR characters is treated as ordinary text and appended
                // to the current sentence.
                bool skipCurrentCharArrangement = isCurrentCharNeedsSplit && prevCharIsLtr && nextCharIsLtr;

                if (isCurrentCharNeedsSplit && skipCurrentCharArrangement == false)
                {
                    // The sentence is added even when empty, as when a delimiter opens the input
                    // or follows another delimiter. This keeps every delimiter preceded by exactly
                    // one Sentence segment.
                    AddNewSentence(brokenSentences, currentText.ToString());
                    AddDelimiter(brokenSentences, currChar);
                    currentText = new StringBuilder();
                }
                else
                {
                    currentText.Append(currChar);
                }
            }

            // Adds the text after the last delimiter. Nothing is added when the input ends with a
            // delimiter.
            if (currentText.Length > 0)
            {
                AddNewSentence(brokenSentences, currentText.ToString());
            }

            return brokenSentences;
        }

        /// <summary>
        /// Wraps one piece of text as a Sentence segment with its State. Convert shapes only
        /// segments built this way, since delimiters carry no State.
        /// </summary>
        static void AddNewSentence(List<Segment> brokenSentences, string sentence)
        {
            var phraseState = Common.GenerateTextState(sentence);

            var segment = new Segment()
            {
                State = phraseState,
                Type = Segment.SegmentType.Sentence,
                Content = sentence
            };

            brokenSentences.Add(segment);
        }

        /// <summary>
        /// Builds a Space segment with its State and adds it to brokenSentences, in the same shape
        /// as the Space segments from GenerateSegments.
        /// </summary>
        static void AddSpaceBetweenText(List<Segment> brokenSentences, string spaces)
        {
            var phraseState = Common.GenerateTextState(spaces);

            var segment = new Segment()
            {
                State = phraseState,
                Type = Segment.SegmentType.Space,
                Content = spaces
            };

            brokenSentences.Add(segment);
        }

        /// <summary>
        /// Adds a Delimiter segment with no State. That null State is what makes Convert copy it
        /// without shaping. A null or empty currChar adds nothing.
        /// </summary>
        static void AddDelimiter(List<Segment> brokenSentences, string currChar)
        {
            if (currChar != null && currChar.Length > 0)
            {
                var segment = new Segment()
                {
                    Content = currChar,
                    Type = Segment.SegmentType.Delimiter,
                    State = null
                };

                brokenSentences.Add(segment);
            }
        }

        /// <summary>
        /// These hold joining state between CheckExceptions calls. lastPosition is the form given
        /// to the previous letter ("begin", "middle" or "end"), and lastLastPosition is the form
        /// before that. They are reset per segment and at every space.
        /// </summary>
        static string lastPosition = "";
        static string lastLastPosition = "";

        /// <summary>
        /// Shapes one sentence. It splits the text into word and space runs, reorders them, copies
        /// the runs that need no shaping, and shapes the rest character by character before joining
        /// everything. A null segment or empty content gives an empty string.
        /// </summary>
        static string ConvertToRTL(Segment segment)
        {
            // Joining state from an earlier sentence must not affect the first letter here, so it
            // is cleared before anything else, even for empty content.
            lastPosition = "";
            lastLastPosition = "";

            if (segment == null || segment.Content == null || segment.Content.Length == 0)
            {
                return "";
            }

            var segments = GenerateSegments(segment.Content);
            var newSegments = new List<string>();

            segments = RearrangeSegments(segments);

            for (int s = 0; s < segments.Count; s++)
            {
                var currSegment = segments[s];

                // A run is copied unchanged when it is pure LTR text, whitespace or punctuation.
                // LTR number and math runs are also copied unless the format is Arabic or Farsi;
                // under those two formats they fall through so their digits get mapped.
                if (currSegment.State != null &&
                    (currSegment.State.IsLTRTextOnly ||
                     currSegment.State.IsWhiteSpace ||
                     currSegment.State.IsPunctuation ||
                     (currSegment.State.IsEngMath && _numberFormat != NumberFormat.Arabic &&
                      _numberFormat != NumberFormat.Farsi) ||
                     (currSegment.State.IsLTRNumber && _numberFormat != NumberFormat.Arabic &&
                      _numberFormat != NumberFormat.Farsi)))
                {
                    newSegments.Add(currSegment.Content);
                    continue;
                }

                bool hasRTLChar = currSegment.HasAnyRTLCharOrNumber(_numberFormat);
                var chars = new ArrayList(currSegment.Content.ToCharArray());

                StringBuilder stringBuilder = new StringBuilder();

                int i = 0;

                // Characters are reversed only for runs that contain RTL letters, so a pure number
                // run converted for Arabic keeps its digit order.
                if (hasRTLChar && currSegment.State.HasRTLCharacter)
                {
                    chars.Reverse();
                }

                // ConvertArabic can change chars while this loop runs. It can remove a null entry,
                // and a lam-alef match rewrites two slots and moves i past the first one, so Count
                // is read again on every pass.
                while (i < chars.Count)
                {
                    var arabicString = ConvertArabic(ref chars, ref i);

                    // When the result is empty, i is not advanced. After a null entry is removed,
                    // slot i already holds the next character.
                    if (arabicString != "")
                    {
                        // ConvertToUnicode turns a '0x' code into its character and keeps the
                        // first character of any other string.
                        stringBuilder.Append(ConvertToUnicode(arabicString));
                        // After a lam-alef match, i already points at the second slot of the pair,
                        // so this step moves past both slots.
                        i += 1;
                    }
                }

                var result = stringBuilder.ToString();
                // A fixed set of whole-run results is replaced by the single character U+FDF2.
                // Only an exact match of the entire shaped run counts, not a match inside a longer
                // word.
                if (result == "ﺔﻠﻟا" || result == "ﺔﻠﻟﺍ" || result == "ﺔﻠﻟأ" || result == "ﺔﻠﻟﺃ" || result == "ﺔﻠﻟٲ" ||
                    result == "ﻪﻠﻟا" || result == "ﻪﻠﻟﺍ" || result == "ﻪﻠﻟأ" || result == "ﻪﻠﻟﺃ" || result == "ﻪﻠﻟٲ")
                {
                    result = Char.ConvertFromUtf32(0xFDF2);
                }

                // Two shorter whole-run results get the same replacement.
                if (result == "ﻪﻠﻟ" || result == "ﺔﻠﻟ")
                {
                    result = Char.ConvertFromUtf32(0xFDF2);
                }

                newSegments.Add(result);
            }

            // Runs are joined in the order RearrangeSegments produced.
            var resultText = "";

            for (int i = 0; i < newSegments.Count; i++)
            {
                resultText += newSegments[i];
            }

            return resultText;
        }

        /// <summary>
        /// Turns chars[i] into either a code string starting with '0x' or a literal string, which
        /// ConvertToUnicode then turns into text. Digits follow the same rules as
        /// ConvertDigitToSelectedFormat. Listed letters go through CheckExceptions with four codes
        /// in the order solo, begin, middle, end. Any other character comes back as it is.
        /// </summary>
        static string ConvertArabic(ref ArrayList chars, ref int i)
        {
            // A null entry is removed and an empty string returned, so the caller reads the same
            // index again, which now holds the next character.
            if (chars[i] == null)
            {
                chars.RemoveAt(i);
                return "";
            }

            char currChar = (char) chars[i];

            // A space ends a word, so both joining positions are cleared and the next letter
            // starts fresh.
            if (currChar == ' ')
            {
                lastLastPosition = lastPosition = "";
                return " ";
            }

            switch (currChar.ToString())
            {
                case "0":
                {
                    if (_numberFormat != NumberFormat.Arabic && _numberFormat != NumberFormat.Farsi)
                        return "0";
                    return "٠";
                }
                case "1":
                {
                    if (_numberFormat != NumberFormat.Arabic && _numberFormat != NumberFormat.Farsi)
                        return "1";
                    return "١";
                }
                case "2":
                {
                    if (_numberFormat != NumberFormat.Arabic && _numberFormat != NumberFormat.Farsi)
                        return "2";
                    return "٢";
                }
                case "3":
                {
                    if (_numberFormat != NumberFormat.Arabic && _numberFormat != NumberFormat.Farsi)
                        return "3";
                    return "٣";
                }
                case "4":
                {
                    if (_numberFormat == NumberFormat.Arabic)
                        return "٤";
                    else if (_numberFormat == NumberFormat.Farsi)
                        return "۴";
                    return "4";
                }
                case "5":
                {
                    if (_numberFormat == NumberFormat.Arabic)
                        return "٥";
                    else if (_numberFormat == NumberFormat.Farsi)
                        return "۵";
                    return "5";
                }
                case "6":
                {
                    if (_numberFormat == NumberFormat.Arabic)
                        return "٦";
                    else if (_numberFormat == NumberFormat.Farsi)
                        return "۶";
                    return "6";
                }
                case "7": 
                {
                    if (_numberFormat != NumberFormat.Arabic && _numberFormat != NumberFormat.Farsi)
                        return "7";
                    return "٧";
                }
                case "8":
                {
                    if (_numberFormat != NumberFormat.Arabic && _numberFormat != NumberFormat.Farsi)
                        return "8";
                    return "٨";
                }
                case "9":
                {
                    if (_numberFormat != NumberFormat.Arabic && _numberFormat != NumberFormat.Farsi)
                        return "9";
                    return "٩";
                }
                case "٠": 
                {
                    if (_numberFormat != NumberFormat.Arabic &&
                        _numberFormat != NumberFormat.Farsi &&
                        _numberFormat != NumberFormat.Context)
                        return "0";
                    return "٠";
                }
                case "۰":
                {
                    if (_numberFormat != NumberFormat.Arabic &&
                        _numberFormat != NumberFormat.Farsi &&
                        _numberFormat != NumberFormat.Context)
                        return "0";
                    return "۰";
                }
                case "١":
                {
                    if (_numberFormat != NumberFormat.Arabic &&
                        _numberFormat != NumberFormat.Farsi &&
                        _numberFormat != NumberFormat.Context)
                        return "1";
                    return "١";
                }
                case "۱":
                {
                    if (_numberFormat != NumberFormat.Arabic &&
                        _numberFormat != NumberFormat.Farsi &&
                        _numberFormat != NumberFormat.Context)
                        return "1";
                    return "۱";
                }
                case "٢":
                {
                    if (_numberFormat != NumberFormat.Arabic &&
                        _numberFormat != NumberFormat.Farsi &&
                        _numberFormat != NumberFormat.Context)
                        return "2";
                    return "٢";
                }
                case "۲":
                {
                    if (_numberFormat != NumberFormat.Arabic &&
                        _numberFormat != NumberFormat.Farsi &&
                        _numberFormat != NumberFormat.Context)
                        return "2";
                    return "۲";
                }
                case "٣":
                {
                    if (_numberFormat != NumberFormat.Arabic &&
                        _numberFormat != NumberFormat.Farsi &&
                        _numberFormat != NumberFormat.Context)
                        return "3";
                    return "٣";
                }
                case "۳":
                {
                    if (_numberFormat != NumberFormat.Arabic &&
                        _numberFormat != NumberFormat.Farsi &&
                        _numberFormat != NumberFormat.Context)
                        return "3";
                    return "۳";
                }
                case "۴":
                {
                    if (_numberFormat != NumberFormat.Arabic &&
                        _numberFormat != NumberFormat.Farsi &&
                        _numberFormat != NumberFormat.Context)
                        return "4";
                    return "۴";
                }
                case "٤":
                {
                    if (_numberFormat != NumberFormat.Arabic &&
                        _numberFormat != NumberFormat.Farsi &&
                        _numberFormat != NumberFormat.Context)
                        return "4";
                    return "٤";
                }
                case "٥":
                {
                    if (_numberFormat != NumberFormat.Arabic &&
                        _numberFormat != NumberFormat.Farsi &&
                        _numberFormat != NumberFormat.Context)
                        return "5";
                    return "٥";
                }
                case "۵":
                {
                    if (_numberFormat != NumberFormat.Arabic &&
                        _numberFormat != NumberFormat.Farsi &&
                        _numberFormat != NumberFormat.Context)
                        return "5";
                    return "۵";
                }
                case "٦":
                {
                    if (_numberFormat != NumberFormat.Arabic &&
                        _numberFormat != NumberFormat.Farsi &&
                        _numberFormat != NumberFormat.Context)
                        return "6";
                    return "٦";
                }
                case "۶":
                {
                    if (_numberFormat != NumberFormat.Arabic &&
                        _numberFormat != NumberFormat.Farsi &&
                        _numberFormat != NumberFormat.Context)
                        return "6";
                    return "۶";
                }
                case "٧":
                {
                    if (_numberFormat != NumberFormat.Arabic &&
                        _numberFormat != NumberFormat.Farsi &&
                        _numberFormat != NumberFormat.Context)
                        return "7";
                    return "٧";
                }
                case "۷":
                {
                    if (_numberFormat != NumberFormat.Arabic &&
                        _numberFormat != NumberFormat.Farsi &&
                        _numberFormat != NumberFormat.Context)
                        return "7";
                    return "۷";
                }
                case "٨":
                {
                    if (_numberFormat != NumberFormat.Arabic &&
                        _numberFormat != NumberFormat.Farsi &&
                        _numberFormat != NumberFormat.Context)
                        return "8";
                    return "٨";
                }
                case "۸":
                {
                    if (_numberFormat != NumberFormat.Arabic &&
                        _numberFormat != NumberFormat.Farsi &&
                        _numberFormat != NumberFormat.Context)
                        return "8";
                    return "۸";
                }
                case "۹":
                {
                    if (_numberFormat != NumberFormat.Arabic &&
                        _numberFormat != NumberFormat.Farsi &&
                        _numberFormat != NumberFormat.Context)
                        return "9";
                    return "۹";
                }
                case "٩":
                {
                    if (_numberFormat != NumberFormat.Arabic &&
                        _numberFormat != NumberFormat.Farsi &&
                        _numberFormat != NumberFormat.Context)
                        return "9";
                    return "٩";
                }

                //Arabic letters

                case "ا":
                case "ﺍ":
                    // When begin repeats solo and end repeats middle, as in this group, the four
                    // positions that CheckExceptions can choose collapse into two results.
                    return CheckExceptions(chars, ref i, "0xFE8D", "0xFE8D", "0xFE8E", "0xFE8E");

                case "ﺃ":
                case "ٲ":
                case "أ":
                    return CheckExceptions(chars, ref i, "0xFE83", "0xFE83", "0xFE84", "0xFE84");

                case "ٳ":
                case "ﺇ":
                case "إ":
                    return CheckExceptions(chars, ref i, "0xFE87", "0xFE87", "0xFE88", "0xFE88");

                case "آ":
                case "ﺁ":
                    return CheckExceptions(chars, ref i, "0xFE81", "0xFE81", "0xFE82", "0xFE82");

                // Letters with four distinct codes get a different result in each position that
                // CheckExceptions can choose.
                case "ب":
                    return CheckExceptions(chars, ref i, "0xFE8F", "0xFE91", "0xFE92", "0xFE90");

                case "پ":
                    return CheckExceptions(chars, ref i, "0xFB56", "0xFB58", "0xFB59", "0xFB57");

                case "ت":
                case "ټ":
                    return CheckExceptions(chars, ref i, "0xFE95", "0xFE97", "0xFE98", "0xFE96");

                case "ث":
                    return CheckExceptions(chars, ref i, "0xFE99", "0xFE9B", "0xFE9C", "0xFE9A");

                case "ج":
                    return CheckExceptions(chars, ref i, "0xFE9D", "0xFE9F", "0xFEA0", "0xFE9E");

                case "چ":
                    return CheckExceptions(chars, ref i, "0xFB7A", "0xFB7C", "0xFB7D", "0xFB7B");

                case "ح":
                    return CheckExceptions(chars, ref i, "0xFEA1", "0xFEA3", "0xFEA4", "0xFEA2");

                case "خ":
                    return CheckExceptions(chars, ref i, "0xFEA5", "0xFEA7", "0xFEA8", "0xFEA6");

                case "د":
                case "ډ":
                    return CheckExceptions(chars, ref i, "0xFEA9", "0xFEA9", "0xFEAA", "0xFEAA");

                case "ذ":
                    return CheckExceptions(chars, ref i, "0xFEAB", "0xFEAB", "0xFEAC", "0xFEAC");

                case "ر":
                case "ړ":
                    return CheckExceptions(chars, ref i, "0xFEAD", "0xFEAD", "0xFEAE", "0xFEAE");

                case "ز":
                    return CheckExceptions(chars, ref i, "0xFEAF", "0xFEAF", "0xFEB0", "0xFEB0");

                case "ژ":
                    return CheckExceptions(chars, ref i, "0xFB8A", "0xFB8A", "0xFB8B", "0xFB8B");

                case "س":
                    return CheckExceptions(chars, ref i, "0xFEB1", "0xFEB3", "0xFEB4", "0xFEB2");

                case "ش":
                    return CheckExceptions(chars, ref i, "0xFEB5", "0xFEB7", "0xFEB8", "0xFEB6");

                case "ص":
                    return CheckExceptions(chars, ref i, "0xFEB9", "0xFEBB", "0xFEBC", "0xFEBA");

                case "ض":
                    return CheckExceptions(chars, ref i, "0xFEBD", "0xFEBF", "0xFEC0", "0xFEBE");

                case "ط":
                    return CheckExceptions(chars, ref i, "0xFEC1", "0xFEC3", "0xFEC4", "0xFEC2");

                case "ظ":
                    return CheckExceptions(chars, ref i, "0xFEC5", "0xFEC7", "0xFEC8", "0xFEC6");

                case "ع":
                    return CheckExceptions(chars, ref i, "0xFEC9", "0xFECB", "0xFECC", "0xFECA");

                case "غ":
                    return CheckExceptions(chars, ref i, "0xFECD", "0xFECF", "0xFED0", "0xFECE");

                case "ف":
                    return CheckExceptions(chars, ref i, "0xFED1", "0xFED3", "0xFED4", "0xFED2");

                case "ق":
                    return CheckExceptions(chars, ref i, "0xFED5", "0xFED7", "0xFED8", "0xFED6");

                case "ﮎ":
                    return CheckExceptions(chars, ref i, "0xFB8E", "0xFB90", "0xFB91", "0xFB8F");

                case "ک":
                case "ك":
                case "ګ":
                    return CheckExceptions(chars, ref i, "0xFED9", "0xFEDB", "0xFEDC", "0xFEDA");

                case "گ":
                    return CheckExceptions(chars, ref i, "0xFB92", "0xFB94", "0xFB95", "0xFB93");

                case "ل":
                    return CheckExceptions(chars, ref i, "0xFEDD", "0xFEDF", "0xFEE0", "0xFEDE");

                case "م":
                    return CheckExceptions(chars, ref i, "0xFEE1", "0xFEE3", "0xFEE4", "0xFEE2");

                case "ن":
                case "ڼ":
                    return CheckExceptions(chars, ref i, "0xFEE5", "0xFEE7", "0xFEE8", "0xFEE6");

                case "ه":
                    return CheckExceptions(chars, ref i, "0xFEE9", "0xFEEB", "0xFEEC", "0xFEEA");

                // Shares the begin and middle codes of the case above but has its own solo and end
                // codes.
                case "ة":
                    return CheckExceptions(chars, ref i, "0xFE93", "0xFEEB", "0xFEEC", "0xFE94");

                case "و":
                    return CheckExceptions(chars, ref i, "0xFEED", "0xFEED", "0xFEEE", "0xFEEE");

                case "ؤ":
                    return CheckExceptions(chars, ref i, "0xFE85", "0xFE85", "0xFE86", "0xFE86");

                case "ى":
                case "ی":
                case "ی\u200e":
                    return CheckExceptions(chars, ref i, "0xFEEF", "0xFEF3", "0xFEF4", "0xFEF0");

                case "ي":
                    return CheckExceptions(chars, ref i, "0xFEF1", "0xFEF3", "0xFEF4", "0xFEF2");

                case "ئ":
                    return CheckExceptions(chars, ref i, "0xFE89", "0xFE8B", "0xFE8C", "0xFE8A");

                // Returned without CheckExceptions, so this letter always takes one fixed code and
                // leaves lastPosition and lastLastPosition unchanged.
                case "ء":
                    return "0xFE80";

                case "ﭐ":
                    return CheckExceptions(chars, ref i, "0xFB50", "0xFB50", "0xFB51", "0xFB51");

                case "ﭒ":
                    return CheckExceptions(chars, ref i, "0xFB52", "0xFB54", "0xFB55", "0xFB53");

                case "ﭚ":
                    return CheckExceptions(chars, ref i, "0xFB5A", "0xFB5C", "0xFB5D", "0xFB5B");

                case "ﭞ":
                    return CheckExceptions(chars, ref i, "0xFB5E", "0xFB60", "0xFB61", "0xFB5F");

                case "ﭢ":
                    return CheckExceptions(chars, ref i, "0xFB62", "0xFB64", "0xFB65", "0xFB63");

                case "ﭦ":
                case "ٹ":
                    return CheckExceptions(chars, ref i, "0xFB66", "0xFB68", "0xFB69", "0xFB67");

                case "ﭪ":
                    return CheckExceptions(chars, ref i, "0xFB6A", "0xFB6C", "0xFB6D", "0xFB6B");

                case "ﭮ":
                    return CheckExceptions(chars, ref i, "0xFB6E", "0xFB70", "0xFB71", "0xFB6F");

                case "ﭲ":
                    return CheckExceptions(chars, ref i, "0xFB72", "0xFB74", "0xFB75", "0xFB73");

                case "ﭶ":
                    return CheckExceptions(chars, ref i, "0xFB76", "0xFB78", "0xFB79", "0xFB77");

                case "ﭾ":
                    return CheckExceptions(chars, ref i, "0xFB7E", "0xFB80", "0xFB81", "0xFB7F");

                case "ﮂ":
                    return CheckExceptions(chars, ref i, "0xFB82", "0xFB82", "0xFB83", "0xFB83");

                case "ﮄ":
                    return CheckExceptions(chars, ref i, "0xFB84", "0xFB84", "0xFB85", "0xFB85");

                case "ﮆ":
                    return CheckExceptions(chars, ref i, "0xFB86", "0xFB86", "0xFB87", "0xFB87");

                case "ﮈ":
                    return CheckExceptions(chars, ref i, "0xFB88", "0xFB88", "0xFB89", "0xFB89");

                case "ﮌ":
                    return CheckExceptions(chars, ref i, "0xFB8C", "0xFB8C", "0xFB8D", "0xFB8D");

                case "ﮖ":
                    return CheckExceptions(chars, ref i, "0xFB96", "0xFB98", "0xFB99", "0xFB97");

                case "ﮚ":
                    return CheckExceptions(chars, ref i, "0xFB9A", "0xFB9C", "0xFB9D", "0xFB9B");

                case "ں":
                    return CheckExceptions(chars, ref i, "0xFB9E", "0xFB9E", "0xFB9F", "0xFB9F");

                case "ﮞ":
                    return CheckExceptions(chars, ref i, "0xFB9E", "0xFB9E", "0xFB9F", "0xFB9F");

                case "ﮠ":
                    return CheckExceptions(chars, ref i, "0xFBA0", "0xFBA2", "0xFBA3", "0xFBA1");

                case "ﮤ":
                    return CheckExceptions(chars, ref i, "0xFBA4", "0xFBA4", "0xFBA5", "0xFBA5");

                case "ە":
                    return CheckExceptions(chars, ref i, "0xFBA6", "0xFBA6", "0xFBAB", "0xFBAB");

                case "ﮦ":
                case "ہ":
                    return CheckExceptions(chars, ref i, "0xFBA6", "0xFBA8", "0xFBA9", "0xFBA7");

                case "\uE6BE":
                case "ﮪ":
                case "ھ":
                    return CheckExceptions(chars, ref i, "0xFBAA", "0xFBAC", "0xFBAD", "0xFBAB");

                case "ے":
                case "ﮮ":
                    return CheckExceptions(chars, ref i, "0xFBAE", "0xFBAE", "0xFBAF", "0xFBAF");

                case "ۓ":
                case "ﮰ":
                    return CheckExceptions(chars, ref i, "0xFBB0", "0xFBB0", "0xFBB1", "0xFBB1");

                case "ﯓ":
                    return CheckExceptions(chars, ref i, "0xFBD3", "0xFBD5", "0xFBD6", "0xFBD4");

                case "ﯗ":
                    return CheckExceptions(chars, ref i, "0xFBD7", "0xFBD7", "0xFBD8", "0xFBD8");

                case "ۆ":
                case "ﯙ":
                    return CheckExceptions(chars, ref i, "0xFBD9", "0xFBD9", "0xFBDA", "0xFBDA");

                case "ﯛ":
                    return CheckExceptions(chars, ref i, "0xFBDB", "0xFBDB", "0xFBDC", "0xFBDC");

                case "ﯞ":
                    return CheckExceptions(chars, ref i, "0xFBDE", "0xFBDE", "0xFBDF", "0xFBDF");

                case "ﯠ":
                    return CheckExceptions(chars, ref i, "0xFBE0", "0xFBE0", "0xFBE1", "0xFBE1");

                case "ۉ\u200e":
                case "ﯢ":
                    return CheckExceptions(chars, ref i, "0xFBE2", "0xFBE2", "0xFBE3", "0xFBE3");

                case "\uEBA4":
                    return CheckExceptions(chars, ref i, "0xFBA4", "0xFBA4", "0xFBA4", "0xFBA5");

                case "ﯤ":
                    return CheckExceptions(chars, ref i, "0xFBE4", "0xFBE6", "0xFBE7", "0xFBE5");

                case "ﯨ":
                    return CheckExceptions(chars, ref i, "0xFBE8", "0xFBE8", "0xFBE9", "0xFBE9");

                case "ﯪ":
                    return CheckExceptions(chars, ref i, "0xFBEA", "0xFBEA", "0xFBEB", "0xFBEB");

                case "ﯬ":
                    return CheckExceptions(chars, ref i, "0xFBEC", "0xFBEC", "0xFBED", "0xFBED");

                case "ﯮ":
                    return CheckExceptions(chars, ref i, "0xFBEE", "0xFBEE", "0xFBEF", "0xFBEF");

                case "ﯰ":
                    return CheckExceptions(chars, ref i, "0xFBF0", "0xFBF0", "0xFBF1", "0xFBF1");

                case "ﯲ":
                    return CheckExceptions(chars, ref i, "0xFBF2", "0xFBF2", "0xFBF3", "0xFBF3");

                case "ﯴ":
                    return CheckExceptions(chars, ref i, "0xFBF4", "0xFBF4", "0xFBF5", "0xFBF5");

                case "ﯶ":
                    return CheckExceptions(chars, ref i, "0xFBF6", "0xFBF8", "0xFBF8", "0xFBF7");

                case "ﯹ":
                    return CheckExceptions(chars, ref i, "0xFBF9", "0xFBFB", "0xFBF8", "0xFBFA");

                case "ﯼ":
                    return CheckExceptions(chars, ref i, "0xFBFC", "0xFBFE", "0xFBFF", "0xFBFD");

                case "ﴽ":
                    return CheckExceptions(chars, ref i, "0xFD3D", "0xFD3D", "0xFD3C", "0xFD3C");

                case "ﱝ":
                    return CheckExceptions(chars, ref i, "0xFC5D", "0xFC5D", "0xFC90", "0xFC90");

                case "ێ":
                    return CheckExceptions(chars, ref i, "0x06CE", "0xFBFE", "0xFBFF", "0xFBFD");

                default:
                    // Anything not listed, such as Latin letters, punctuation or other scripts, is
                    // returned as a one-character string.
                    return currChar.ToString();
            }
        }

        /// <summary>
        /// Picks one of four forms for the character at index from its neighbours. '\0' in any
        /// neighbour slot means "none". When ConvertToRTL has reversed the array, index-1 holds the
        /// character that follows in reading order. Every return except solo records the form in
        /// lastPosition and moves the previous value to lastLastPosition, so a solo result leaves
        /// both untouched.
        /// </summary>
        static string CheckExceptions(ArrayList chars, ref int index, string solo, string begin, string middle,
            string end)
        {
            // Every neighbour starts as '\0', meaning none, so missing or out-of-range slots need
            // no separate test later.
            char nextChar = '\u0000';
            char lastChar = '\u0000';
            char nextNextChar = '\u0000';
            char nextNextNextChar = '\u0000';
            char lastLastChar = '\u0000';


            char currentChar = (char) chars[index];

            // A slot that holds '\0' gives an empty result and records no position.
            if (currentChar == '\0')
            {
                return "";
            }

            // A neighbour is read only when its index is in range and the slot is neither null nor
            // '\0'.
            if (index - 1 >= 0 && chars[index - 1] != null && (char) chars[index - 1] != '\0')
            {
                lastChar = (char) chars[index - 1];
            }

            if (index + 1 <= chars.Count - 1 && chars[index + 1] != null && (char) chars[index + 1] != '\0')
            {
                nextChar = (char) chars[index + 1];
            }

            // A neighbour two or three steps away is read only when every closer neighbour on that
            // side was found, so a gap stops the look-ahead.
            if (index + 2 <= chars.Count - 1 && (char) chars[index + 2] != '\0' && nextChar != '\0' &&
                chars[index + 2] != null)
            {
                nextNextChar = (char) chars[index + 2];
            }

            if (index + 3 <= chars.Count - 1 && (char) chars[index + 3] != '\0' && nextChar != '\0' &&
                nextNextChar != '\0' && chars[index + 3] != null)
            {
                nextNextNextChar = (char) chars[index + 3];
            }

            if (index - 2 >= 0 && (char) chars[index - 2] != '\0' && lastChar != '\0' && chars[index - 2] != null)
            {
                lastLastChar = (char) chars[index - 2];
            }

            // A letter here means any present character other than a space or a punctuation mark
            // as Common defines it, so digits and Latin letters count as letters too.
            bool nextIsLetter = nextChar != '\0' && nextChar != ' ' && !Common.IsPunctuationMarks(nextChar);

            bool nextNextIsLetter = nextNextChar != '\0' && nextNextChar != ' ' && !Common.IsPunctuationMarks(nextNextChar);

            bool nextNextNextIsLetter = nextNextNextChar != '\0' && nextNextNextChar != ' ' && !Common.IsPunctuationMarks(nextNextNextChar);

            bool lastIsLetter = lastChar != '\0' && lastChar != ' ' && !Common.IsPunctuationMarks(lastChar);

            bool lastLastIsLetter = lastLastChar != '\0' && lastLastChar != ' ' && !Common.IsPunctuationMarks(lastLastChar);
            // False for any character that Common.IsRTLSeparatedChar reports. It is used in the
            // middle test below.
            bool currentCanConnect = !Common.IsRTLSeparatedChar(currentChar);

            // The index+1 neighbour can connect if it is a letter that is not reported as
            // separated. It can also connect if it is a vowel followed by such a letter, so a
            // vowel between two letters does not break the join. Because && binds before ||, this
            // reads A || (B && C && D).
            var nextCanConnect =
                (nextIsLetter && !Common.IsRTLSeparatedChar(nextChar) ||
                 (nextIsLetter && Common.IsRTLVowel(nextChar)) && nextNextIsLetter &&
                 !Common.IsRTLSeparatedChar(nextNextChar));

            // The same test one step further out, used only by the lam-alef check.
            var nextNextCanConnect =
                nextNextIsLetter && !Common.IsRTLSeparatedChar(nextNextChar) ||
                (nextNextIsLetter && Common.IsRTLVowel(nextNextChar)) && nextNextNextIsLetter &&
                !Common.IsRTLSeparatedChar(nextNextNextChar);

            // True when the letter at index-1 took an end or middle form. It is also true when
            // index-1 is a vowel and the letter before it took one of those forms, which
            // lastLastPosition tracks.
            var lastJoinsCurrent = (lastIsLetter && (lastPosition == "end" || lastPosition == "middle")) ||
                                   (lastIsLetter && lastLastIsLetter && Common.IsRTLVowel(lastChar) &&
                                    (lastLastPosition == "end" || lastLastPosition == "middle"));


            // Filled by Common.IsLamAlef with the code or character for the combined form when the
            // pair matches.
            var lamalefsData = "";

            //Lam Alef
            if (Common.IsLamAlef(currentChar, nextChar, nextNextChar, nextNextNextChar,
                nextNextCanConnect,
                out lamalefsData))

            {
                // Both slots are cleared first. If the combined form converts to a character, both
                // slots are set to it and the end position is recorded. i moves to the second
                // slot, so the caller's increment skips the pair, which produces one combined
                // output.
                chars[index + 1] = '\0';
                chars[index] = '\0';

                if (ConvertToUnicode(lamalefsData).Length > 0)
                {
                    chars[index + 1] = ConvertToUnicode(lamalefsData)[0];
                    chars[index] = ConvertToUnicode(lamalefsData)[0];

                    lastLastPosition = lastPosition;
                    lastPosition = "end";
                }

                index = index + 1;
                return lamalefsData;
            }

            //Begin
            if (lastIsLetter)
            {
                // With a letter on the index-1 side and none on the index+1 side, the begin form
                // is chosen.
                if (!nextIsLetter)
                {
                    lastLastPosition = lastPosition;
                    lastPosition = "begin";
                    return begin;
                }

                // The begin form is also chosen when the index+1 neighbour cannot connect while
                // the index-1 letter joins this one.
                if (!nextCanConnect && lastJoinsCurrent)
                {
                    lastLastPosition = lastPosition;
                    lastPosition = "begin";
                    return begin;
                }
            }

            //Middle
            if (currentCanConnect && nextCanConnect && lastJoinsCurrent)
            {
                // The middle form needs all three conditions: this letter can connect, the index+1
                // side can connect, and the index-1 letter joins it.
                lastLastPosition = lastPosition;
                lastPosition = "middle";
                return middle;
            }

            //End
            if (nextCanConnect)
            {
                // The end form is chosen when the index+1 side connects and there is no letter on
                // the index-1 side.
                if (!lastIsLetter)
                {
                    lastLastPosition = lastPosition;
                    lastPosition = "end";
                    return end;
                }

                // The end form is also chosen when this letter is separated, even though the
                // index-1 letter exists and may have joined it.
                if (Common.IsRTLSeparatedChar(currentChar))
                {
                    lastLastPosition = lastPosition;
                    lastPosition = "end";
                    return end;
                }

                // The end form is also chosen when the index-1 letter did not take an end or
                // middle form.
                if (!lastJoinsCurrent)
                {
                    lastLastPosition = lastPosition;
                    lastPosition = "end";
                    return end;
                }
            }

            // Solo is the result when nothing else matched, for example a letter with no letter on
            // either side. Both position fields keep their earlier values.
            return solo;
        }

        /// <summary>
        /// Turns a result from ConvertArabic into text. An empty string gives an empty string, and
        /// a string without a 0x prefix gives only its first character. Otherwise the hex digits
        /// after 0x are parsed and cast to a char, so '0xFE8D' gives the character with that code.
        /// A hex part that does not parse throws, and Convert or ConvertWordWrap turns that into an
        /// empty result.
        /// </summary>
        static string ConvertToUnicode(string code)
        {
            if (code.Length == 0)
            {
                return "";
            }

            // ToLower lets an upper-case '0X' prefix count too.
            if (!code.ToLower().StartsWith("0x"))
            {
                return code[0].ToString();
            }

            char replacement = (char) int.Parse(code.Substring(2), System.Globalization.NumberStyles.AllowHexSpecifier);
            return replacement.ToString();
        }
    }
}
