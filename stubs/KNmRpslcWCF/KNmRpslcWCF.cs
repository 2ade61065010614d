// Stand-in for the Kactus application server, which can't be had here: it hosts the first commit's
// IKNmRpslcWCF contract, one instance per session, and computes every reply from what it was sent.
// A data packet is text, one record per line.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using KNmRpslcBD.ServiceReference;

namespace KNmRpslcWCF
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    public class KNmRpslcWCF : IKNmRpslcWCF
    {
        static readonly Dictionary<string, List<string>> records = new Dictionary<string, List<string>>();
        static readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
        string user;
        object company;

        void CheckLogin()
        {
            if (user == null)
                throw new FaultException("Sesion no iniciada");
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            string name = pDataIN != null && pDataIN.Length > 0 ? pDataIN[0] as string : null;
            pDataOUT = null;
            if (string.IsNullOrEmpty(name))
            {
                pStError = "Usuario requerido";
                return 1;
            }
            user = name;
            pDataOUT = new object[] { user };
            pStError = "";
            return 0;
        }

        public DateTime BuscarFechaServidor()
        {
            CheckLogin();
            return DateTime.Now;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            CheckLogin();
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            CheckLogin();
            company = pDataIN[0];
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            CheckLogin();
            pDataOUT = new object[] { company, pDataIN[0] };
            pStError = "";
            return 0;
        }

        public int GenerarRMT(object[] pDataIN)
        {
            CheckLogin();
            return pDataIN.Length;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            CheckLogin();
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            CheckLogin();
            pDataOUT = pArrPrograma;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            CheckLogin();
            lock (records)
            {
                if (!records.ContainsKey(ProviderName))
                    records[ProviderName] = new List<string>();
                records[ProviderName].AddRange(((string)Delta).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
            }
            ErrorCount = 0;
            return null;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            CheckLogin();
            lock (records)
            {
                List<string> all;
                records.TryGetValue(ProviderName, out all);
                string[] found = (all ?? new List<string>()).Take(Count < 0 ? int.MaxValue : Count).ToArray();
                RecsOut = found.Length;
                return string.Join("\n", found);
            }
        }

        public object AS_GetProviderNames()
        {
            CheckLogin();
            lock (records)
                return string.Join(",", records.Keys);
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            CheckLogin();
            lock (parameters)
                parameters[ProviderName] = Params;
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            CheckLogin();
            lock (parameters)
            {
                object found;
                parameters.TryGetValue(ProviderName, out found);
                return found;
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            CheckLogin();
            return Row;
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            CheckLogin();
            return string.Join(",", Data);
        }

        public static ServiceHost Open(int port)
        {
            ServiceHost host = new ServiceHost(typeof(KNmRpslcWCF));
            host.AddServiceEndpoint(typeof(IKNmRpslcWCF), new NetTcpBinding(SecurityMode.None), "net.tcp://localhost:" + port + "/IKNmRpslcWCF", new Uri("net.tcp://127.0.0.1:" + port + "/IKNmRpslcWCF"));
            host.Description.Behaviors.Find<ServiceDebugBehavior>().IncludeExceptionDetailInFaults = true;
            host.Open();
            return host;
        }

        static void Main(string[] args)
        {
            ServiceHost host = Open(int.Parse(args[0]));
            Console.WriteLine("Servidor de aplicaciones (sustituto) escuchando en el puerto " + args[0] + "; Enter para terminar");
            Console.ReadLine();
            host.Close();
        }
    }
}
