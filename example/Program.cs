// The caller's part: what a Delphi MIDAS client does with the COM object KNmRpslcBD.KNmRpslc.
// Usage: mono Example.exe HOST PORT USER
using System;
using KNmRpslcBD;

class Program
{
    static void Main(string[] args)
    {
        // One KNmRpslc object is used through two interfaces: IAppServerFacade for the Kactus
        // calls and Midas.IAppServer for the provider calls.
        KNmRpslc server = new KNmRpslc();
        IAppServerFacade facade = server;
        Midas.IAppServer midas = server;

        object dataOut;
        string error;
        // The server address has to be set before ProgramLogin; HOST and PORT are passed on as
        // text.
        facade.Set_Appserver(args[0], args[1]);
        int code = facade.ProgramLogin(new object[] { args[2] }, out dataOut, out error);
        Console.WriteLine("ProgramLogin: " + code + " " + error);
        if (code != 0)
            return;
        Console.WriteLine("Usuario: " + ((object[])dataOut)[0]);

        int errors, count;
        object owner = null, parameters = DBNull.Value;
        // The delta is text with one record per line, so this writes two records under the
        // Clientes provider.
        midas.AS_ApplyUpdates("Clientes", "1;Ana\n2;Luis", 0, out errors, ref owner);
        // A Count of -1 asks for every record, and count receives how many came back.
        Console.WriteLine("AS_GetRecords: " + midas.AS_GetRecords("Clientes", -1, out count, 0, null, ref parameters, ref owner) + " (" + count + ")");
        Console.WriteLine("AS_GetProviderNames: " + midas.AS_GetProviderNames());
        // parameters is reused here: AS_Execute sends this text for Clientes, and AS_GetParams
        // then asks for it back.
        parameters = "fecha=2026-12-10";
        midas.AS_Execute("Clientes", "update", ref parameters, ref owner);
        Console.WriteLine("AS_GetParams: " + midas.AS_GetParams("Clientes", ref owner));
        Console.WriteLine("AS_RowRequest: " + midas.AS_RowRequest("Clientes", "1;Ana", 0, ref owner));
        Console.WriteLine("AS_DataRequest: " + midas.AS_DataRequest("Clientes", new object[] { "a", "b" }));

        Console.WriteLine("Generic: " + facade.Generic(new object[] { "x", "y" }, out dataOut));
        Console.WriteLine("BuscarFechaServidor: " + facade.BuscarFechaServidor());
        // The reply is written to dataOut as an object[], printed below joined by commas.
        facade.BuscarPathProgramaArreglo(new object[] { "NMPROG" }, "", "U", args[2], out dataOut);
        Console.WriteLine("BuscarPathProgramaArreglo: " + string.Join(",", (object[])dataOut));
        facade.ActualizarSalidas("NMPROG");
        Console.WriteLine("GenerarRMT: " + facade.GenerarRMT(new object[] { "2026", "12" }));
        facade.AsignaEmpresa(new object[] { "EMP01" });
        facade.EjecutarSQL(new object[] { "select 1" }, out dataOut, out error);
        Console.WriteLine("EjecutarSQL: " + string.Join(",", (object[])dataOut));
        // The connection is released here; the Dispose test expects later calls on this object to
        // raise COMException.
        server.Dispose();
    }
}
