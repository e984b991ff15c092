/*
 * Exposes the platform's IXPLib implementation to shared code as static methods. The static
 * constructor resolves the implementation once through the Xamarin.Forms DependencyService. Each
 * method then passes its arguments and result straight through. The platform project must register
 * an implementation before any of these methods is first called.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace GarsaNex
{
    public class XPLib
    {
        /// <summary>
        /// Shared by all calls and set only in the static constructor.
        /// </summary>
        static IXPLib xplib;
        static XPLib()
        {
            xplib = DependencyService.Get<IXPLib>();
        }
        public static String FDefaultDir()
        {
            return xplib.FDefaultDir();
        }
        public static void LoadTextureSub(byte[] texture)
        {
            xplib.LoadTextureSub(texture);
        }
        public static String GetFileContents()
        {
            return xplib.GetFileContents();
        }
        public static bool CheckAccess()
        {
            return xplib.CheckAccess();
        }
        public static bool GetAccess()
        {
            return xplib.GetAccess();
        }
        public static String GetTextResource(string name)
        {
            return xplib.GetTextResource(name);
        }
        public static byte[] GetBinaryResource(string name)
        {
            return xplib.GetBinaryResource(name);
        }
        public static byte[] GetBinaryContents(string uri)
        {
            return xplib.GetBinaryContents(uri);
        }
        public static void QuitApplication()
        {
            xplib.QuitApplication();
        }
    }
}
