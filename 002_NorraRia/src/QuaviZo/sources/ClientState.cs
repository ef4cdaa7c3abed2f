using System;
using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// Live session of a player (or of an admin) as kept by the state manager. It is stored in
    /// DeviceStates through ToDeviceState; times are local here and UTC in the table.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class ClientState
    {
        public int id;
        public int type;
        public int companyId;
        public string name = "";
        public string etat = "";
        public string etatError = "";
        public string etatDownload = "";
        public string command;
        public int tdCommand;
        public DateTime lastSaved = DateTime.Now;
        public int level;
        public int roomID;
        public int averti;

        public ClientState(int id, int type, int companyId, string name)
        {
            this.id = id;
            this.type = type;
            this.companyId = companyId;
            this.name = name ?? "";
        }

        public DeviceState ToDeviceState()
        {
            return new DeviceState
            {
                DeviceId = id,
                CompanyId = companyId,
                LastUpdateTime = lastSaved.ToUniversalTime(),
                CurrentState = etat,
                ErrorState = etatError,
                DownloadState = etatDownload,
                Extra = new ExtraDeviceState
                {
                    DeviceType = type,
                    RoomId = roomID,
                    scheduleLevel = level,
                    NotificationStatus = averti,
                    PendingCommand = command,
                    CommandTime = string.IsNullOrEmpty(command) ? default : DateTime.UtcNow
                }
            };
        }
    }
}
