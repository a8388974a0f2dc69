// Stands in for the called members of Xamarin.Essentials (DeviceInfo.Platform, DevicePlatform,
// MainThread, Permissions): the phone is an Android phone, its main thread is Xamarin.Forms'
// (Device), and the permissions asked for are granted.
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Xamarin.Essentials
{
    public static class DeviceInfo
    {
        public static DevicePlatform Platform => DevicePlatform.Android;
    }

    public readonly struct DevicePlatform : IEquatable<DevicePlatform>
    {
        private readonly string name;

        private DevicePlatform(string name)
        {
            this.name = name;
        }

        public static DevicePlatform Android { get; } = new DevicePlatform("Android");

        public static DevicePlatform iOS { get; } = new DevicePlatform("iOS");

        public static DevicePlatform UWP { get; } = new DevicePlatform("UWP");

        public static bool operator ==(DevicePlatform left, DevicePlatform right) => left.Equals(right);

        public static bool operator !=(DevicePlatform left, DevicePlatform right) => !left.Equals(right);

        public bool Equals(DevicePlatform other) => name == other.name;

        public override bool Equals(object obj) => obj is DevicePlatform other && Equals(other);

        public override int GetHashCode() => name?.GetHashCode() ?? 0;

        public override string ToString() => name ?? string.Empty;
    }

    public static class MainThread
    {
        /// <summary>Runs action now when called on the main thread, else queues it there.</summary>
        public static void BeginInvokeOnMainThread(Action action)
        {
            if (Device.IsInvokeRequired)
            {
                Device.BeginInvokeOnMainThread(action);
            }
            else
            {
                action();
            }
        }
    }

    public enum PermissionStatus
    {
        Unknown,
        Granted
    }

    public static class Permissions
    {
        public sealed class StorageWrite
        {
        }

        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() => Task.FromResult(PermissionStatus.Granted);

        public static Task<PermissionStatus> RequestAsync<TPermission>() => Task.FromResult(PermissionStatus.Granted);
    }
}
