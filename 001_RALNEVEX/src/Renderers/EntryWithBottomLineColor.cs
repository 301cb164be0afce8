using Xamarin.Forms;

namespace RALNEVEX.Renderers
{
    /// <summary>An entry drawn with a coloured bottom line by its Android renderer.</summary>
    public class EntryWithBottomLineColor : Entry
    {
    }
}
