namespace NorraRia.Datas.Databases.Booking.Interfaces;

/// <summary>
/// Booking elements (table bookingElt) with their buildings. Registered, but nothing calls it yet.
/// </summary>
public interface ITVTBookingEltRepository
{
}
