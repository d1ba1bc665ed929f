using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

public class CamaraVirtualPruebas {
    // tests/bin/Debug/net10.0/ holds this assembly; the programs are built beside their sources.
    private static readonly string RAIZ = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    private static readonly string PROGRAMA = Path.Combine(RAIZ, "src/bin/Debug/net48/camaravirtual.exe");
    private static readonly string LECTOR = Path.Combine(RAIZ, "stubs/lector/bin/Debug/net48/lector.exe");

    private static Process Iniciar(params string[] args) {
        var info = new ProcessStartInfo("mono") {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var a in args)
            info.ArgumentList.Add(a);
        return Process.Start(info);
    }

    [Theory]
    [InlineData("640", "480")]
    [InlineData("641", "480", "30")]
    [InlineData("640", "14", "30")]
    [InlineData("3840", "3840", "30")]
    [InlineData("640", "480", "0")]
    [InlineData("640", "480", "61")]
    [InlineData("ancho", "480", "30")]
    public void ArgumentosInvalidos_ImprimeErrorYSale2(params string[] args) {
        // The program path goes first, so mono runs it with the test's arguments after it.
        using var p = Iniciar(new[] { PROGRAMA }.Concat(args).ToArray());
        p.StandardInput.Close();
        var salida = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(10000));
        Assert.Equal("ERROR argumentos\n", salida);
        Assert.Equal(2, p.ExitCode);
    }

    [Fact]
    public void Transmision_EntregaCuadrosCompletosAlLectorYPara() {
        var archivo = Path.GetTempFileName();
        using var p = Iniciar(LECTOR, archivo, PROGRAMA, "64", "48", "30");
        // Stderr is drained asynchronously while stdout is read on this thread, so neither pipe
        // fills up and stalls the process.
        var errores = p.StandardError.ReadToEndAsync();
        Assert.Equal("LISTA", p.StandardOutput.ReadLine());
        var azar = new Random(7);
        // Three 64x48 frames at 3/2 bytes per pixel: 64 × 48 × 3 / 2 = 4608 bytes each, 13824 in
        // all. Seed 7 keeps the bytes the same on every run.
        var cuadros = new byte[3 * 64 * 48 * 3 / 2];
        azar.NextBytes(cuadros);
        var entrada = p.StandardInput.BaseStream;
        for (var i = 0; i < 3; i++) {
            entrada.Write(cuadros, i * cuadros.Length / 3, cuadros.Length / 3);
            entrada.Flush();
            Thread.Sleep(600);
        }
        // Half a frame (2304 bytes) follows. The final assertion expects the file to hold exactly
        // the three whole frames, so this partial frame must never reach the reader.
        entrada.Write(cuadros, 0, cuadros.Length / 6);
        p.StandardInput.Close();
        var salida = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(10000));
        Assert.Equal(0, p.ExitCode);
        Assert.Matches(new Regex("^CUADROS [0-9]+$", RegexOptions.Multiline), salida);
        // The lector writes this line once, on its first frame, from the width, height and the
        // 64-bit value at offset 40.
        Assert.Contains("camara 64x48 333333\n", errores.Result);
        Assert.Contains("PARANDO\n", errores.Result);
        Assert.Equal(cuadros, File.ReadAllBytes(archivo));
        File.Delete(archivo);
    }

    [Fact]
    public void CamaraEnUso_ImprimeOcupadaYSale3() {
        // With --ocupada the lector creates the region before the program starts and never calls
        // Leer, so the output path /dev/null is never written.
        using var p = Iniciar(LECTOR, "--ocupada", "/dev/null", PROGRAMA, "640", "480", "30");
        p.StandardInput.Close();
        var salida = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(10000));
        Assert.Equal("OCUPADA\n", salida);
        Assert.Equal(3, p.ExitCode);
    }
}
