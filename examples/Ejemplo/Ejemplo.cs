// What a COM program does with the library: Ejemplo.exe <host> <port> <user> <password> "<sql>"
using System;
using KNmRafacBD;

namespace Ejemplo
{
    public static class Programa
    {
        public static void Main(string[] args)
        {
            KNmRafac rafac = new KNmRafac();
            // The host and port go in as the first two arguments, as strings, before any other
            // call.
            rafac.Set_Appserver(args[0], args[1]);

            object salida;
            string error;
            // User and password travel together as one object[]; any result other than 0 prints
            // the error and ends the run after releasing the object.
            int resultado = rafac.ProgramLogin(new object[] { args[2], args[3] }, out salida, out error);
            Console.WriteLine(resultado + " " + error);
            if (resultado != 0)
            {
                rafac.Dispose();
                return;
            }
            Console.WriteLine(rafac.BuscarFechaServidor());

            object filas;
            rafac.EjecutarSQL(new object[] { args[4] }, out filas, out error);
            // The rows come back as an object[] whose elements are each an object[] of column
            // values, joined here with commas.
            foreach (object[] fila in (object[])filas)
                Console.WriteLine(string.Join(", ", fila));
            rafac.Dispose();
        }
    }
}
