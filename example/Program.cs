/*
 * Drives the bridge as a COM client would: it points it at HOST and PORT and logs in as USER. It
 * then prints the server date, the rows or error of each further argument run as SQL, and the
 * record count of every provider. One KNmHeemp object serves through both of its interfaces and is
 * disposed on each exit.
 */
using System;
using System.Linq;
using ComAppServerBridge;

/// <summary>
/// Plays the COM client: Client.exe HOST PORT USER [SQL ...]
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        KNmHeemp bridge = new KNmHeemp();
        IComAppServerClient client = bridge;
        Midas.IAppServer appServer = bridge;

        client.Set_Appserver(args[0], args[1]);
        object dataOut;
        string error;
        int login = client.ProgramLogin(new object[] { args[2] }, out dataOut, out error);
        Console.WriteLine("ProgramLogin: " + login);
        // A result of 1 is a refused login, explained by the error text, and the program stops
        // with exit code 1.
        if (login == 1)
        {
            Console.WriteLine(error);
            bridge.Dispose();
            return 1;
        }
        Console.WriteLine("BuscarFechaServidor: " + client.BuscarFechaServidor());

        foreach (string sql in args.Skip(3))
        {
            object rows;
            if (client.EjecutarSQL(new object[] { sql }, out rows, out error) != 0)
                Console.WriteLine(error);
            else
                foreach (object[] row in (object[])rows)
                    Console.WriteLine(string.Join("\t", row));
        }

        string providers = (string)appServer.AS_GetProviderNames();
        Console.WriteLine("AS_GetProviderNames: " + providers);
        foreach (string provider in providers.Split(','))
        {
            int recsOut;
            object parameters = DBNull.Value, ownerData = null;
            // Count -1 asks for every row; only RecsOut is printed and the returned data packet is
            // dropped.
            appServer.AS_GetRecords(provider, -1, out recsOut, 0, null, ref parameters, ref ownerData);
            Console.WriteLine(provider + ": " + recsOut + " records");
        }
        bridge.Dispose();
        return 0;
    }
}
