/*
 * Callback signature that passes a chosen DeviceColor to its subscriber.
 */
using inReach.Sync;
namespace SyncDesk.Mac.Nib
{
	public delegate void ColorChosenHandler(DeviceColor color);
}
