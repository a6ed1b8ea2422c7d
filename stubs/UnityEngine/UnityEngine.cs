// Stand-in for Unity's UnityEngine, which is not on these machines. It holds only the members
// that the RTL library and its example use. GUIStyle.GetCursorPixelPosition measures text
// with a fixed advance per character taken from the font size, and wraps words like IMGUI.

namespace UnityEngine
{
    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public class GUIContent
    {
        public string text;

        public GUIContent(string text)
        {
            this.text = text;
        }
    }

    public class Font
    {
    }

    public enum FontStyle
    {
        Normal
    }

    public class GUIStyle
    {
        /// <summary>
        /// The size used when fontSize is 0, as for a style with no font size set.
        /// </summary>
        const int DefaultFontSize = 12;

        public int fontSize;
        public FontStyle fontStyle;
        public Font font;
        public bool wordWrap;

        /// <summary>
        /// Returns where the character at cursorStringIndex is drawn inside position. Every
        /// character advances by half the font size and a line is the font size high. '\n' starts
        /// a new line; with wordWrap, so does a word that does not fit in what is left of the
        /// width, and its first character reports the new line.
        /// </summary>
        public Vector2 GetCursorPixelPosition(Rect position, GUIContent content, int cursorStringIndex)
        {
            string text = content.text ?? "";
            float size = fontSize > 0 ? fontSize : DefaultFontSize;
            float advance = size / 2;
            float x = 0;
            float y = 0;

            for (int i = 0; i < text.Length && i < cursorStringIndex; i++)
            {
                if (text[i] == '\n')
                {
                    x = 0;
                    y += size;
                    continue;
                }

                x += advance;

                // The next character starts a word: it moves to a new line when the whole word
                // would pass the right edge.
                if (wordWrap && i + 1 < text.Length && char.IsWhiteSpace(text[i]) && !char.IsWhiteSpace(text[i + 1]))
                {
                    int wordEnd = i + 1;

                    while (wordEnd < text.Length && !char.IsWhiteSpace(text[wordEnd]))
                    {
                        wordEnd++;
                    }

                    if (x + (wordEnd - i - 1) * advance > position.width)
                    {
                        x = 0;
                        y += size;
                    }
                }
            }

            return new Vector2(position.x + x, position.y + y);
        }
    }
}
