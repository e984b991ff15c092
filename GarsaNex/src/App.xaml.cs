using System.Collections.Generic;
using Xamarin.Forms;

namespace GarsaNex
{
    public partial class App : Application
    {
        public static List<float[]> extraBufs = new List<float[]>();

        public App()
        {
            InitializeComponent();
            MainPage = new MainPage();
        }

        protected override void OnStart()
        {
        }

        /// <summary>
        /// Assumes MainPage still holds a MainPage instance; the cast throws otherwise.
        /// </summary>
        protected override void OnSleep()
        {
            ((MainPage)MainPage).OnSleep();
        }

        protected override void OnResume()
        {
        }
    }
}
