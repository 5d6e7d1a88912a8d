/*
 * Pairs display text with a typed tag, both fixed at construction; ToString returns the text, and
 * DebuggerStepThrough makes the debugger step over the getters.
 */
using System.Diagnostics;

namespace Quavador.Libraries.Utilities
{
    public class TextItem<T>
    {
        string _text;
        T _tag;

        public TextItem(string text, T tag)
        {
            _text = text;
            _tag = tag;
        }

        public string Text
        {
            [DebuggerStepThrough]
            get { return _text; }
        }

        public T Tag
        {
            [DebuggerStepThrough]
            get { return _tag; }
        }

        public override string ToString()
        {
            return _text;
        }
    }
}
