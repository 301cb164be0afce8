using Android.Content;
using Android.Graphics;
using Android.Widget;
using RALNEVEX.Droid.Renderers;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Application = Android.App.Application;

[assembly: ExportRenderer(typeof(Label), typeof(FAIconLabelRenderer))]
namespace RALNEVEX.Droid.Renderers
{
    /// <summary>
    /// Registered for every Label, so all labels render in this icon font.
    /// </summary>
    public class FAIconLabelRenderer : LabelRenderer
    {
        public FAIconLabelRenderer(Context c) : base(c)
        {

        }

        protected override void OnElementChanged(ElementChangedEventArgs<Label> e)
        {
            base.OnElementChanged(e);
            if (e.OldElement == null)
            {
	            // Runs only when no previous element existed, so the font asset is loaded once per
	            // native control rather than on every element swap.
	            Control.Typeface = Typeface.CreateFromAsset(Application.Context.Assets, "FontAwesome.ttf");
            }
        }
    }
}
