namespace ORKIT
{
    /// <summary>
    /// Solid numbers for ShapeWorker's buffers; the same numbers as Shape.SHAPETYPE_*, with SQUARE
    /// for the polygon square.
    /// </summary>
    public static class Types
    {
        public const int CUBE = 0;
        public const int SPHERE = 1;
        public const int CYLINDER = 2;
        public const int CIRCLE = 3;
        public const int CONE = 5;
        public const int HEMISPHERE = 8;
        public const int HEMISPHERE2 = 9;
        public const int SQUARE = 13;
        public const int DISK = 14;
        public const int RSPHERE = 15;
        public const int TEXTURE_CODE = 0x80;
    }
}
