// Stands in for the NuGet package Xam.Plugin.DeviceInfo (namespace Plugin.DeviceInfo): the
// device's id, the same on every start on this machine for this user.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Plugin.DeviceInfo
{
    public static class CrossDeviceInfo
    {
        public static DeviceInfoImplementation Current { get; } = new DeviceInfoImplementation();
    }

    public sealed class DeviceInfoImplementation
    {
        /// <summary>A GUID made from the machine's and the user's names.</summary>
        public string Id { get; } = MakeId();

        private static string MakeId()
        {
            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "/" + Environment.UserName));
                return new Guid(hash).ToString();
            }
        }
    }
}
