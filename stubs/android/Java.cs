// Stand-in for the Java streams, readers and StringBuilder that the app's Android code calls;
// they read the real files behind a descriptor.
using System.IO;
using System.Text;

namespace Java.Lang
{
    public class Exception : System.Exception
    {
    }

    public class StringBuilder
    {
        readonly System.Text.StringBuilder text = new System.Text.StringBuilder();

        public StringBuilder Append(string s)
        {
            text.Append(s);
            return this;
        }

        public override string ToString() => text.ToString();
    }
}

namespace Java.IO
{
    public class FileDescriptor
    {
        internal readonly Stream Stream;

        internal FileDescriptor(Stream stream)
        {
            Stream = stream;
        }
    }

    public class FileInputStream
    {
        readonly Stream stream;

        public FileInputStream(FileDescriptor fd)
        {
            stream = fd.Stream;
        }

        /// <summary>As in Java, -1 at the end of the file.</summary>
        public int Read(byte[] b, int off, int len)
        {
            int n = stream.Read(b, off, len);
            return n == 0 ? -1 : n;
        }

        public void Close()
        {
        }
    }

    public class Reader
    {
        internal TextReader Text;

        public void Close()
        {
        }
    }

    public class FileReader : Reader
    {
        public FileReader(FileDescriptor fd)
        {
            // UTF-8 as on Android; a byte order mark is kept as a character, as Java does.
            Text = new StreamReader(fd.Stream, new UTF8Encoding(false), false);
        }
    }

    public class BufferedReader : Reader
    {
        public BufferedReader(Reader reader)
        {
            Text = reader.Text;
        }

        public string ReadLine() => Text.ReadLine();
    }
}
