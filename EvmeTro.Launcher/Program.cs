/*
 * Checks for a valid licence and then starts the main EvmeTro.exe from the launcher's own folder.
 * It first refreshes the shared LicenseSession with no key, and while that fails it shows the
 * session's last error, reads a hidden key and refreshes again with it. Escape or an empty key
 * exits with 1, and success launches the app and returns 0. Any exception prints a help message
 * and returns 1.
 */
using System.Diagnostics;
using EvmeTro.Windows;
Console.Title = "EvmeTro — Licence activation";
Console.WriteLine("EVMETRO\nOne personal licence · one PC\nInternet is required to start and periodically while using paid features.\nType RECOVERY at the key prompt to restore settings without a licence.\n");
try
{
    var ok = await LicenseSession.Current.RefreshAsync();
    while (!ok)
    {
        Console.WriteLine(LicenseSession.Current.LastError);
        Console.Write("EvmeTro licence key (hidden): ");
        var key = new System.Text.StringBuilder();
        while (true)
        {
            // Passing true stops the key from echoing. Printable characters are kept up to 100 and
            // other control keys are ignored.
            var info = Console.ReadKey(true);
            if (info.Key == ConsoleKey.Enter)
            {
                break;
            }
            if (info.Key == ConsoleKey.Escape)
            {
                return 1;
            }
            if (info.Key == ConsoleKey.Backspace)
            {
                if (key.Length > 0)
                {
                    // The length guard keeps Backspace on an empty key from making the length
                    // negative.
                    key.Length--;
                }
                continue;
            }
            if (!char.IsControl(info.KeyChar) && key.Length < 100)
            {
                key.Append(info.KeyChar);
            }
        }
        // Echo is off, so the cursor is still on the prompt line until this newline.
        Console.WriteLine();
        var typed = key.ToString().Trim();
        // The recovery word is matched after trimming, in any case, before the empty check. It
        // starts the recovery console without touching the licence.
        if (typed.Equals("RECOVERY", StringComparison.OrdinalIgnoreCase))
        {
            Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "EvmeTro.Recovery.exe"), "--interactive") { UseShellExecute = true });
            return 0;
        }
        if (typed.Length == 0)
        {
            return 1;
        }
        Console.WriteLine("Checking licence…");
        ok = await LicenseSession.Current.RefreshAsync(typed);
    }
    Console.WriteLine("Licence accepted. Opening EvmeTro…");
    Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "EvmeTro.exe")) { UseShellExecute = true });
    return 0;
}
catch (Exception)
{
    // This also catches failures from RefreshAsync and from starting either executable.
    Console.WriteLine("EvmeTro could not start. Extract the entire ZIP first, then try again. Recovery is available through EvmeTro.Recovery.exe --interactive.");
    return 1;
}
