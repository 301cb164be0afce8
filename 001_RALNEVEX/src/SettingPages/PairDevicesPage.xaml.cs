/*
 * Shows each device view from Devices.listOfDevices on this page's stack layout in pairing mode,
 * building them only on the first appearance. Dispose detaches those views again.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using RALNEVEX;
using RALNEVEX.BLEDevices;

namespace RALNEVEX.SettingPages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PairDevicesPage : ContentPage
    {
        // Have to create a list of the views to display for each device
        List<ContentView> listOfViews = new List<ContentView>();

        public PairDevicesPage()
        {
            InitializeComponent();

            // Bindings in the XAML resolve against the page itself.
            BindingContext = this;
        }

        protected override async void OnAppearing()
        {
            // Only do the following once
           if(listOfViews.Count == 0)
           {
                // Each view is cast to IBLEDevice and awaited in turn, so devices switch to
                // pairing mode one after another.
                foreach (ContentView item in Devices.listOfDevices)
                {
                    await (item as IBLEDevice).SwitchViewMode(BLEDevice.ViewMode.Pairing);
                    listOfViews.Add(item);
                }

                // Views join the layout only after every device has switched mode.
                foreach (var item in listOfViews)
                {
                    stackLayout.Children.Add(item);
                }
           }
            
            base.OnAppearing();
        }



        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        public void Dispose()
        {
            // Have to manually remove the views from the stacklayout     
            foreach (var item in listOfViews)
            {
                stackLayout.Children.Remove(item);
            }

            // An empty list lets OnAppearing's count check pass again, so the views are rebuilt on
            // the next appearance.
            listOfViews.Clear();
        }
    }
}
