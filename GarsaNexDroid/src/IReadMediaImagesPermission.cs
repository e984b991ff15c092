namespace GarsaNex.Droid.LANRODEXGlobal
{
    /// <summary>
    /// Marks the permission that MainActivity asks for to read media images on Android 13 and
    /// later.
    /// </summary>
    public interface IReadMediaImagesPermission
    {
    }
}
