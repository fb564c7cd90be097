// The desktop client's part: connect, log in, send a row, read the provider back.
// Usage: dotnet run --project examples/Client -- HOST PORT USER PASSWORD
using System;
using KNmPcmanBD;

using (var server = new KNmPcman())
{
    server.Set_Appserver(args[0], args[1]);
    int result = server.ProgramLogin(new object[] { args[2], args.Length > 3 ? args[3] : "" }, out object data, out string error);
    Console.WriteLine($"ProgramLogin: {result}, data: {Show(data)}, error: {error}");
    if (result == 0)
    {
        object ownerData = null, parameters = DBNull.Value;
        server.AS_ApplyUpdates("Clientes", new object[] { new object[] { 1, "Ana" } }, 0, out int errors, ref ownerData);
        object rows = server.AS_GetRecords("Clientes", -1, out int count, 0, null, ref parameters, ref ownerData);
        Console.WriteLine($"AS_GetRecords: {count} rows: {Show(rows)}");
        Console.WriteLine($"BuscarFechaServidor: {server.BuscarFechaServidor()}");
    }
}

static string Show(object value)
{
    return value is object[] items ? "{" + string.Join(", ", Array.ConvertAll(items, Show)) + "}" : value?.ToString() ?? "null";
}
