// Stand-in for the Plugin.MtAdmob ad banner: ads are not rebuilt here. The view takes an AdsId
// like the real control and shows nothing.
using Xamarin.Forms;

namespace Plugin.MtAdmob
{
    // Holds the plug-in's namespace, which the app's files import.
    internal static class NoAds
    {
    }
}

namespace MarcTron.Plugin.Controls
{
    public class MTAdView : View
    {
        public string AdsId { get; set; }
    }
}
