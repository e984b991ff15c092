using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GarsaNex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DirectoryViewPage : ContentPage
    {
        public class TItem
        {
            public string Id { get; set; }
            public string Text { get; set; }
            public string Description { get; set; }
            public Object StorFile { get; set; }
        }

        public List<TItem> Items { get; set; }

        private MainPage page;
        private bool fileList = false;

        string path0 = "/storage/emulated/0/DownLoad/";
        string path = "/storage/emulated/0/DownLoad/";
        public DirectoryViewPage(MainPage page_)
        {
            InitializeComponent();

            page = page_;
            Items = new List<TItem>();
            IEnumerable<string> dirs = null;
            try
            {
                dirs = Directory.EnumerateDirectories(path);
            }
            catch
            {
                // On failure dirs stays null, and the page still opens showing only the "./"
                // entry.
                page.DlgAlert(MyResources.UseDownloadFolder, MyResources.AllowAccess);
            }
            if (dirs != null)
            {
                foreach (string s in dirs)
                {
                    var i = new TItem();
                    // Strips the download folder prefix, e.g. "/storage/emulated/0/DownLoad/Music"
                    // gives "Music"; the "/" appended next lets path0 + Text form a folder path.
                    i.Text = s.Substring(path.Length);
                    if (!i.Text.StartsWith("."))
                    {
                        i.Text += "/";
                    }
                    Items.Add(i);
                }
            }
            // The sort runs before "./" is inserted, so "./" always stays the first entry; tapping
            // it lists scenes in the download folder itself.
            Items.Sort(delegate (TItem a, TItem b) { return String.Compare(a.Text, b.Text); });
            var d = new TItem();
            d.Text = "./";
            Items.Insert(0, d);

            this.MyListView.ItemsSource = Items;
            this.MyListView2.ItemsSource = new List<TItem>();
        }

        async void Handle_ItemTapped(object sender, Xamarin.Forms.ItemTappedEventArgs e)
        {
            bool doPopModalAsync = false;
            lock (this)
            {
                if (e.Item == null)
                    return;
                IEnumerable<string> fileNames = null;
                // Folder entries end in "/", so path ends in a separator and the Substring below
                // leaves only the file name, e.g. ".../DownLoad/Music/a.scn" gives "a.scn".
                path = path0 + ((TItem)e.Item).Text;
                try
                {
                    fileNames = Directory.EnumerateFiles(path, "*.scn");
                    // More than one scene fills the file list for a pick, exactly one loads at
                    // once, and none shows an alert and closes the page.
                    if (fileNames.Count() > 1)
                    {
                        Items = new List<TItem>();
                        foreach (string s in fileNames)
                        {
                            TItem i = new TItem();
                            i.Text = s.Substring(path.Length);
                            Items.Add(i);
                        }
                        this.MyListView2.ItemsSource = Items;
                        fileList = true;
                    }
                    else if (fileNames.Count() == 0)
                    {
                        page.DlgAlert(MyResources.NoScenes, MyResources.AllowAccess);
                        doPopModalAsync = true;
                    }
                    else
                    {
                        foreach (string f in fileNames)
                        {
                            // Splits at the last '/' so basedir keeps its trailing slash and
                            // chainForward holds only the file name.
                            int j = f.LastIndexOf('/');
                            MainPage.basedir = f.Substring(0, j + 1);
                            Scene0.chainForward = f.Substring(j + 1);
                            MainPage.errorFlag = false;
                            MainPage.errorDisplayed = false;
                            page.hideHelpButton();
                            break;
                        }
                        doPopModalAsync = true;
                    }
                }
                catch (Exception)
                {
                    page.DlgAlert(MyResources.UseDownloadFolder, MyResources.AllowAccess);
                    doPopModalAsync = true;
                }
            }
            // The pop runs outside the lock because an await cannot appear inside a lock block.
            if (doPopModalAsync)
            {
                await Navigation.PopModalAsync();
            }
        }

        async void Handle_ItemTapped2(object sender, Xamarin.Forms.ItemTappedEventArgs e)
        {
            bool doPopModalAsync = false;
            lock (this)
            {
                if (e.Item == null)
                    return;
                // Taps on the file list act only after Handle_ItemTapped has filled it; the flag
                // is cleared after a pick so a later tap does nothing until a folder is chosen
                // again.
                if (fileList)
                {
                    TItem item = (TItem)((ListView)sender).SelectedItem;
                    string Text = item.Text;
                    MainPage.basedir = path;
                    Scene0.chainForward = Text;
                    MainPage.errorFlag = false;
                    MainPage.errorDisplayed = false;
                    fileList = false;
                    page.hideHelpButton();
                    doPopModalAsync = true;
                }
            }
            if (doPopModalAsync)
            {
                await Navigation.PopModalAsync();
            }
        }
    }
}
