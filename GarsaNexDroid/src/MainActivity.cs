/*
 * Hosts the Xamarin.Forms app on Android. On start it initializes Essentials, Forms and mobile
 * ads, loads App, and then checks or requests permission to read media or storage. Scene and asset
 * files are read through the content resolver, not through file paths. A picked .scn document is
 * read as text and passed to MainPage.loadMgr.DoLoad, and a picked folder tree is kept in
 * actorsUri. Later lookups by file name list that tree and cache text and binary contents in
 * MainPage's dictionaries, so actorsUri must be set by the folder-picker result before those
 * lookups run.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.OS;
using Android.Provider;
using Java.IO;
using AndroidX.DocumentFile.Provider;
using Xamarin.Forms;
using GarsaNex.Droid.LANRODEXGlobal;
using Xamarin.Essentials;
using Android.Gms.Ads;
using Application = Android.App.Application;
using Uri = Android.Net.Uri;
using Java.Lang;
using Xamarin.Forms.Platform.Android;

namespace GarsaNex.Droid
{
    [Activity(Label = "LANRODEX Player 3D", Icon = "@mipmap/icon", Theme = "@style/MainTheme", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize)]

    public partial class MainActivity : FormsAppCompatActivity
    {
        /// <summary>
        /// Set in OnCreate to the running instance so other code can reach the activity statically;
        /// it holds whichever instance was created last.
        /// </summary>
        public static MainActivity activity;
        public static string actorUriString = "content://com.android.externalstorage.documents/tree/primary%3ADownload%2FISD_Projects%2F3D_Animation";
        /// <summary>
        /// Tree URI of the asset folder, assigned only in the 7008 result after a persistable grant
        /// is taken; both resource lookups build a DocumentFile tree from it.
        /// </summary>
        public Uri actorsUri;
        

        /// <summary>
        /// base.OnCreate runs first, and the Essentials and Forms init calls come before
        /// LoadApplication so App can use them; the permission check is awaited only after the UI
        /// is loaded.
        /// </summary>
        protected override async void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            activity = this;

            Platform.Init(this, savedInstanceState);
            Forms.Init(this, savedInstanceState);
            MobileAds.Initialize(this.ApplicationContext);
            LoadApplication(new App());
            await CheckAndRequestMediaPermission();
        }

    /// <summary>
    /// Chooses the permission by the major OS version. The string "13.0" splits to "13", so
    /// ReadMediaImages is used; "10" has no dot and parses as 10, so StorageWrite is used. A
    /// granted status returns at once; otherwise the same permission is requested and its outcome
    /// returned. int.Parse throws if the part before the first dot is not numeric.
    /// </summary>
    public async Task<PermissionStatus> CheckAndRequestMediaPermission()

        {
            string ver = DeviceInfo.VersionString;
            var v = ver.Contains(".")? ver.Split('.')[0]: ver;
            var verSdk = int.Parse(v);
            PermissionStatus result;

            if (Device.RuntimePlatform.Equals("Android") && verSdk >= 13) //API 33
                result = await new ReadMediaImagesPermission().CheckStatusAsync();
            else
                result = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();
        
        if (result == PermissionStatus.Granted)
            return result;
        else if (result == PermissionStatus.Denied && DeviceInfo.Platform == DevicePlatform.iOS)
        {
            // Prompt the user to turn on in settings
            // On iOS once a permission has been denied it may not be requested again from the application
            return result;
        }

            Permissions.ShouldShowRationale<Permissions.StorageWrite>();
            if (Device.RuntimePlatform.Equals("Android") && verSdk >= 13)
                result = await new ReadMediaImagesPermission().RequestAsync();
            else
                result = await Permissions.RequestAsync<Permissions.StorageWrite>();
        
        return result;
    }

        //Android WriteTry / FilePermission
        //https://docs.microsoft.com/ja-jp/xamarin/xamarin-forms/platform/device/filesystem?tabs=windows
        //https://docs.microsoft.com/ja-jp/xamarin/essentials/permissions
        //https://docs.microsoft.com/ja-jp/xamarin/essentials/permissions?context=xamarin%2Fxamarin-forms&tabs=android

        public class ReadMediaImagesPermission : Xamarin.Essentials.Permissions.BasePlatformPermission, IReadMediaImagesPermission, ICustomPermission
        {
            /// <summary>
            /// Essentials reads this list to check and request the permission; the true flag marks
            /// READ_MEDIA_IMAGES as a runtime permission that needs a user prompt.
            /// </summary>
            public override (string androidPermission, bool isRuntime)[] RequiredPermissions
            {
                get
                {
                    return new (string, bool)[]
                    {
                    (Android.Manifest.Permission.ReadMediaImages, true)
                    };
                }
            }
        }

        /// <summary>
        /// These members match those of BasePlatformPermission, so ReadMediaImagesPermission meets
        /// this interface through its base class and its RequiredPermissions override.
        /// </summary>
        public interface ICustomPermission
        {
            (string androidPermission, bool isRuntime)[] RequiredPermissions { get; }

            Task<PermissionStatus> CheckStatusAsync();
            Task<PermissionStatus> RequestAsync();
        }

        /// <summary>
        /// Forwarding to Essentials is what completes the awaited RequestAsync calls in
        /// CheckAndRequestMediaPermission with the user's answer.
        /// </summary>
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        /// <summary>
        /// Copies the whole document into memory in 1 MiB chunks until Read returns 0 or less; a
        /// 2.5 MiB file takes reads of 1, 1 and 0.5 MiB and then a final empty read. A Java
        /// exception while reading yields null, and the descriptor is closed in finally either way.
        /// OpenFileDescriptor sits outside the try, so its failure reaches the caller.
        /// </summary>
        public byte[] ReadBinaryFromUri(Uri uri)
        {
            byte[] ret = null;


            var pfd = ContentResolver.OpenFileDescriptor(uri, "r");
            var fd = pfd.FileDescriptor;
            Java.IO.FileInputStream inFile = null;

            try
            {
                inFile = new Java.IO.FileInputStream(fd);
                // Create a MemoryStream.
                System.IO.MemoryStream ms = new System.IO.MemoryStream();
                byte[] buff = new byte[1024 * 1024];
                int readSize = 0;
                while (true)
                {
                    readSize = inFile.Read(buff, 0, 1024 * 1024);
                    if (readSize <= 0)
                        break;
                    ms.Write(buff, 0, readSize);
                }
                inFile.Close();
                ret = ms.ToArray();
            }
            catch (Java.Lang.Exception e)
            {
                return null;
            }
            finally
            {
                pfd.Close();
            }
            return ret;
        }


        /// <summary>
        /// Reads line by line and rejoins each line with "\n", so CRLF endings become LF and a last
        /// line without a newline still gains one. With isScene true the text also becomes
        /// MainPage.sceneDesc and is loaded; GetTextResource passes false, so the text is only
        /// returned.
        /// </summary>
        public string ReadFromUri(Uri uri,bool isScene)
        {
            string ret = null;

            var pfd = ContentResolver.OpenFileDescriptor(uri, "r");
            var fd = pfd.FileDescriptor;
            Java.IO.FileReader inFile = null;
            BufferedReader rd = null;
            Java.Lang.StringBuilder body = null;

            try
            {
                inFile = new Java.IO.FileReader(fd);
                rd = new BufferedReader(inFile);
                body = new Java.Lang.StringBuilder();

                string work;

                while ((work = rd.ReadLine()) != null)
                {
                    body.Append(work + "\n");
                }
            }
            catch (Java.Lang.Exception e)
            {
                // Partial text is dropped, so nothing is handed to DoLoad below.
                body = null;
                return null;
            }
            finally
            {
                if (rd != null)
                    rd.Close();
                if (inFile != null)
                    inFile.Close();
                pfd.Close();

                // This runs in finally, so it also runs after the catch has chosen to return null;
                // body is null then.
                ret = body?.ToString();

                if (isScene && ret != null)
                {
                    MainPage.sceneDesc = ret;
                    MainPage.loadMgr.DoLoad(MainPage.sceneDesc);
                }
            }
            return ret;
        }

        //Read TextResource //download/LANRODEX_Projects/3d_animation
        public string GetTextResource(string value)
        {
            // The tree is listed on every call before the cache is checked, and the first entry
            // whose Name equals value exactly is used; when no entry matches, the method returns
            // null.
            DocumentFile df = DocumentFile.FromTreeUri(this, actorsUri);
            DocumentFile[] files = df.ListFiles();
            foreach (DocumentFile file in files)
            {
                if (file.Name == value)
                {
                    // The cache key is the bare file name, so files with the same name share one
                    // entry even if actorsUri changes.
                    if (MainPage.TextAssetDictionary.ContainsKey(file.Name))
                        return MainPage.TextAssetDictionary[file.Name];
                    var v = ReadFromUri(file.Uri,false);
                        // A failed read (null) is not cached, so the next call reads again.
                        if (v != null)
                            MainPage.TextAssetDictionary.Add(file.Name, v);
                    return v;
                }
            }
            return null;
        }

        /// <summary>
        /// Follows the same lookup-and-cache steps as GetTextResource, but reads raw bytes and
        /// caches them in BinaryAssetDictionary.
        /// </summary>
        public byte[] GetBinaryResource(string value)
        {
            DocumentFile df = DocumentFile.FromTreeUri(this, actorsUri);
            DocumentFile[] files = df.ListFiles();
            foreach (DocumentFile file in files)
            {
                if (file.Name == value)
                {
                    if (MainPage.BinaryAssetDictionary.ContainsKey(file.Name))
                        return MainPage.BinaryAssetDictionary[file.Name];
                    var v = ReadBinaryFromUri(file.Uri);
                    if (v != null)
                        MainPage.BinaryAssetDictionary.Add(file.Name, v);
                    return v;
                }
            }
            return null;
        }

        /// <summary>
        /// Scans a scene description and preloads each agent, stage or actor it names by fetching
        /// its .ddh text and .dat bytes into the caches. For example, actor = "hero" // main loses
        /// its comment, splits on '=' into "actor" and "hero" after trimming and quote removal, and
        /// then requests hero.ddh and hero.dat. Only the first two '='-separated parts are used;
        /// picfile values are unquoted but not fetched. The method always returns true.
        /// </summary>
        private bool GetResources(string sceneDesc,Uri uri)
        {
            string[] str = sceneDesc.Split('\n');
            foreach (string line in str)
            {
                string data;
                // Everything from the first "//" onward is dropped, including a "//" inside a
                // quoted value.
                int n = line.IndexOf("//");
                if (n >= 0) data = line.Substring(0, n);
                else data = line;
                // BOM除去
                if (data.Length>0 && data[0] == '\uFEFF')
                    data = data.Substring(1);


                string[] dat = data.Split('=');

                if (dat.Length >= 2)
                {
                    string cmd, param;
                    cmd = dat[0].Trim();
                    param = dat[1].Trim();
                    if (cmd == "picfile")
                    {
                        // A value starting with a quote has its first and last characters removed,
                        // on the assumption that it ends with a closing quote.
                        if (param.Length > 1 && param[0] == '"')
                            param = param.Substring(1, param.Length - 2);
                    }
                    else if (cmd == "agent" || cmd == "stage" || cmd == "actor")
                    {
                        if (param.Length > 1 && param[0] == '"')
                            param = param.Substring(1, param.Length - 2);
                        GetTextResource(param+".ddh");
                        GetBinaryResource(param+".dat");
                    }
                }
            }
            return true;
        }


        protected override async void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Android.Content.Intent data)
        {

            // resultCode is not examined; handling is skipped only when data is null.
            switch (requestCode)
            {
                //ファイル記録
                case 7007:
                    if (null != data)
                    {
                        // Get local path from URI
                        var uri = data.Data;

                        var uriFile = DocumentFile.FromSingleUri(this, uri);
                        var fname = uriFile.Name;

                        // Only names ending in ".scn" are loaded, with case counting in the match;
                        // any other name gets an alert and returns before any read.
                        if (!fname.EndsWith(".scn"))
                        {
                            await MainPage.page.DlgAlertNotAScn();
                            
                            return;
                        }

                        // Passing isScene as true makes ReadFromUri store the scene text and load
                        // it.
                        ReadFromUri(data.Data, true);
                    }
                    break;
                case 7008:
                    if (null != data)
                    {
                        Uri uri = data.Data;

                        // Keeps only the read and write grant bits present on the result intent;
                        // persisting the grant keeps access to the tree after a restart, which the
                        // actorsUri lookups depend on.
                        ActivityFlags takeFlags = data.Flags & ( ActivityFlags.GrantReadUriPermission | ActivityFlags.GrantWriteUriPermission);

                        ContentResolver.TakePersistableUriPermission(uri, takeFlags);

                        actorsUri = uri;
                    }
                    break;

            }
        }
    }
}
