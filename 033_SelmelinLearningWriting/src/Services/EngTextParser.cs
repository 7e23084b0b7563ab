/*
 * Turns a line of English text into positioned tokens and back. Parse splits on spaces and tabs
 * and numbers each word from 1. A word that starts with a bracketed, non-empty name becomes a
 * Module token, and any text after its closing bracket is kept as trailing punctuation; every
 * other word becomes a Fixed token holding the word unchanged. Render joins token texts with
 * single spaces, so the brackets and trailing punctuation of Module tokens are not reproduced.
 */
using System.Collections.Generic;
using System.Text;

namespace Selmelin.Learning.Writing.Services
{
    public enum EngTokenType
    {
        Fixed,
        Module
    }

    public sealed class EngToken
    {
        public EngTokenType Type { get; }

        public string Text { get; }

        /// <summary>
        /// One-based index among the non-empty words, not a character offset into the text.
        /// </summary>
        public int Position { get; }

        public string TrailingPunctuation { get; }

        public EngToken(EngTokenType type, string text, int position, string trailingPunctuation = "")
        {
            Type = type;
            Text = text;
            Position = position;
            TrailingPunctuation = trailingPunctuation;
        }

        public override string ToString()
        {
            return Type == EngTokenType.Module
                ? $"[{Text}]{TrailingPunctuation}@{Position}"
                : $"{Text}@{Position}";
        }
    }

    public static class EngTextParser
    {
        public static List<EngToken> Parse(string? engText)
        {
            var tokens = new List<EngToken>();
            if (string.IsNullOrWhiteSpace(engText))
            {
                return tokens;
            }

            // Newlines are not separators, so a word containing one stays a single token; runs of
            // spaces or tabs collapse because empty entries are dropped.
            var words = engText.Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < words.Length; i++)
            {
                string word = words[i];
                int position = i + 1;

                if (word.Length >= 2 && word[0] == '[')
                {
                    // Index 0 is already '[', so any ']' found is at index 1 or later and closeIdx
                    // > 0 just means a closing bracket exists; "[go" with none falls through to a
                    // Fixed token.
                    int closeIdx = word.IndexOf(']');
                    if (closeIdx > 0)
                    {
                        string inner = word.Substring(1, closeIdx - 1);
                        // Everything after the first ']' is kept, e.g. "[go]," gives Module "go"
                        // with trailing ",".
                        string trailing = word.Substring(closeIdx + 1);

                        // An empty pair "[]" stays a Fixed token whose text is the whole word.
                        if (string.IsNullOrEmpty(inner))
                        {
                            tokens.Add(new EngToken(EngTokenType.Fixed, word, position));
                        }
                        else
                        {
                            tokens.Add(new EngToken(EngTokenType.Module, inner, position, trailing));
                        }
                        continue;
                    }
                }

                tokens.Add(new EngToken(EngTokenType.Fixed, word, position));
            }

            return tokens;
        }

        public static string Render(IEnumerable<EngToken> tokens)
        {
            var sb = new StringBuilder();
            bool first = true;
            foreach (var t in tokens)
            {
                if (!first) sb.Append(' ');
                // Module tokens render as their inner name only, e.g. Parse("[go], now") renders
                // as "go now".
                sb.Append(t.Text);
                first = false;
            }
            return sb.ToString();
        }
    }
}
