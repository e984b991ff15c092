/*
 * Declares platform services that shared code reaches through XPLib: files, resources, texture
 * loading, access checks and quitting the app.
 */
namespace GarsaNex
{
    public interface IXPLib
    {
        string FDefaultDir();
        void LoadTextureSub(byte[] texture);
        string GetFileContents();
        bool CheckAccess();
        bool GetAccess();
        string GetTextResource(string name);
        byte[] GetBinaryResource(string name);
        byte[] GetBinaryContents(string uri);
        void QuitApplication();
    }
}
