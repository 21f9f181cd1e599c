/*
 * Win32 LASTINPUTINFO layout; cbSize must hold the structure's byte size.
 */
using System.Runtime.InteropServices;

namespace WSMAgent.Infrastructure.Interop
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }
}
