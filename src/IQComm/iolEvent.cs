/*
 * Event attribute codes fill separate bit ranges (mode bits 6–7, type 4–5, source bit 3, instance
 * 0–2), so they can be OR-combined without overlap.
 */
namespace IQComm
{
public enum IOLEventInstance
{ Unknown = 0x00, PL = 0x01, DL = 0x02, AL = 0x03, Application = 0x04 }
public enum IOLEventMode
{ Reserved = 0x00, SingleShot = 0x40, Disappears = 0x80, Appears = 0xc0 }
public enum IOLEventSource
{ Remote = 0x00, Local = 0x08 }
public enum IOLEventType
{ Reserved = 0x00, Notification = 0x10, Warning = 0x20, Error = 0x30 }

}
