/*
 * Callback signature that hands one IMEI string to its subscriber.
 */
namespace SyncDesk.Mac.Nib
{
    public delegate void GotIMEIHandler(string IMEI);
}
