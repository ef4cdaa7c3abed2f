/*
 * Declares async access to stored device state, keyed by int device id, in two shapes: the lighter
 * PlayerPCState and the fuller DeviceState. Reads come singly, as lists or as a dictionary keyed
 * by int; writes cover single states, bulk notification status, pending commands, counts and
 * deletes.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using QuaviZo.sources;

namespace NorraRia.Datas.DatabasesDevices.Interfaces
{
    public interface IDeviceStateRepository
    {
        Task<PlayerPCState> GetDeviceStateAsync(int deviceId);
        Task<DeviceState> GetDeviceStateFullAsync(int deviceId);
        Task<List<DeviceState>> GetAllDeviceStatesFullAsync();
        Task<List<PlayerPCState>> GetAllDeviceStatesAsync();
        Task<Dictionary<int, PlayerPCState>> GetAllDeviceStatesDictionaryAsync();
        /// <summary>
        /// resetStartTime defaults to true, so a caller that must keep the existing start time has
        /// to pass false explicitly.
        /// </summary>
        Task<bool> UpdateDeviceStateAsync(DeviceState state, bool resetStartTime = true);
        Task<bool> UpdateAllDevicesNotificationStatusAsync(int status);
        Task<bool> UpdateNotificationStatusForLevelAsync(int level);
        Task<bool> UpdatePendingCommandForRoomAsync(int roomId, string command);
        Task<bool> UpdatePendingCommandForAllDevicesAsync(string command);
        Task<int> CountDevicesByScheduleLevelAsync(int level);
        Task<int> CountDevicesOfTypeAsync(int deviceType);
        Task<bool> DeleteDeviceStateAsync(int deviceId);
        Task<bool> DeleteAllDeviceStatesAsync();
    }
}
