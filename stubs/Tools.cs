// Stand-in for the host program's tools (LumosLIB.Tools): list look-up and translation. The
// stand-in has no translations, so every text is returned as it is.
using System.Collections;

namespace LumosLIB.Tools
{
    public static class CommonTools
    {
        public static int IndexOf(IList list, object item) => list.IndexOf(item);
    }
}

namespace LumosLIB.Tools.I18n
{
    public static class T
    {
        public static string _(string text) => text;
    }

    public static class I18nExtensions
    {
        public static string T(this string text) => LumosLIB.Tools.I18n.T._(text);
    }
}
