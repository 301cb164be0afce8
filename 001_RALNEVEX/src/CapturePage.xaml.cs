/*
 * Lists the Bluetooth devices held in Devices.listOfDevices, switching each to connecting mode and
 * showing only those whose connect frame is visible, or a no-devices label when none are. The list
 * is rebuilt on first appearance, or whenever the navigation stack holds two or more pages. A run
 * of seven taps, each within a second of the one before, opens the settings page with its secret
 * buttons shown.
 */
using RALNEVEX.BLEDevices;
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RALNEVEX
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CapturePage : ContentPage
    {
        private bool isInitialLoad = true;
        private int secretMenuTapCount = 0;
        private DateTime secretMenuLastTap = DateTime.Now;
        private List<ContentView> listOfViews = new List<ContentView>();

        public CapturePage()
        {
            InitializeComponent();
            BindingContext = this;
        }

        protected override async void OnAppearing()
        {
            if (Navigation.NavigationStack.Count >= 2 || this.isInitialLoad)
            {
                this.isInitialLoad = false;

                View toRemove = null;

                // Removes the first Label child, such as the placeholder added below, so that
                // repeated refreshes do not stack placeholders.
                foreach (View v in stackLayout.Children)
                {
                    if (v is Label)
                    {
                        toRemove = v;
                        break;
                    }
                }

                if (toRemove != null)
                    stackLayout.Children.Remove(toRemove);

                // Each appearance lists the devices afresh, so a view is counted once.
                listOfViews.Clear();
                foreach (ContentView v in Devices.listOfDevices)
                {
                    // Each device is switched and awaited in turn; the cast assumes every entry
                    // implements IBLEDevice.
                    await (v as IBLEDevice).SwitchViewMode(BLEDevices.BLEDevice.ViewMode.Connecting);

                    listOfViews.Add(v);
                }
                bool alwaysVisibleFound = false;

                 foreach (ContentView v in listOfViews)
                {
                    // Resolved at runtime through dynamic, so a view without IsConnectFrameVisible
                    // throws a binder exception here.
                    if (((dynamic)v).IsConnectFrameVisible)
                    {
                        alwaysVisibleFound = true;
                        stackLayout.Children.Add(v);
                    }
                }

                base.OnAppearing();

                if (!alwaysVisibleFound)
                {
                    stackLayout.Children.Add(new Label
                    {
                        Text = StatusHandler.Strings.NoPairedDevices.Value,
                        Style = (Style)App.Current.Resources["NoDevicesPairedLabel"]

                    });
                }
            }

            TitleLabel.Text = "ACTIVATE BLE";
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        private async void OpenMenu(object sender, EventArgs e)
        {
            SettingPages.SettingsPage sp = new SettingPages.SettingsPage();
            await Navigation.PushAsync(sp);
        }

        private async void OpenSecretMenu(object sender, EventArgs e)
        {
            // Taps 0.4 s apart keep counting, but a gap of 1.5 s resets the count, so that tap
            // counts as the first.
            if ((DateTime.Now - this.secretMenuLastTap) > TimeSpan.FromSeconds(1))
            {
                this.secretMenuTapCount = 0;
            }

            this.secretMenuLastTap = DateTime.Now;

            // Secret menu opens after seven quick taps
            this.secretMenuTapCount += 1;

            if (this.secretMenuTapCount == 7)
            {
                SettingPages.SettingsPage settings = new SettingPages.SettingsPage();

                settings.ShowSecretButtons();

                await Navigation.PushAsync(settings);
                // Reset after opening, so the next seven taps are needed to open it again.
                this.secretMenuTapCount = 0;
            }
        }
    }
}
