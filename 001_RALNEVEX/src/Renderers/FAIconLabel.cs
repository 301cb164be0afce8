using Xamarin.Forms;

namespace RALNEVEX.Renderers
{
    /// <summary>A label that shows a FontAwesome glyph; the Android renderer gives every label that font.</summary>
    public class FAIconLabel : Label
    {
        /// <summary>FontAwesome glyphs by name.</summary>
        public static class Icon
        {
            public const string Bars = "\uf0c9";
            public const string Sort_AZDown = "\uf15d";
            public const string Sort_19Down = "\uf162";
        }
    }
}
