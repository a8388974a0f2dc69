/*
 * Declares an interface with two settable boolean flags, IsUpdated and IsLocked.
 */
namespace PriveRa.Offline.Models
{
    public interface IXSyncable
    {
        bool IsUpdated { get; set; }
        bool IsLocked { get; set; }
    }
}
