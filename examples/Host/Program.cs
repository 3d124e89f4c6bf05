using System;
using Dorvara.Licensing.ClientDialog;
using Dorvara.Plugins.Authorizer;

/// <summary>
/// The host's part: it shows the library's messages and dialog, then asks for a licence and ends the session.
/// </summary>
public static class Program
{
    public static void Main()
    {
        Authorizer.ShowMessageBoxCallback = delegate(string message, string title)
        {
            Console.WriteLine("[" + title + "] " + message);
        };
        Authorizer.ShowDialogCallback = delegate(ref Parameters parameters)
        {
            Console.WriteLine("Licence dialog for server '" + parameters.licenseServerAddress + "', machine '" +
                              parameters.hardwareId + "', licences " + parameters.licenseCount);
            return false;
        };

        Console.WriteLine("CheckLicense: " + Authorizer.CheckLicense());
        Console.WriteLine("EndSession: " + Authorizer.EndSession());
    }
}
