/*
 * Maps a DeviceStates row to and from the in-memory ClientState, with the extended fields kept as
 * XML in StateData. Loading a row sets StateData, whose setter parses the XML into Extra. Before a
 * save, UpdateExtraState serializes Extra back. ToClientState turns the stored UTC time into local
 * time, the reverse of ClientState.ToDeviceState.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

namespace QuaviZo.sources
{
    /// <summary>
    /// A row of DeviceStates. StateData is the XML form of Extra: setting it fills Extra, and
    /// UpdateExtraState writes Extra back into it.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class DeviceState
    {
        /// <summary>
        /// Built once and shared, because building an XmlSerializer is costly; both the setter and
        /// UpdateExtraState use it.
        /// </summary>
        private static readonly XmlSerializer _serializer = new XmlSerializer(typeof(ExtraDeviceState));
        private string? _stateData;

        public int DeviceId { get; set; }
        public DateTime LastUpdateTime { get; set; }
        public int CompanyId { get; set; }
        public string? CurrentState { get; set; }
        public string? ErrorState { get; set; }
        public string? DownloadState { get; set; }
        public DateTime StartTime { get; set; }
        public ExtraDeviceState Extra { get; set; } = new ExtraDeviceState();

        public string? StateData
        {
            get => _stateData;
            set
            {
                _stateData = value;
                // Reset first, so a null, empty or unreadable value leaves defaults rather than
                // the previous row's data.
                Extra = new ExtraDeviceState();
                if (string.IsNullOrEmpty(value)) return;
                try
                {
                    using var reader = new StringReader(value);
                    // A null result still yields a fresh object, so Extra is never null after this
                    // setter.
                    Extra = (ExtraDeviceState?)_serializer.Deserialize(reader) ?? new ExtraDeviceState();
                }
                catch (InvalidOperationException)
                {
                    // XML illisible : Extra reste vide
                }
            }
        }

        public void UpdateExtraState()
        {
            Extra ??= new ExtraDeviceState();
            using var writer = new StringWriter();
            _serializer.Serialize(writer, Extra);
            // Writes the backing field, not the property, so the setter does not re-parse the XML
            // just produced and replace Extra.
            _stateData = writer.ToString();
        }

        public ClientState ToClientState()
        {
            var extra = Extra ?? new ExtraDeviceState();
            // LastUpdateTime is marked UTC before conversion, so a value read with unspecified
            // kind is still shifted: a stored 10:00 becomes 12:00 on a UTC+2 machine.
            return new ClientState(DeviceId, extra.DeviceType, CompanyId, "")
            {
                etat = CurrentState ?? "",
                etatError = ErrorState ?? "",
                etatDownload = DownloadState ?? "",
                lastSaved = DateTime.SpecifyKind(LastUpdateTime, DateTimeKind.Utc).ToLocalTime(),
                level = extra.scheduleLevel,
                roomID = extra.RoomId,
                averti = extra.NotificationStatus,
                command = extra.PendingCommand,
                tdCommand = (int)extra.CommandTime.Ticks
            };
        }
    }

    /// <summary>
    /// Extended state stored as XML in DeviceStates.StateData; the SQL reads its elements by name.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class ExtraDeviceState
    {
        public int DeviceType { get; set; }
        public int RoomId { get; set; }
        public int scheduleLevel { get; set; }
        public int NotificationStatus { get; set; }
        public string? PendingCommand { get; set; }
        public DateTime CommandTime { get; set; }
    }
}
