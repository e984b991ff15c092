// Stand-in for the Android platform classes that the app's Android code calls: activities,
// intents, content URIs and descriptors over this machine's files, permissions and resources.
using System;
using System.IO;

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string ReadMediaImages = "android.permission.READ_MEDIA_IMAGES";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
        }
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public class GeneratedEnumAttribute : Attribute
    {
    }

    public static class ResourceIdManager
    {
        /// <summary>
        /// Does nothing in this stub, unlike Xamarin.Android, where it updates the resource IDs of
        /// referenced libraries.
        /// </summary>
        public static void UpdateIdValues()
        {
        }
    }
}

namespace Android.OS
{
    public class Bundle
    {
    }

    public class ParcelFileDescriptor
    {
        public Java.IO.FileDescriptor FileDescriptor { get; }

        internal ParcelFileDescriptor(Stream stream)
        {
            FileDescriptor = new Java.IO.FileDescriptor(stream);
        }

        public void Close() => FileDescriptor.Stream.Dispose();
    }
}

namespace Android.Net
{
    /// <summary>
    /// A content URI of the external storage provider: tree/primary%3A&lt;path&gt; or
    /// document/primary%3A&lt;path&gt; names &lt;storage&gt;/&lt;path&gt;.
    /// </summary>
    public class Uri
    {
        const string Provider = "content://com.android.externalstorage.documents/";
        readonly string text;

        Uri(string text)
        {
            this.text = text;
        }

        public static Uri Parse(string uriString) => new Uri(uriString);

        internal static Uri FromPath(string kind, string path)
        {
            string relative = Path.GetRelativePath(Phone.Storage, Path.Combine(Phone.Storage, path));
            return new Uri(Provider + kind + "/" + System.Uri.EscapeDataString("primary:" + relative));
        }

        internal string FilePath
        {
            get
            {
                if (!text.StartsWith(Provider)) return text;
                string id = text.Substring(text.IndexOf('/', Provider.Length) + 1);
                string id2 = System.Uri.UnescapeDataString(id);
                return Path.Combine(Phone.Storage, id2.Substring(id2.IndexOf(':') + 1));
            }
        }

        public override string ToString() => text;
    }
}

namespace Android.Provider
{
    public static class DocumentsContract
    {
        public const string ExtraInitialUri = "android.provider.extra.INITIAL_URI";
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenLayout = 0x100,
        UiMode = 0x200,
        ScreenSize = 0x400,
        SmallestScreenSize = 0x800,
    }

    public enum Permission
    {
        Denied = -1,
        Granted = 0,
    }
}

namespace Android.Content
{
    [Flags]
    public enum ActivityFlags
    {
        GrantReadUriPermission = 1,
        GrantWriteUriPermission = 2,
    }

    public class Intent
    {
        public const string ActionOpenDocument = "android.intent.action.OPEN_DOCUMENT";
        public const string ActionOpenDocumentTree = "android.intent.action.OPEN_DOCUMENT_TREE";
        public const string CategoryOpenable = "android.intent.category.OPENABLE";

        public string Action { get; }
        public Android.Net.Uri Data { get; set; }
        public ActivityFlags Flags { get; set; }

        public Intent(string action)
        {
            Action = action;
        }

        /// <summary>
        /// AddCategory, SetType and PutExtra record nothing and only return the intent, unlike
        /// Android, where they set the category, MIME type and extra that the picker reads.
        /// </summary>
        public Intent AddCategory(string category) => this;

        public Intent SetType(string type) => this;

        public Intent PutExtra(string name, Android.Net.Uri value) => this;
    }

    public class ContentResolver
    {
        public Stream OpenInputStream(Android.Net.Uri uri) => File.OpenRead(uri.FilePath);

        /// <summary>
        /// The mode is ignored here, so the descriptor is always read-only, unlike Android, which
        /// honours modes such as "w" and "rw".
        /// </summary>
        public Android.OS.ParcelFileDescriptor OpenFileDescriptor(Android.Net.Uri uri, string mode)
        {
            return new Android.OS.ParcelFileDescriptor(File.OpenRead(uri.FilePath));
        }

