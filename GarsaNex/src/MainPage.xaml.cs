/*
 * Runs the app's single page: it wraps an OpenGL view in a layered grid with overlay buttons,
 * shares the view's renderer with Scene and Shape through static fields, and routes taps, pans and
 * clicks to the renderer or the current scene. On each frame the view's display callback updates
 * the renderer, initializes it when needed, moves the floating button to coordinates the renderer
 * publishes, and renders. Static loaders resolve asset names to embedded resources, an in-memory
 * dictionary, a platform helper or a fixed download folder. Going back from any scene but the
 * start scene swaps in a fresh page, which rebuilds this state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Essentials;
using System.Reflection;

namespace GarsaNex
{
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Set to the newest instance in the constructor, so static code such as GetAccess reaches
        /// the live page; after a back-navigation swap it points to the replacement.
        /// </summary>
        public static MainPage page;
 
        public OpenGLView view;
        public MyOpenGL mygl;
        public Button button4;
        public static bool b4visible;
        /// <summary>
        /// Folder prefix ending in a slash. PickAndShow sets it from the picked file's path, and
        /// the asset loaders overwrite it with a fixed download folder whenever they take a
        /// non-embedded path.
        /// </summary>
        public static string basedir = "";
        /// <summary>
        /// Static, so they survive the page swap in OnBackButtonPressed; errorDisplayed keeps the
        /// error alert from repeating while it stays set.
        /// </summary>
        public static bool errorFlag, errorDisplayed;
 
        Grid grid1;
        Button helpButton, recordButton;
 
        public static LoadMgr loadMgr;
        public static string sceneDesc;

        /// <summary>
        /// Both dictionaries are recreated by every constructor, so replacing the page discards any
        /// preloaded entries.
        /// </summary>
        public static Dictionary<string, byte[]> BinaryAssetDictionary;
        public static Dictionary<string, string> TextAssetDictionary;

        /// <summary>
        /// Instance initializer that reads the static customFileType, which is initialized before
        /// any instance field.
        /// </summary>
        PickOptions options = new PickOptions
        {
            PickerTitle = "Please select a scene file",
            FileTypes = customFileType

        };

        /// <summary>
        /// Android and Tizen accept any file type here, so on those platforms the extension check
        /// in PickAndShow is what filters the picked files.
        /// </summary>
        static FilePickerFileType customFileType =
            new FilePickerFileType(

                new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                        { DevicePlatform.iOS, new[] { "public.my.comic.extension" } },
                        { DevicePlatform.Android, new[] { "*/*" }},
                        { DevicePlatform.Tizen, new[] { "*/*" }},
                        { DevicePlatform.macOS, new[] { "cbr", "cbz" } },
                });

        public MainPage()
        {
            InitializeComponent();
            // Set first so static callers see this instance even during the rest of construction.
            page = this;

            var stack0 = (StackLayout)Content.FindByName("Stack0");
            grid1 = (Grid)Content.FindByName("Grid1");

            view = new OpenGLView
            {
                HasRenderLoop = true,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            mygl = new MyOpenGL(view);
            // The renderer is published to Shape and Scene before the start scene is assigned at
            // the end of the constructor.
            Shape.nabeverseView = mygl;

			Scene.page = this;
			Scene.nabeverseView = mygl;

            Button b1 = new Button
            {
                Text = "左",
                Margin = 5d,
                CornerRadius = 30
            };

            Button b2 = new Button
            {
                Text = "前",
                Margin = 5d,
                CornerRadius = 30
            };

            Button b3 = new Button
            {
                Text = "右",
                Margin = 5d,
                CornerRadius = 30
            };

            // Starts fully transparent; OnDisplay moves it on every frame to MyOpenGL.b4x/b4y, so
            // these translations are only its starting place.
            button4 = new Button
            {
                Text = "TAP ME",
                CornerRadius = 30,
                TranslationX = -60,
                TranslationY = 330,
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Start,
                WidthRequest = 60,
                HeightRequest = 60,
                BorderWidth = 3,
                TextColor = Color.FromHex("FFFFFFFF"),
                BorderColor = Color.FromHex("FFFFFFFF"),
                BackgroundColor = Color.FromHex("00FFFFFF"),
                Opacity = 0
            };

            // The help and record buttons are declared in XAML and stay hidden until
            // showHelpButton is called.
            helpButton = (Button)Content.FindByName("HelpButton");
            helpButton.IsVisible = false;

            recordButton = (Button)Content.FindByName("RecordButton");
            recordButton.IsVisible = false;

            // Runs once per frame because HasRenderLoop is true.
            view.OnDisplay = OnDisplay;

            helpButton.Clicked += (s, a) => HelpButton_Clicked();

            recordButton.Clicked += (s, a) => RecordButton_Clicked();

            b1.Clicked += (s, a) => Button1_Clicked();

            b2.Clicked += (s, a) => Button2_Clicked();

            b3.Clicked += (s, a) => Button3_Clicked();

            button4.Clicked += (s, a) =>  Button4_Clicked();

            var pan = new PanGestureRecognizer();
            pan.PanUpdated += (s, e) => mygl.OnPanEvent(e);
            view.GestureRecognizers.Add(pan);

            var tapGesture = new TapGestureRecognizer();
            tapGesture.Tapped += (s, e) => OnTouch();
            view.GestureRecognizers.Add(tapGesture);

            var s2 = new StackLayout();
            s2.Children.Add(view);

            // The three labeled buttons sit in a bottom-centered row of 60-wide columns, hidden
            // from the start.
            var g1 = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = 60 },
                    new ColumnDefinition { Width = 60 },
                    new ColumnDefinition { Width = 60 }
                },
                VerticalOptions = LayoutOptions.End,
                HorizontalOptions = LayoutOptions.Center,
                IsVisible = false
            };
            g1.Children.Add(b1, 0, 0);
            g1.Children.Add(b2, 1, 0);
            g1.Children.Add(b3, 2, 0);

            grid1.IsVisible = false;

            var g2 = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition()
                },
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            // Every child goes into the same single cell (0,0), so they overlap; later additions
            // are drawn above, putting the buttons over the GL view.
            g2.Children.Add(s2, 0, 0);

            g2.Children.Add(g1, 0, 0);

            g2.Children.Add(button4, 0, 0);

            g2.Children.Add(helpButton, 0, 0);
            g2.Children.Add(recordButton, 0, 0);

            // Replaces the first child of the XAML stack with the layered grid.
            stack0.Children[0] = g2;

            // OnTouch and OnBackButtonPressed recognize this start scene by its full type name
            // string.
            mygl.Scene = new Scene0();

            BinaryAssetDictionary = new Dictionary<string, byte[]>();
            TextAssetDictionary = new Dictionary<string, string>();

        }

        /// <summary>
        /// Only in the start scene does a tap create a new LoadMgr and load; in other scenes the
        /// tap does nothing here. Renaming the class or namespace would break the string
        /// comparison.
        /// </summary>
        protected void OnTouch()
        {
            if (mygl.Scene.GetType().ToString() == "GarsaNex.Scene0")
            {
                loadMgr = new LoadMgr(this);
                loadMgr.Load();
            }
        }

        /// <summary>
        /// Reopens the picker until the user cancels (null result) or picks a name ending in "scn";
        /// other picks loop again. Any exception returns null.
        /// </summary>
        async Task<FileResult> PickAndShow(PickOptions options)
        {
            try
            {
                FileResult result = null;
                var done = false;
                while (!done)
                {
                    result = await FilePicker.PickAsync(options);
                    if (result != null)
                    {
                        if (result.FileName.EndsWith("scn", StringComparison.OrdinalIgnoreCase))
                        {
                            // Example: "/a/b/x.scn" gives fpos 4, basedir "/a/b/" and a scene
                            // built from "x.scn". With no '/', fpos is -1, basedir becomes empty
                            // and the whole path is passed.
                            var fpos = result.FullPath.LastIndexOf('/');
                            basedir = result.FullPath.Substring(0, fpos + 1);
                            mygl.Scene = new ScriptedScene(result.FullPath.Substring(fpos + 1));
                            done = true;
                        }
                    }
                    else
                    {
                        done = true;
                    }
                }

                return result;

            }
            catch (Exception)
            {

            }

            return null;
        }

        /// <summary>
        /// Access is checked each time the page appears, not only at startup.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            await GetAccess();
        }

        /// <summary>
        /// The dialog is awaited, so the platform access request follows its dismissal. A failing
        /// check and a throwing check take the same path.
        /// </summary>
        public async Task GetAccess()
        {
            try{
            if(!XPLib.CheckAccess())
            {
                await MainPage.page.DlgAlertAccess();
                XPLib.GetAccess();
            }
            }catch(Exception ex){
                await MainPage.page.DlgAlertAccess();
                XPLib.GetAccess(); 
                }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
        }

        /// <summary>
        /// Initialize runs lazily on the first frame, and again after OnSleep clears IsInitialized.
        /// </summary>
        protected void OnDisplay(Rectangle r)
        {
            mygl.OnUpdateFrame();

            if (!mygl.IsInitialized)
                mygl.Initialize();

            // translate button4 to correct location

            button4.TranslateTo(MyOpenGL.b4x, MyOpenGL.b4y);
            mygl.RenderWorld();
        }


        /// <summary>
        /// Clearing IsInitialized makes the next OnDisplay call Initialize again on the same
        /// renderer object.
        /// </summary>
        public void OnSleep()
        {
            mygl.CleanUpGL();
            mygl.Dispose(true);
            mygl.IsInitialized = false;
        }

        /// <summary>
        /// Returning true keeps the platform's default back handling from running in both branches.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (mygl.Scene.GetType().ToString() == "GarsaNex.Scene0")
            {
                // if this is scene 0, quit app
                XPLib.QuitApplication();
                return true;
            }

            if (errorFlag && !errorDisplayed)
            {
                // show error before leaving scene
                DlgAlert(MyResources.ERROR, MyResources.TooManyParts);
                errorDisplayed = true;
            }
            // The new page builds a new Scene0, so going back from any scene returns to the start
            // scene.
            Content = null;
            Application.Current.MainPage = new MainPage();
            return true;
        }

        /// <summary>
        /// Both overlay buttons are shown and hidden together.
        /// </summary>
        public void showHelpButton()
        {
            helpButton.IsVisible = true;
            recordButton.IsVisible = true;
        }

        public void hideHelpButton()
        {
            helpButton.IsVisible = false;
            recordButton.IsVisible = false;
        }

        async void HelpButton_Clicked()
        {
            HelpPage page = new HelpPage();
            await Navigation.PushModalAsync(page);
        }

        async void RecordButton_Clicked()
        {
			// Sets the flag, then runs the same path as a tap, which loads only while the start
			// scene is active.
			mygl.recording = true;
			OnTouch();
        }

        void Button1_Clicked()
        {
        }

        void Button2_Clicked()
        {
        }

        void Button3_Clicked()
        {
        }

        void Button4_Clicked()
        {
            // Forwards the tap to the owner of the first temporary shape; with no temporary shapes
            // nothing happens.
            if (mygl.TempShapes.Count > 0)
                mygl.TempShapes[0].owner.OnTouch();
        }

        /// <summary>
        /// Resolution order: the three fixed names, any .png listed in MyOpenGL.textureNames, and
        /// any name not ending in .bin, .dat or .png come from embedded resources named
        /// "GarsaNex.Assets." plus the name. Other .bin/.dat names use the dictionary first, then
        /// XPLib.GetBinaryResource. Other .png names are read from the download folder, giving null
        /// if the read fails.
        /// </summary>
        public static byte[] LoadBinaryAsset(string name)
        {
            byte[] bytes = null;

            bool bflag = false;

            // These built-in names, and any .png listed in MyOpenGL.textureNames, set bflag and
            // are read from the embedded assets under "GarsaNex.Assets." instead of the download
            // folder.
            if (name == "grid.png" || name == "image.png" || name == "TapToSelectAScene.dat")
                bflag = true;

            if(name.EndsWith(".png"))
            {
                foreach(string items in MyOpenGL.textureNames)
                {
                    if(items == name)
                    {
                        bflag = true;
                        break;
                    }
                }
            }

            // does name end in either .bin or .dat or .png
            // if yes look in basedir
            if (!bflag)
            {
                // verify only .bin, .dat or .png
                if (name.EndsWith(".bin") || name.EndsWith(".dat") || name.EndsWith(".png"))
                {
                    // if .bin or .dat check dict first
                    if (name.EndsWith(".bin") || name.EndsWith(".dat"))
                    {
                        // if in dict fetch and return
                        if (BinaryAssetDictionary.ContainsKey(name))
                        {
                            var table = BinaryAssetDictionary[name];
                            // Removed on fetch, so each preloaded entry is handed out once.
                            // Example: a first request for "a.bin" returns the cached bytes and a
                            // second one goes to XPLib.
                            BinaryAssetDictionary.Remove(name);
                            return table;
                        }

                        basedir = "/storage/emulated/0/Download/LANRODEX_Projects/3D_Animation/";

                        // get resource
                        var data = XPLib.GetBinaryResource(name);

                        // look for this name in dictionary
                        if (BinaryAssetDictionary.ContainsKey(name))
                        {
                            // if find it, remove it
                            BinaryAssetDictionary.Remove(name);
                        }
                        
                        // Any dictionary entry for the name has already been dropped, so the
                        // platform result is the only copy kept.
                        return data;
                    }
                    else
                    {
                        basedir = "/storage/emulated/0/Download/LANRODEX_Projects/3D_Animation/";

                        // get from base dir
                        try
                        {
                            // A missing or unreadable file is caught and leaves bytes null, which
                            // is what gets returned.
                            var fs = new FileStream(basedir + name, FileMode.Open, FileAccess.Read);
                            MemoryStream ms = new MemoryStream();
                            fs.CopyTo(ms);
                            fs.Close();
                            bytes = ms.ToArray();
                        }
                        catch (Exception ex)
                        {
                        }
                        return bytes;
                    }
                }
            }

            // else return from assets
            using (Stream stream = typeof(App).GetTypeInfo().Assembly.GetManifestResourceStream("GarsaNex.Assets." + name))
            {
                // Copies the resource stream into memory and returns its full contents as a byte
                // array.
                using (MemoryStream ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    bytes = ms.ToArray();
                }
            }
            return bytes;
        }

        /// <summary>
        /// The start-scene file and names not ending in .scn, .gltf or .ddh are read from embedded
        /// resources as UTF-8, with "" on any failure. Other names come from TextAssetDictionary,
        /// else XPLib.GetTextResource, whose null becomes "".
        /// </summary>
        public static string LoadTextAsset(string name)
        {
            // does name end in either .scn or ddh

            string text = null;

            if (name != "TapToSelectAScene.ddh")
            {
                if (name.EndsWith(".scn") || name.EndsWith(".gltf") || name.EndsWith(".ddh"))
                {
                    basedir = "/storage/emulated/0/Download/LANRODEX_Projects/3D_Animation/";

                    if (TextAssetDictionary.ContainsKey(name))
                    {
                        // Unlike binary assets, text entries stay in the dictionary, so repeated
                        // requests get the same text.
                        return TextAssetDictionary[name];
                    }
                    if (name.EndsWith(".scn") || name.EndsWith(".gltf") || name.EndsWith(".ddh"))
                    {
                        string str = XPLib.GetTextResource(name);
                        if (str == null)
                            return "";
                        else
                            return str;
                    }

                    try
                    {
                        text = System.IO.File.ReadAllText(basedir + name);
                    }
                    catch (Exception ex)
                    {
                        text = "";
                    }

                    return text;
                }
            }

            // else return from assets
            try
            {
                using (Stream stream = typeof(App).GetTypeInfo().Assembly.GetManifestResourceStream("GarsaNex.Assets." + name))
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        stream.CopyTo(ms);
                        text = Encoding.UTF8.GetString(ms.ToArray());
                    }
                }

                return text;
            }

            catch (Exception ex)
            {
                return "";
            }

        }

        public async Task DlgAlertAccess()
        {
            await DlgAlertAsync(MyResources.AllowAccess2, MyResources.SelectActors);
        }

        public async Task DlgAlertAccess2()
        {
            await DlgAlertAsync(MyResources.ERROR, MyResources.RemoveAccessTxt);
        }

        public async Task DlgAlertNotAScn()
        {
            await DlgAlertAsync(MyResources.ERROR, MyResources.NotAScn);
        }
        /// <summary>
        /// Starts the alert without awaiting it, so this returns before the user closes it.
        /// </summary>
        public void DlgAlert(string title, string msg)
        {
            DlgAlertAsync(title, msg);
        }

        private async Task DlgAlertAsync(string title, string msg)
        {
            await DisplayAlert(title, msg, "OK");
        }

    }
}
