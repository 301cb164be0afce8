using Android.Content;
using Android.Graphics;
using RALNEVEX.Droid.Renderers;
using RALNEVEX.Renderers;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Color = Android.Graphics.Color;

[assembly: ExportRenderer(typeof(EntryWithBottomLineColor), typeof(EntryWithBottomLineColorRenderer))]

namespace RALNEVEX.Droid.Renderers
{
    public class EntryWithBottomLineColorRenderer : EntryRenderer
    {
        public EntryWithBottomLineColorRenderer(Context c) : base(c)
        {

        }

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
	        base.OnElementChanged(e);
	        // The native control or element can be null while a renderer is being detached, so
	        // return before touching the background.
	        if (Control is null || Element is null)
		        return;
	        if (Element is EntryWithBottomLineColor d)
	        {
		        // Tints the native view's background drawable, which draws the underline. SrcIn
		        // keeps the drawable's shape and replaces its color with black.
		        Control.Background.SetColorFilter(Android.Graphics.Color.Black, PorterDuff.Mode.SrcIn);
	        }
        }
    }
}
