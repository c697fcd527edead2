using System.Runtime.InteropServices;

namespace OpenRouterProxy;

internal static class UnixNative
{
    /// <summary>
    /// The effective user id of this process (geteuid); 0 is root.
    /// </summary>
    [DllImport("libc", EntryPoint = "geteuid")]
    public static extern uint GetEffectiveUserId();
}
