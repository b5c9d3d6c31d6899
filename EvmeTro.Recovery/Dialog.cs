using System.Runtime.InteropServices;

namespace EvmeTro.Recovery;

static class Dialog
{
    /// <summary>Shows a Windows message box and returns the id of the button pressed (IDYES is 6, IDNO 7).</summary>
    [DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = CharSet.Unicode)]
    public static extern int MessageBox(nint owner, string text, string caption, uint flags);
}
