using System;
using System.Collections.Generic;
using NorraRia.Models.Solum;

namespace NorraRia.Datas.Common.Services.EpaperBooking.Models
{
    /// <summary>
    /// État calculé d'un écran ePaper : une salle (single_room) ou un étage (floor_summary, Rooms)
    /// </summary>
    public class EpaperState
    {
        public int ScreenId { get; set; }
        public string? ScreenType { get; set; }
        public string? RoomName { get; set; }
        public DateTime CalculatedAt { get; set; }
        public DateTime ReferenceTime { get; set; }
        public EpaperStateInfo? CurrentState { get; set; }
        public EpaperStateInfo? NextState { get; set; }
        public DateTime? ScheduleSwitchAt { get; set; }
        public List<EpaperRoomState>? Rooms { get; set; }

        /// <summary>
        /// Pages envoyées au label Solum, conservées avec l'état
        /// </summary>
        public SolumImageCache? SolumCache { get; set; }

        /// <summary>
        /// Vrai si ce qui est affiché diffère de l'état déjà envoyé (ou si rien n'a été envoyé)
        /// </summary>
        public bool HasChangedFrom(EpaperState? lastSent)
        {
            if (lastSent == null)
                return true;

            if (ScreenType != lastSent.ScreenType
                || RoomName != lastSent.RoomName
                || ScheduleSwitchAt != lastSent.ScheduleSwitchAt
                || !EpaperStateInfo.SameAs(CurrentState, lastSent.CurrentState)
                || !EpaperStateInfo.SameAs(NextState, lastSent.NextState))
                return true;

            var rooms = Rooms ?? new List<EpaperRoomState>();
            var lastRooms = lastSent.Rooms ?? new List<EpaperRoomState>();
            if (rooms.Count != lastRooms.Count)
                return true;

            for (int i = 0; i < rooms.Count; i++)
            {
                if (rooms[i].RoomId != lastRooms[i].RoomId
                    || rooms[i].DisplayName != lastRooms[i].DisplayName
                    || rooms[i].ScheduleSwitchAt != lastRooms[i].ScheduleSwitchAt
                    || !EpaperStateInfo.SameAs(rooms[i].CurrentState, lastRooms[i].CurrentState)
                    || !EpaperStateInfo.SameAs(rooms[i].NextState, lastRooms[i].NextState))
                    return true;
            }

            return false;
        }
    }

    /// <summary>
    /// État d'une salle dans un écran floor_summary
    /// </summary>
    public class EpaperRoomState
    {
        public int RoomId { get; set; }
        public string? RoomName { get; set; }
        public string? DisplayName { get; set; }
        public EpaperStateInfo? CurrentState { get; set; }
        public EpaperStateInfo? NextState { get; set; }
        public DateTime? ScheduleSwitchAt { get; set; }
    }

    /// <summary>
    /// Un état affiché : "free" ou "occupied", avec sa plage et le texte à afficher
    /// </summary>
    public class EpaperStateInfo
    {
        public string? Status { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public DateTime? DisplayUntil { get; set; }
        public EpaperEventInfo? Image { get; set; }

        internal static bool SameAs(EpaperStateInfo? a, EpaperStateInfo? b)
        {
            if (a == null || b == null)
                return a == b;

            return a.Status == b.Status
                && a.StartTime == b.StartTime
                && a.EndTime == b.EndTime
                && a.DisplayUntil == b.DisplayUntil
                && a.Image?.Title == b.Image?.Title
                && a.Image?.Subtitle == b.Image?.Subtitle;
        }
    }

    /// <summary>
    /// Texte de l'événement affiché
    /// </summary>
    public class EpaperEventInfo
    {
        public string? Title { get; set; }
        public string? Subtitle { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
    }
}
