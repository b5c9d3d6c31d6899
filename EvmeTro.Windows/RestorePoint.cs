/*
 * Asks Windows, through the WMI SystemRestore class, to create a restore point and returns a
 * message describing the outcome instead of throwing. Create reads the highest restore-point
 * sequence number before and after the call, so a success code with no new point is reported as
 * skipped.
 */
using System.Globalization;
using System.Management;

namespace EvmeTro.Windows;

public static class RestorePoint
{
    public static string Create(string description)
    {
        var before = Latest();
        var root = new ManagementScope(@"\\.\root\default");
        using var manager = new ManagementClass(root, new ManagementPath("SystemRestore"), null);
        using var parameters = manager.GetMethodParameters("CreateRestorePoint");
        parameters["Description"] = description;
        parameters["RestorePointType"] = 12;
        parameters["EventType"] = 100;
        using var result = manager.InvokeMethod("CreateRestorePoint", parameters, null);
        // A nonzero return code yields a message rather than an exception.
        var code = Convert.ToUInt32(result["ReturnValue"], CultureInfo.InvariantCulture);
        if (code != 0) return $"Windows did not create a restore point (code {code}); System Protection may be off. EvmeTro's journal still holds every original value.";
        // With 41 before, a latest number of 42 reports creation, while 41 again reports the skip.
        return Latest() > before
            ? "Windows restore point created."
            : "Windows skipped the restore point because one was created in the last 24 hours. EvmeTro's journal still holds every original value.";
    }

    static uint Latest()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(new ManagementScope(@"\\.\root\default"), new ObjectQuery("SELECT SequenceNumber FROM SystemRestore"));
            uint latest = 0;
            foreach (ManagementBaseObject row in searcher.Get()) using (row) latest = Math.Max(latest, Convert.ToUInt32(row["SequenceNumber"], CultureInfo.InvariantCulture));
            return latest;
        }
        catch (ManagementException) { return 0; }
    }
}
