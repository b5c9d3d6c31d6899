/*
 * Passes the arguments to HelperHost.RunAsync and returns its exit code, or 1 on any exception.
 */
using EvmeTro.Windows;

namespace EvmeTro.Helper;

class Program
{
    static async Task<int> Main(string[] args)
    {
        try
        {
            return await HelperHost.RunAsync(args);
        }
        catch
        {
            return 1;
        }
    }
}
