/*
 * Exercises KNmRafac end to end against an in-process AppServer host on a free loopback port, with
 * a fresh host and client for each test because xUnit builds a new instance per fact. Most tests
 * log in first through Ingresar, then call the library as a COM caller would and compare the plain
 * values that come back. Integer columns come back as long because SQLite returns its integers as
 * 64-bit. Reiniciar replaces the host under a live client to check how each call copes with a
 * dropped session, and the last tests pin how DBNull arguments and lost connections are handled.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using AppServer;
using KNmRafacBD;
using Xunit;

namespace KNmRafacBD.Tests
{
    /// <summary>
    /// Drives KNmRafac as a COM program would, against the stand-in server opened in this process.
    /// </summary>
    public class KNmRafacTests : IDisposable
    {
        private readonly int puerto;
        private Servidor host;
        private readonly KNmRafac rafac = new KNmRafac();
        /// <summary>
        /// Passed by ref as OwnerData to every AS_ call; it starts null and no test reads it back.
        /// </summary>
        private object owner = null;

        public KNmRafacTests()
        {
            // Port 0 makes the system pick a free loopback port; the listener is stopped at once
            // so the host can bind that same port.
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            // The host accepts only user ana with password secreto, which is what Ingresar sends.
            host = Servidor.Abrir(puerto, "ana", "secreto");
            rafac.Set_Appserver("localhost", puerto.ToString());
        }

        public void Dispose()
        {
            // Abort drops the host and its sessions at once instead of closing them gracefully.
            host.Abort();
        }

        private int Ingresar(string clave, out object salida, out string error)
        {
            return rafac.ProgramLogin(new object[] { "ana", clave }, out salida, out error);
        }

        private void Ingresar()
        {
            object salida;
            string error;
            Assert.Equal(0, Ingresar("secreto", out salida, out error));
        }

        private object[] Sql(params object[] datos)
        {
            object salida;
            string error;
            // Every argument after the SQL text is a value bound in order to its ? placeholders; a
            // nonzero result fails the test.
            Assert.Equal(0, rafac.EjecutarSQL(datos, out salida, out error));
            return (object[])salida;
        }

        /// <summary>
        /// Stops the host and opens a new one, with a new database, on the same port.
        /// </summary>
        private void Reiniciar()
        {
            // Closing the host also closes its in-memory SQLite connection, so the new host starts
            // with only the programas and llamadas tables; the client is not told of the change.
            host.Close();
            host = Servidor.Abrir(puerto, "ana", "secreto");
        }

        [Fact]
        public void ProgramLogin_DevuelveElUsuarioOElError()
        {
            object salida;
            string error;
            Assert.Equal(0, Ingresar("secreto", out salida, out error));
            // On success the output is a one-element array holding the logged-in user.
            Assert.Equal(new object[] { "ana" }, salida);
            Assert.Equal(1, Ingresar("mala", out salida, out error));
            Assert.Equal("Usuario o clave incorrectos", error);
        }

        [Fact]
        public void BuscarFechaServidor_DaLaFechaDelServidor()
        {
            Ingresar();
            // The server runs in this process, so its clock must fall within a minute either side
            // of the local one.
            Assert.InRange(rafac.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void EjecutarSQL_EjecutaConParametrosYDaElError()
        {
            Ingresar();
            Sql("create table t(id, nombre)");
            Sql("insert into t values (?, ?)", 1, "uno");
            Sql("insert into t values (?, ?)", 2, "dos");
            object[] filas = Sql("select * from t order by id");
            // SQLite hands integers back as 64-bit, so 1 sent as an int is read back as 1L.
            Assert.Equal(new object[] { 1L, "uno" }, filas[0]);
            Assert.Equal(new object[] { 2L, "dos" }, filas[1]);

            object salida;
            string error;
            Assert.Equal(1, rafac.EjecutarSQL(new object[] { "select * from nada" }, out salida, out error));
            // A SQLite failure comes back as result 1 with SQLite's message, which names the
            // missing table, rather than as an exception.
            Assert.Contains("nada", error);
        }

        [Fact]
        public void Generic_DevuelveLoEnviado()
        {
            Ingresar();
            object salida;
            // Generic returns the length of the array it received and echoes the array unchanged:
            // two elements, so 2.
            Assert.Equal(2, rafac.Generic(new object[] { "x", 5 }, out salida));
            Assert.Equal(new object[] { "x", 5 }, salida);
        }

        [Fact]
        public void Llamadas_QuedanRegistradas()
        {
            Ingresar();
            rafac.ActualizarSalidas("P1");
            rafac.AsignaEmpresa(new object[] { "E1", "E2" });
            Assert.Equal(3, rafac.GenerarRMT(new object[] { 1, 2, 3 }));
            // Each of the three calls leaves one llamadas row holding the logged-in user and its
            // arguments joined by commas, in call order.
            object[] filas = Sql("select operacion, usuario, datos from llamadas order by rowid");
            Assert.Equal(new object[] { "ActualizarSalidas", "ana", "P1" }, filas[0]);
            Assert.Equal(new object[] { "AsignaEmpresa", "ana", "E1,E2" }, filas[1]);
            Assert.Equal(new object[] { "GenerarRMT", "ana", "1,2,3" }, filas[2]);
        }

        [Fact]
        public void BuscarPathProgramaArreglo_DaLasRutas()
        {
            Ingresar();
            Sql("insert into programas values (?, ?), (?, ?)", "A", "/a", "B", "/b");
            object salida;
            rafac.BuscarPathProgramaArreglo(new object[] { "B", "Z", "A" }, "-x", "T", "ana", out salida);
            // Paths come back in the order the codes were asked. B and A get their path, a space
            // and the parameters, while the unknown Z gets an empty string.
            Assert.Equal(new object[] { "/b -x", "", "/a -x" }, salida);
        }

        [Fact]
        public void IAppServer_Lee()
        {
            Ingresar();
            Sql("create table t(id, nombre)");
            Sql("insert into t values (1, 'uno'), (2, 'dos')");
            // Provider names are the database's tables in name order, including the two that the
            // server creates itself.
            Assert.Equal("llamadas,programas,t", rafac.AS_GetProviderNames());
            Assert.Equal(new object[] { "id", "nombre" }, rafac.AS_GetParams("t", ref owner));

            int cuantos;
            object parametros = DBNull.Value;
            // An empty CommandText reads the whole table and a Count of -1 asks for every row, so
            // both rows come back and RecsOut is 2.
            object[] filas = (object[])rafac.AS_GetRecords("t", -1, out cuantos, 0, "", ref parametros, ref owner);
            Assert.Equal(2, cuantos);
            Assert.Equal(new object[] { 2L, "dos" }, filas[1]);
            // With a Count of 1 a single row comes back, here with CommandText null rather than
            // empty.
            filas = (object[])rafac.AS_GetRecords("t", 1, out cuantos, 0, null, ref parametros, ref owner);
            Assert.Equal(1, cuantos);
            Assert.Single(filas);

            // The row request matches the value against the table's first column, id, so 2 picks
            // the second row.
            Assert.Equal(new object[] { 2L, "dos" }, rafac.AS_RowRequest("t", 2, 0, ref owner));
            // AS_DataRequest echoes the data it was given.
            Assert.Equal(new object[] { "d", 1 }, rafac.AS_DataRequest("t", new object[] { "d", 1 }));
        }

        [Fact]
        public void IAppServer_Escribe()
        {
            Ingresar();
            Sql("create table t(id, nombre)");
            int errores;
            object delta = new object[] { new object[] { 1, "uno" }, new object[] { 2, "dos" } };
            // Both rows insert cleanly; with no errors reported the library hands back
            // DBNull.Value rather than null, and ErrorCount is 0.
            Assert.Equal(DBNull.Value, rafac.AS_ApplyUpdates("t", delta, -1, out errores, ref owner));
            Assert.Equal(0, errores);
            object parametros = new object[] { "DOS", 2 };
            // The parameter array binds in order: DOS to nombre and 2 to id.
            rafac.AS_Execute("t", "update t set nombre = ? where id = ?", ref parametros, ref owner);
            object[] filas = Sql("select * from t order by id");
            Assert.Equal(new object[] { 1L, "uno" }, filas[0]);
            Assert.Equal(new object[] { 2L, "DOS" }, filas[1]);
        }

        [Fact]
        public void Reconectar_EjecutarSQLYGetRecordsRespondenDelNuevoServidor()
        {
            Ingresar();
            Sql("create table vieja(a)");
            Reiniciar();
            // Only programas and llamadas exist in the new database, so two names prove the new
            // host answered, which the client reached without a fresh Ingresar.
            Assert.Equal(2, Sql("select name from sqlite_master").Length);

            // Recreating vieja on the new host gives the second restart an old table to lose as
            // well.
            Sql("create table vieja(a)");
            Reiniciar();
            int cuantos;
            object parametros = DBNull.Value;
            rafac.AS_GetRecords("", -1, out cuantos, 0, "select name from sqlite_master", ref parametros, ref owner);
            // AS_GetRecords likewise reaches the third host and sees just its two tables.
            Assert.Equal(2, cuantos);
        }

        [Fact]
        public void Dispose_CierraElCanal()
        {
            Ingresar();
            rafac.Dispose();
            // After Dispose the channel is closed, and any further call surfaces as a
            // COMException.
            Assert.Throws<COMException>(() => rafac.BuscarFechaServidor());
        }

        [Fact]
        public void SinIngresar_ElErrorDelServidorLlegaComoCOMException()
        {
            object salida;
            string error;
            // No login was made, so the server's fault reaches the caller as a COMException
            // carrying the server's message, which names ProgramLogin.
            COMException ex = Assert.Throws<COMException>(() => rafac.EjecutarSQL(new object[] { "select 1" }, out salida, out error));
            Assert.Contains("ProgramLogin", ex.Message);
        }

        private object[] Registro(string sql, object parametros)
        {
            int cuantos;
            object[] filas = (object[])rafac.AS_GetRecords("", -1, out cuantos, 0, sql, ref parametros, ref owner);
            // After each call the library leaves Params as an empty string, whatever was passed
            // in.
            Assert.Equal("", parametros);
            return (object[])filas[0];
        }

        [Fact]
        public void AS_GetRecords_EnviaParamsComoArregloYLoVacia()
        {
            Ingresar();
            // DBNull.Value goes out as one empty-string parameter, a single value is wrapped in an
            // array, and an array is bound element by element; 7 reads back as 7L.
            Assert.Equal(new object[] { "" }, Registro("select ?", DBNull.Value));
            Assert.Equal(new object[] { 7L }, Registro("select ?", 7));
            Assert.Equal(new object[] { 7L, 8L }, Registro("select ?, ?", new object[] { 7, 8 }));
        }

        [Fact]
        public void GenericYAS_DataRequest_EnvianDBNullComoUnElementoVacio()
        {
            Ingresar();
            object salida;
            // DBNull.Value reaches the server as a one-element array holding an empty string, so
            // Generic counts 1 and both calls echo that array.
            Assert.Equal(1, rafac.Generic(DBNull.Value, out salida));
            Assert.Equal(new object[] { "" }, salida);
            Assert.Equal(new object[] { "" }, rafac.AS_DataRequest("t", DBNull.Value));
        }

        [Fact]
        public void ProgramLogin_DevuelveCeroConElErrorSiSePerdioLaConexion()
        {
            Ingresar();
            Reiniciar();
            object salida;
            string error;
            // After the restart the login still returns 0, but the error output is filled.
            Assert.Equal(0, Ingresar("secreto", out salida, out error));
            Assert.NotEmpty(error);
        }

        [Fact]
        public void AS_Execute_NoReintentaSiSePerdioLaConexion()
        {
            Ingresar();
            Reiniciar();
            object parametros = new object[0];
            // Unlike EjecutarSQL and AS_GetRecords, AS_Execute on a lost connection throws a
            // COMException and does not reconnect.
            Assert.Throws<COMException>(() => rafac.AS_Execute("t", "create table t(a)", ref parametros, ref owner));
        }
    }
}
