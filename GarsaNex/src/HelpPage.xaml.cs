/*
 * Shows a local HTML help page in a web view, choosing a Japanese or English file by the app
 * language, with buttons that move back and forward through the view's history.
 */
using System;
using Xamarin.Forms;
using Plugin.MtAdmob;
using Xamarin.Forms.Xaml;

namespace GarsaNex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HelpPage : ContentPage
    {
        public HelpPage()
        {
            string url = "file:///android_asset/local.html";
            // Any language other than exactly ja-JP, including null, gets the English page.
            if (MyResources.Lang != "ja-JP") url = "file:///android_asset/local-E.html";

            InitializeComponent();
            // This comes after InitializeComponent, which creates webView.
            webView.Source = url;
        }

        void OnBackButtonClicked(object sender, EventArgs e)
        {
            // With no earlier page, the button does nothing.
            if (webView.CanGoBack)
            {
                webView.GoBack();
            }
        }

        void OnForwardButtonClicked(object sender, EventArgs e)
        {
            if (webView.CanGoForward)
            {
                webView.GoForward();
            }
        }
    }
}
