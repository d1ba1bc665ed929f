/*
 * Copies raw frames from standard input into a named shared-memory section so another process can
 * read them, using a header and three frame slots taken in turn. Main checks the arguments,
 * creates the section (exit code 3 if the name already exists), fills the header and prints LISTA.
 * It then loops: each complete frame is timestamped, copied into a slot and published through the
 * header. A frame count is printed once per second, and the state is set to stopping when input
 * ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Threading;

internal static class CamaraVirtual {
    private const string NOMBRE = "OBSVirtualCamVideo";
    private const int CABECERA_CUADRO = 32;
    private const uint INICIANDO = 1;
    private const uint LISTO = 2;
    private const uint PARANDO = 3;

    /// <summary>
    /// Rounds up to a multiple of 32, e.g. 80 -&gt; 111 &amp; ~31 = 96, while 96 stays 96.
    /// </summary>
    private static long Alinear(long v) {
        return (v + 31) & ~31L;
    }

    /// <summary>
    /// Loops because Read may return fewer bytes than asked. It returns false at end of stream, so
    /// a trailing partial frame is dropped.
    /// </summary>
    private static bool LeerCompleto(Stream s, byte[] buf) {
        var leidos = 0;
        while (leidos < buf.Length) {
            var n = s.Read(buf, leidos, buf.Length - leidos);
            if (n <= 0)
                return false;
            leidos += n;
        }
        return true;
    }

    private static unsafe int Main(string[] args) {
        int w, h, fps;
        // Even sides keep w*h*3/2 exact. The area cap is 3840*2160. Bad input prints an error and
        // exits with 2.
        if (args.Length != 3 ||
            !int.TryParse(args[0], out w) ||
            !int.TryParse(args[1], out h) ||
            !int.TryParse(args[2], out fps) ||
            w < 16 || h < 16 || w > 3840 || h > 3840 || (long)w * h > 8294400L ||
            (w & 1) != 0 || (h & 1) != 0 || fps < 1 || fps > 60) {
            Console.Out.WriteLine("ERROR argumentos");
            return 2;
        }

        // For 640x480 this is 460800 bytes, giving offsets 96, 460928 and 921760 and a capacity of
        // 1382592. Each slot is a 32-byte header followed by the frame.
        long tamCuadro = (long)w * h * 3 / 2;
        long desplazamiento0 = Alinear(80);
        long desplazamiento1 = Alinear(desplazamiento0 + CABECERA_CUADRO + tamCuadro);
        long desplazamiento2 = Alinear(desplazamiento1 + CABECERA_CUADRO + tamCuadro);
        long capacidad = Alinear(desplazamiento2 + CABECERA_CUADRO + tamCuadro);
        long[] desplazamientos = { desplazamiento0, desplazamiento1, desplazamiento2 };

        MemoryMappedFile archivo;
        try {
            archivo = MemoryMappedFile.CreateNew(NOMBRE, capacidad, MemoryMappedFileAccess.ReadWrite);
        }
        catch (IOException) {
            Console.Out.WriteLine("OCUPADA");
            Console.Out.Flush();
            return 3;
        }

        using (archivo)
        using (var vista = archivo.CreateViewAccessor(0, capacidad, MemoryMappedFileAccess.ReadWrite)) {
            byte* basePtr = null;
            // The pointer must be released in the finally block, and PointerOffset corrects for
            // the view's start.
            vista.SafeMemoryMappedViewHandle.AcquirePointer(ref basePtr);
            try {
                basePtr += vista.PointerOffset;
                var cabecera = (uint*)basePtr;
                cabecera[0] = 0;
                cabecera[1] = 0;                  // secuencia del último cuadro listo
                cabecera[2] = INICIANDO;
                cabecera[3] = (uint)desplazamiento0;
                cabecera[4] = (uint)desplazamiento1;
                cabecera[5] = (uint)desplazamiento2;
                cabecera[6] = 0;
                cabecera[7] = (uint)w;
                cabecera[8] = (uint)h;
                *(long*)(basePtr + 40) = 10000000L / fps; // tick de 100 ns
                // Makes the header visible before LISTA tells the reader it may open the section.
                Thread.MemoryBarrier();

                Console.Out.WriteLine("LISTA");
                Console.Out.Flush();

                var entrada = Console.OpenStandardInput(1 << 20);
                var cuadro = new byte[tamCuadro];
                var reloj = Stopwatch.StartNew();
                long cuadrosEnSegundo = 0;
                long segundoActual = 0;
                uint secuencia = 0;
                while (LeerCompleto(entrada, cuadro)) {
                    secuencia++;
                    // The sequence starts at 1, so slots are used in the order 1, 2, 0.
                    long desplazamiento = desplazamientos[secuencia % 3];
                    *(ulong*)(basePtr + desplazamiento) =
                        (ulong)(reloj.ElapsedTicks * (1e9 / Stopwatch.Frequency));
                    Marshal.Copy(cuadro, 0,
                        (IntPtr)(basePtr + desplazamiento + CABECERA_CUADRO), (int)tamCuadro);
                    // Frame bytes and timestamp must land before the new sequence and LISTO, so a
                    // reader that sees the sequence gets a whole frame.
                    Thread.MemoryBarrier();
                    cabecera[0] = secuencia;
                    cabecera[1] = secuencia;
                    cabecera[2] = LISTO;

                    cuadrosEnSegundo++;
                    // Prints when the whole second changes, reporting frames written since the
                    // last print.
                    var segundo = reloj.ElapsedMilliseconds / 1000;
                    if (segundo != segundoActual) {
                        segundoActual = segundo;
                        Console.Out.WriteLine("CUADROS " + cuadrosEnSegundo);
                        Console.Out.Flush();
                        cuadrosEnSegundo = 0;
                    }
                }

                // The pause gives readers time to see PARANDO before the section is disposed.
                cabecera[2] = PARANDO;
                Thread.MemoryBarrier();
                Thread.Sleep(200);
            }
            finally {
                vista.SafeMemoryMappedViewHandle.ReleasePointer();
            }
        }
        return 0;
    }
}
