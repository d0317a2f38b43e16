// Stand-in for the application server that KNmRafac talks to, which can't be had here. It hosts
// the contract IKNmRafacWCF over net.tcp with one in-memory SQLite database per host, and computes
// each answer from what it was sent.
// Started as: AppServer.exe <port> <user> <password>; it runs until its standard input ends.
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Mono.Data.Sqlite;
using KactusDiscovery;
using KNmRafacBD.ServiceReference;

namespace AppServer
{
    /// <summary>
    /// The host: holds the user, the password and the database that its sessions share.
    /// </summary>
    public class Servidor : ServiceHost
    {
        public readonly string Usuario;
        public readonly string Clave;
        public readonly SqliteConnection Conexion;

        private Servidor(string usuario, string clave) : base(typeof(Servicio))
        {
            Usuario = usuario;
            Clave = clave;
            Conexion = new SqliteConnection("Data Source=:memory:");
            Conexion.Open();
            using (SqliteCommand cmd = new SqliteCommand("create table programas(codigo, ruta); create table llamadas(operacion, usuario, datos)", Conexion))
                cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Opens a host on net.tcp://localhost:port/IKNmRafacWCF for the given user and password.
        /// </summary>
        public static Servidor Abrir(int puerto, string usuario, string clave)
        {
            Servidor host = new Servidor(usuario, clave);
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
            binding.MaxReceivedMessageSize = int.MaxValue;
            KnownTypesBehavior.Aplicar(host.AddServiceEndpoint(typeof(IKNmRafacWCF), binding, "net.tcp://localhost:" + puerto + "/IKNmRafacWCF").Contract);
            host.Open();
            return host;
        }

        protected override void OnClosed()
        {
            base.OnClosed();
            Conexion.Close();
        }

        public static void Main(string[] args)
        {
            Servidor host = Abrir(int.Parse(args[0]), args[1], args[2]);
            Console.WriteLine("Escuchando en net.tcp://localhost:" + args[0] + "/IKNmRafacWCF");
            Console.In.ReadToEnd();
            host.Close();
        }
    }

    /// <summary>
    /// One instance per session; every operation but ProgramLogin needs the session logged in.
    /// Under Mono a FaultException reaches the client with its own message only when exception
    /// details are included.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class Servicio : IKNmRafacWCF
    {
        private string usuario;

        /// <summary>
        /// The host of this session, once the session has logged in.
        /// </summary>
        private Servidor Sesion()
        {
            if (usuario == null)
                throw new FaultException("La sesion no ha ingresado: llame primero a ProgramLogin");
            return (Servidor)OperationContext.Current.Host;
        }

        /// <summary>
        /// Runs sql with valores bound in order to its placeholders and returns at most max rows
        /// (all when max is -1, none when it is 0), each an object[].
        /// </summary>
        private object[] Consultar(string sql, object[] valores, int max)
        {
            Servidor host = Sesion();
            lock (host.Conexion)
            {
                using (SqliteCommand cmd = Comando(host, sql, valores))
                using (SqliteDataReader lector = cmd.ExecuteReader())
                {
                    List<object> filas = new List<object>();
                    while ((max == -1 || filas.Count < max) && lector.Read())
                    {
                        object[] fila = new object[lector.FieldCount];
                        lector.GetValues(fila);
                        // DBNull can't be serialized: it goes as null.
                        for (int i = 0; i < fila.Length; i++)
                            if (fila[i] is DBNull)
                                fila[i] = null;
                        filas.Add(fila);
                    }
                    return filas.ToArray();
                }
            }
        }

        private static SqliteCommand Comando(Servidor host, string sql, object[] valores)
        {
            SqliteCommand cmd = new SqliteCommand(sql, host.Conexion);
            foreach (object valor in valores ?? new object[0])
                cmd.Parameters.Add(new SqliteParameter { Value = valor ?? DBNull.Value });
            return cmd;
        }

        /// <summary>
        /// A table name as a quoted identifier: names can't be bound as parameters.
        /// </summary>
        private static string Tabla(string nombre)
        {
            return "\"" + nombre.Replace("\"", "\"\"") + "\"";
        }

        private static object[] Resto(object[] valores)
        {
            object[] resto = new object[valores.Length - 1];
            Array.Copy(valores, 1, resto, 0, resto.Length);
            return resto;
        }

        private void Registrar(string operacion, string datos)
        {
            Consultar("insert into llamadas(operacion, usuario, datos) values (?, ?, ?)", new object[] { operacion, usuario, datos }, 0);
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Servidor host = (Servidor)OperationContext.Current.Host;
            if (pDataIN != null && pDataIN.Length >= 2 && host.Usuario.Equals(pDataIN[0]) && host.Clave.Equals(pDataIN[1]))
            {
                usuario = host.Usuario;
                pDataOUT = new object[] { usuario };
                pStError = "";
                return 0;
            }
            pDataOUT = null;
            pStError = "Usuario o clave incorrectos";
            return 1;
        }

        public DateTime BuscarFechaServidor()
        {
            Sesion();
            return DateTime.Now;
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            try
            {
                pDataOUT = Consultar((string)pDataIN[0], Resto(pDataIN), -1);
                pStError = "";
                return 0;
            }
            catch (SqliteException ex)
            {
                pDataOUT = null;
                pStError = ex.Message;
                return 1;
            }
        }

        public object AS_GetProviderNames()
        {
            return string.Join(",", Array.ConvertAll(Consultar("select name from sqlite_master where type = 'table' order by name", null, -1), fila => ((object[])fila)[0]));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            return Array.ConvertAll(Consultar("select name from pragma_table_info(?)", new object[] { ProviderName }, -1), fila => ((object[])fila)[0]);
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            string sql = CommandText == "" ? "select * from " + Tabla(ProviderName) : CommandText;
            object[] filas = Consultar(sql, Params, Count);
            RecsOut = filas.Length;
            return filas;
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            object[] columnas = (object[])AS_GetParams(ProviderName, ref OwnerData);
            object[] filas = Consultar("select * from " + Tabla(ProviderName) + " where " + Tabla((string)columnas[0]) + " = ?", new object[] { Row }, 1);
            return filas.Length == 0 ? null : filas[0];
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            List<object> errores = new List<object>();
            foreach (object[] fila in (object[])Delta)
            {
                if (MaxErrors != -1 && errores.Count > MaxErrors)
                    break;
                try
                {
                    Consultar("insert into " + Tabla(ProviderName) + " values (" + string.Join(", ", Array.ConvertAll(fila, v => "?")) + ")", fila, 0);
                }
                catch (SqliteException ex)
                {
                    errores.Add(ex.Message);
                }
            }
            ErrorCount = errores.Count;
            return errores.Count == 0 ? null : errores.ToArray();
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Consultar(CommandText, Params as object[] ?? new object[] { Params }, 0);
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            Sesion();
            return Data;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            Sesion();
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Registrar("ActualizarSalidas", pStCodProg);
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Registrar("AsignaEmpresa", string.Join(",", pDataIN));
        }

        public int GenerarRMT(object[] pDataIN)
        {
            Registrar("GenerarRMT", string.Join(",", pDataIN));
            return pDataIN.Length;
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            pDataOUT = new object[pArrPrograma.Length];
            for (int i = 0; i < pArrPrograma.Length; i++)
            {
                object[] filas = Consultar("select ruta from programas where codigo = ?", new object[] { pArrPrograma[i] }, 1);
                pDataOUT[i] = filas.Length == 0 ? "" : ((object[])filas[0])[0] + (string.IsNullOrEmpty(pStParams) ? "" : " " + pStParams);
            }
        }
    }
}
