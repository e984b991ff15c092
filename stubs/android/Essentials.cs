// Stand-in for Xamarin.Essentials' Android members that MainActivity calls: platform hooks,
// device facts (Android 13) and runtime permissions, which are denied until asked and granted
// when asked.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.Content.PM;

namespace Xamarin.Essentials
{
    public enum PermissionStatus
    {
        Unknown,
        Denied,
        Disabled,
        Granted,
        Restricted,
    }

    public readonly struct DevicePlatform : IEquatable<DevicePlatform>
    {
        readonly string name;

        DevicePlatform(string name)
        {
            this.name = name;
        }

        public static DevicePlatform Android { get; } = new DevicePlatform("Android");
        public static DevicePlatform iOS { get; } = new DevicePlatform("iOS");

        public bool Equals(DevicePlatform other) => name == other.name;
        public override bool Equals(object obj) => obj is DevicePlatform other && Equals(other);
        public override int GetHashCode() => name?.GetHashCode() ?? 0;
        public override string ToString() => name;
        public static bool operator ==(DevicePlatform left, DevicePlatform right) => left.Equals(right);
        public static bool operator !=(DevicePlatform left, DevicePlatform right) => !left.Equals(right);
    }

    public static class DeviceInfo
    {
        /// <summary>
        /// Fixed at "13" in this stub, unlike Xamarin.Essentials, which reports the device's real
        /// version.
        /// </summary>
        public static string VersionString => "13";

        public static DevicePlatform Platform => DevicePlatform.Android;
    }

    public static class Platform
    {
        internal static Android.App.Activity Activity;
        internal static readonly HashSet<string> Granted = new HashSet<string>();
        static readonly Dictionary<int, TaskCompletionSource<PermissionStatus>> pending = new Dictionary<int, TaskCompletionSource<PermissionStatus>>();
        static int nextRequestCode = 1;

        public static void Init(Android.App.Activity activity, Android.OS.Bundle bundle)
        {
            Activity = activity;
        }

        /// <summary>Asks the user (here: grants) and hands the answer to the activity.</summary>
        internal static Task<PermissionStatus> Request(string[] permissions)
        {
            int code = nextRequestCode++;
            var tcs = new TaskCompletionSource<PermissionStatus>();
            pending[code] = tcs;
            Console.WriteLine("Permission requested: " + string.Join(", ", permissions));
            Activity.OnRequestPermissionsResult(code, permissions, Array.ConvertAll(permissions, p => Permission.Granted));
            return tcs.Task;
        }

        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            bool all = true;
            for (int i = 0; i < permissions.Length; i++)
            {
                if (grantResults[i] == Permission.Granted) Granted.Add(permissions[i]);
                else all = false;
            }
            if (pending.Remove(requestCode, out var tcs))
            {
                tcs.SetResult(all ? PermissionStatus.Granted : PermissionStatus.Denied);
            }
        }
    }

    public static class Permissions
    {
        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new()
            => new TPermission().CheckStatusAsync();

        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new()
            => new TPermission().RequestAsync();

        /// <summary>
        /// Always false here, unlike Xamarin.Essentials, which asks the activity whether a
        /// rationale should be shown.
        /// </summary>
        public static bool ShouldShowRationale<TPermission>() where TPermission : BasePermission, new() => false;

        public abstract class BasePermission
        {
            public abstract Task<PermissionStatus> CheckStatusAsync();

            public abstract Task<PermissionStatus> RequestAsync();
        }

        public class BasePlatformPermission : BasePermission
        {
            public virtual (string androidPermission, bool isRuntime)[] RequiredPermissions => new (string, bool)[0];

            /// <summary>
            /// The isRuntime flag is ignored here, so every listed permission counts as denied
            /// until it is requested, unlike Xamarin.Essentials, which grants non-runtime
            /// permissions once they are declared.
            /// </summary>
            public override Task<PermissionStatus> CheckStatusAsync()
            {
                foreach (var (permission, _) in RequiredPermissions)
                {
                    if (!Platform.Granted.Contains(permission)) return Task.FromResult(PermissionStatus.Denied);
                }
                return Task.FromResult(PermissionStatus.Granted);
            }

            public override Task<PermissionStatus> RequestAsync()
            {
                return Platform.Request(Array.ConvertAll(RequiredPermissions, p => p.androidPermission));
            }
        }

        public class StorageWrite : BasePlatformPermission
        {
            public override (string androidPermission, bool isRuntime)[] RequiredPermissions
                => new[] { (Android.Manifest.Permission.WriteExternalStorage, true) };
        }
    }
}
