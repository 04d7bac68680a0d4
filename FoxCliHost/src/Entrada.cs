using System;

namespace FoxCli.Host
{
    /// <summary>
    /// The process entry: hands the command line to <see cref="Program.Start"/>.
    /// </summary>
    static class Entrada
    {
        [STAThread]
        static int Main(string[] args) { return Program.Start(args); }
    }
}
