/*
 * Groups integer constants for window messages, window style bits and play states, plus an enum of
 * device connection kinds and the delegate type an overlay callback must match.
 */
using System;

namespace PelnoVo
{
/// <summary>
/// interface to the overlayManager
/// </summary>
public delegate bool OverlayManagerCallback(Object Sender,int lParam,int wParam);


struct WINPROC
{
    public const int WM_USER = 0x0400;
    public const int WM_USER_MAX = 0x0463;
    public const int WM_NOTIFY = 0x004E;
    public const int PB_CUSTOM1 = 0x0400;
    public const int PB_CUSTOM2 = 0x0401;
    /// <summary>
    /// Each custom code is an offset from PB_CUSTOM1, so PB_CUSTOM70 is 0x0400 + 69 = 0x0445, which
    /// is still below WM_USER_MAX (0x0463).
    /// </summary>
    public const int PB_CUSTOM70 = (PB_CUSTOM1 + 69);
    public const int PB_CUSTOM71 = (PB_CUSTOM1 + 70);
    public const int PB_CUSTOM72 = (PB_CUSTOM1 + 71);
    public const int PB_CUSTOM73 = (PB_CUSTOM1 + 72);
    public const int PB_CUSTOM74 = (PB_CUSTOM1 + 73);
    public const int PB_CUSTOM75 = (PB_CUSTOM1 + 74);
    public const int PB_CUSTOM76 = (PB_CUSTOM1 + 75);
}

struct THPWINSTYLE
{
    public const int DEFAULT = -1;
    public const int NOSTYLE = 0x00;
    /// <summary>
    /// Each style is a single bit (1, 2, 4), so styles can be combined with bitwise OR.
    /// </summary>
    public const int WS_CHILD = 0x01;
    public const int WS_CLIPSIBLINGS = 0x02;
    public const int WS_CLIPCHILDREN = 0x04;
}

struct THPSTATE
{
    public const int ERROR = -1;
    public const int IDLE = 0;
    public const int PLAY = 1;
    public const int STOP = 2;
}

enum VTXTDEVICETYPE
{
        /// <summary>
        /// The first member is 0, so an unset value of this type reads as VTXTDEVICE_UNKNOWN.
        /// </summary>
        VTXTDEVICE_UNKNOWN,
        VTXTDEVICE_COM,
        VTXTDEVICE_TCP
}

}
