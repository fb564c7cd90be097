// Stand-in of the application server: the answers of one session (one TCP connection), made from
// what each operation was sent. Providers are kept in memory and shared by the sessions.
using System;
using System.Collections.Generic;
using System.Linq;
using KNmPcmanBD.ServiceReference;

namespace StandInAppServer
{
    class Provider
    {
        public readonly List<object> Rows = new List<object>();
        public object Params;
    }

    class Session : IKNmPcmanWCF
    {
        readonly AppServer server;

        public bool LoggedIn { get; private set; }
        public object Company { get; private set; }

        public Session(AppServer server)
        {
            this.server = server;
        }

        /// <summary>Formats a value for the server's log line.</summary>
        public static string Show(object value)
        {
            return value is object[] items ? "{" + string.Join(", ", items.Select(Show)) + "}" : value?.ToString() ?? "null";
        }

        Provider Find(string name)
        {
            name = name ?? "";
            lock (server.Providers)
            {
                if (!server.Providers.TryGetValue(name, out Provider provider))
                    server.Providers[name] = provider = new Provider();
                return provider;
            }
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            // Unlike a DataSnap provider, this appends the delta's items as rows, ignores
            // MaxErrors and OwnerData, and always reports no errors.
            Provider provider = Find(ProviderName);
            lock (provider)
                provider.Rows.AddRange((object[])Delta);
            ErrorCount = 0;
            return null;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            Provider provider = Find(ProviderName);
            lock (provider)
            {
                provider.Params = Params;
                // Options, CommandText and OwnerData are ignored; any negative Count returns every
                // row.
                object[] rows = provider.Rows.Take(Count >= 0 ? Count : int.MaxValue).ToArray();
                RecsOut = rows.Length;
                return rows;
            }
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            return Data;
        }

        /// <summary>
        /// The names in one comma-separated string: the contract declares no known types for this
        /// operation, so a client cannot read an array here.
        /// </summary>
        public object AS_GetProviderNames()
        {
            lock (server.Providers)
                return string.Join(",", server.Providers.Keys);
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            return Find(ProviderName).Params;
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            return Row;
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Find(ProviderName).Params = Params;
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            string user = pDataIN?.ElementAtOrDefault(0) as string, password = pDataIN?.ElementAtOrDefault(1) as string;
            if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password))
            {
                pDataOUT = null;
                pStError = "Usuario y clave son obligatorios";
                return 1;
            }
            LoggedIn = true;
            pDataOUT = new object[] { user };
            pStError = "";
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            pDataOUT = pArrPrograma.Select(p => (object)("programas/" + p + ".exe")).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Company = pDataIN[0];
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pDataOUT = pDataIN;
            pStError = "";
            return 0;
        }
    }
}
