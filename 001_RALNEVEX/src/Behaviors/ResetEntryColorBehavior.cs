/*
 * Keeps an Entry's text black by resetting TextColor on every TextChanged event, so any other
 * color set on it lasts only until its text next changes.
 */
using Xamarin.Forms;

namespace RALNEVEX.Behaviors
{
    public class ResetEntryColorBehavior : Behavior<Entry>
    {
        protected override void OnAttachedTo(Entry bindable)
        {
            bindable.TextChanged += HandleTextChanged;
        }

        /// <summary>
        /// Removes the handler added on attach, so a detached Entry is no longer recolored.
        /// </summary>
        protected override void OnDetachingFrom(Entry bindable)
        {
            bindable.TextChanged -= HandleTextChanged;
        }

        /// <summary>
        /// Whenever the text changes, make the text color black.
        /// </summary>
        void HandleTextChanged(object sender, TextChangedEventArgs e)
        {
            ((Entry)sender).TextColor = Color.Black;
        }
    }
}
