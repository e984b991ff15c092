// Stand-in for the Android launcher: compiled into the app so that `dotnet run` starts the
// MainLauncher activity in a window, as the device would.
using System.Linq;
using System.Reflection;

namespace Android
{
    static class Launcher
    {
        static void Main()
        {
            var main = Assembly.GetExecutingAssembly().GetTypes().First(t =>
                t.GetCustomAttribute<global::Android.App.ActivityAttribute>()?.MainLauncher == true);
            Phone.Launch(main);
            Phone.Run();
        }
    }
}
