// Sustituto de HermesProxy.exe y ArctiumGameLauncher.exe: dice por cuál se hace pasar y en qué carpeta corre, y espera Intro.
using System;
using System.IO;

namespace CaldaDor.Stubs
{
    public static class Program
    {
        public static void Main()
        {
            Console.WriteLine("Sustituto de " + Path.GetFileName(Environment.ProcessPath));
            Console.WriteLine("Carpeta: " + Environment.CurrentDirectory);

            Console.WriteLine("Pulsa Intro para salir.");
            Console.ReadLine();
        }
    }
}
