/*
 * Android side of the app's cross-platform service, registered with Xamarin.Forms'
 * DependencyService so shared code can reach platform features. Most members go through the static
 * MainActivity instance. The file and folder pickers only launch an intent with request code 7007
 * or 7008 and return at once, so the user's choice is not returned by these methods.
 */
#nullable enable
#pragma warning disable CA1416

using Android.App;
using Android.Net;
using GarsaNex;
using AndroidX.DocumentFile.Provider;
using System.IO;
using Android.OS;
using Android.Provider;
using Android.Opengl;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms;

[assembly: Dependency(typeof(GarsaNex.Droid.XPLib))]

namespace GarsaNex.Droid
{
    public class XPLib: IXPLib
    {
        public string FDefaultDir() => "/storage/emulated/0/DownLoad/LANRODEX_Projects/";

        /// <summary>
        /// Decodes the encoded image bytes and uploads them at mip level 0 to whichever
        /// GL_TEXTURE_2D is bound, so the caller needs a current GL context and a bound texture.
        /// </summary>
        public void LoadTextureSub(byte[]  texture)
        {
            using var ms = new MemoryStream(texture);
            var bmp = Android.Graphics.BitmapFactory.DecodeStream(ms);

            GLUtils.TexImage2D(Android.Opengl.GLES20.GlTexture2d, 0, bmp, 0);
            // Once TexImage2D has copied the pixels, the bitmap's native memory can be released.
            bmp.Recycle();
        }

        public string GetFileContents()
        {
            var intent = new Android.Content.Intent(Android.Content.Intent.ActionOpenDocument);
            intent.AddCategory(Android.Content.Intent.CategoryOpenable);
            intent.SetType("*/*");

            var activity = Xamarin.Forms.Forms.Context as FormsAppCompatActivity;
            activity.StartActivityForResult(intent, 7007);
            // Always returns an empty string, not the picked file's contents.
            return "";
        }

        public bool CheckAccess()
        {
            var actorsDocuments = DocumentFile.FromTreeUri(MainActivity.activity, Uri.Parse(MainActivity.actorUriString));
            // Access counts as granted only when the stored tree lists at least one file, so an
            // empty folder gives false.
            if (actorsDocuments.ListFiles().Length > 0)
            {
                MainActivity.activity.actorsUri = Uri.Parse(MainActivity.actorUriString);
                return true;
            }
            return false;
        }
        public bool GetAccess()
        {
            var intent = new Android.Content.Intent(Android.Content.Intent.ActionOpenDocumentTree);
            intent.PutExtra(DocumentsContract.ExtraInitialUri, Uri.Parse(MainActivity.actorUriString));
            var activity = Xamarin.Forms.Forms.Context as FormsAppCompatActivity;
            activity.StartActivityForResult(intent, 7008);
            // Always returns true, whatever the user picks.
            return true;
        }

        public byte[]? GetBinaryContents(string uri)
        {
            byte[]? bytes = null;
            // Any failure to open or copy the stream leaves bytes null.
            try
            {
                using var stream = MainActivity.activity.ContentResolver.OpenInputStream(Uri.Parse(uri));
                MemoryStream memoryStream = new MemoryStream();
                stream.CopyTo(memoryStream);
                stream.Close();
                bytes = memoryStream.ToArray();
            }
            catch (System.Exception)
            {
            }

            return bytes;
        }

        public string GetTextResource(string name)
        {
            return  MainActivity.activity.GetTextResource(name);
        }
        public byte[]? GetBinaryResource(string name)
        {
            return MainActivity.activity.GetBinaryResource(name);
        }

        public void QuitApplication()
        {
            MainActivity.activity.Finish();
        }

    }

}