        /// <summary>
        /// Does nothing in this stub, unlike Android, which keeps the URI grant across restarts.
        /// </summary>
        public void TakePersistableUriPermission(Android.Net.Uri uri, ActivityFlags modeFlags)
        {
        }
    }

    public class Context
    {
        public ContentResolver ContentResolver { get; } = new ContentResolver();

        /// <summary>
        /// Returns the activity itself here, unlike Android, which returns the application's own
        /// context.
        /// </summary>
        public Context ApplicationContext => this;
    }
}

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }

    public enum Result
    {
        Canceled = 0,
        Ok = -1,
    }

    public class Application : Android.Content.Context
    {
    }

    public class Activity : Android.Content.Context
    {
        public bool IsFinishing { get; private set; }

        internal void Create() => OnCreate(null);

        protected virtual void OnCreate(Android.OS.Bundle savedInstanceState)
        {
        }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Android.Content.Intent data)
        {
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults)
        {
        }

        /// <summary>
        /// The picker: on the next frame, a path read from stdin (blank, or naming nothing, cancels)
        /// comes back as the activity's result.
        /// </summary>
        public void StartActivityForResult(Android.Content.Intent intent, int requestCode)
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                bool tree = intent.Action == Android.Content.Intent.ActionOpenDocumentTree;
                Console.WriteLine((tree ? "Pick a folder" : "Pick a file") + " (a path under " + Phone.Storage + ", blank to cancel):");
                string path = Console.ReadLine()?.Trim();
                string named = Path.Combine(Phone.Storage, path ?? "");
                // A phone's picker offers only what exists: a path that names nothing cancels.
                if (!string.IsNullOrEmpty(path) && !(tree ? Directory.Exists(named) : File.Exists(named)))
                {
                    Console.WriteLine(path + ": names no " + (tree ? "folder" : "file"));
                    path = null;
                }
                if (string.IsNullOrEmpty(path))
                {
                    OnActivityResult(requestCode, Result.Canceled, null);
                    return;
                }
                var data = new Android.Content.Intent(intent.Action)
                {
                    Data = Android.Net.Uri.FromPath(tree ? "tree" : "document", path),
                    Flags = Android.Content.ActivityFlags.GrantReadUriPermission | Android.Content.ActivityFlags.GrantWriteUriPermission,
                };
                OnActivityResult(requestCode, Result.Ok, data);
            });
        }

        /// <summary>
        /// Only sets IsFinishing here, which Phone.Run watches; Android would also end and destroy
        /// the activity.
        /// </summary>
        public void Finish()
        {
            IsFinishing = true;
        }
    }
}

namespace Android.Gms.Ads
{
    /// <summary>Ads are not rebuilt: nothing to start.</summary>
    public static class MobileAds
    {
        public static void Initialize(Android.Content.Context context)
        {
        }
    }
}

namespace AndroidX.DocumentFile.Provider
{
    public class DocumentFile
    {
        readonly string path;

        public Android.Net.Uri Uri { get; }

        public string Name => Path.GetFileName(path);

        DocumentFile(string path, Android.Net.Uri uri)
        {
            this.path = path;
            Uri = uri;
        }

        public static DocumentFile FromTreeUri(Android.Content.Context context, Android.Net.Uri treeUri) => new DocumentFile(treeUri.FilePath, treeUri);

        public static DocumentFile FromSingleUri(Android.Content.Context context, Android.Net.Uri singleUri) => new DocumentFile(singleUri.FilePath, singleUri);

        public DocumentFile[] ListFiles()
        {
            if (!Directory.Exists(path)) return new DocumentFile[0];
            string[] entries = Directory.GetFileSystemEntries(path);
            // Entries are sorted ordinally here, whereas the platform promises no order.
            Array.Sort(entries, StringComparer.Ordinal);
            return Array.ConvertAll(entries, e => new DocumentFile(e, Android.Net.Uri.FromPath("document", e)));
        }
    }
}
