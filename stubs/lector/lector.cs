// Stand-in for the virtual-camera video driver, which these machines lack: it reads the region
// OBSVirtualCamVideo as laid out by src/camaravirtual.cs and writes each frame to a file. Under
// Mono a named memory region is seen only inside the process that made it, so this stand-in runs
// the program's entry point on a thread of its own process.
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Reflection;
using System.Threading;

internal static class Lector {
    private const string NOMBRE = "OBSVirtualCamVideo";
    private const int CABECERA_CUADRO = 32;
    private const uint LISTO = 2;
    private const uint PARANDO = 3;

    private static int Main(string[] args) {
        var ocupada = args.Length > 0 && args[0] == "--ocupada";
        var resto = args.Skip(ocupada ? 1 : 0).ToArray();
        // A camera already in use: the region exists before the program starts.
        using (ocupada ? MemoryMappedFile.CreateNew(NOMBRE, 4096) : null) {
            var entrada = Assembly.LoadFrom(resto[1]).EntryPoint;
            var codigo = 0;
            var programa = new Thread(() =>
                codigo = (int)entrada.Invoke(null, new object[] { resto.Skip(2).ToArray() }));
            programa.Start();
            if (!ocupada)
                Leer(programa, resto[0]);
            programa.Join();
            return codigo;
        }
    }

    /// <summary>
    /// Reads the region as the driver does until it is stopping or the program has ended.
    /// </summary>
    private static void Leer(Thread programa, string salida) {
        MemoryMappedViewAccessor vista = null;
        using (var archivo = File.Create(salida)) {
            uint ultima = 0;
            while (programa.IsAlive) {
                if (vista == null) {
                    try {
                        vista = MemoryMappedFile.OpenExisting(NOMBRE).CreateViewAccessor();
                    }
                    catch (FileNotFoundException) {
                        Thread.Sleep(1);
                        continue;
                    }
                }
                var estado = vista.ReadUInt32(8);
                var secuencia = vista.ReadUInt32(4);
                if (estado == PARANDO) {
                    Console.Error.WriteLine("PARANDO");
                    break;
                }
                if (estado == LISTO && secuencia != ultima) {
                    var ancho = vista.ReadUInt32(28);
                    var alto = vista.ReadUInt32(32);
                    if (ultima == 0)
                        Console.Error.WriteLine("camara " + ancho + "x" + alto + " " + vista.ReadInt64(40));
                    ultima = secuencia;
                    long desplazamiento = vista.ReadUInt32(4 * (3 + (int)(secuencia % 3)));
                    var cuadro = new byte[(long)ancho * alto * 3 / 2];
                    vista.ReadArray(desplazamiento + CABECERA_CUADRO, cuadro, 0, cuadro.Length);
                    archivo.Write(cuadro, 0, cuadro.Length);
                    Console.Error.WriteLine("cuadro " + secuencia + " " + vista.ReadUInt64(desplazamiento));
                }
                Thread.Sleep(1);
            }
        }
        vista?.Dispose();
    }
}
