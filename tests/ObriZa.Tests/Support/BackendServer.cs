using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace ObriZa.Tests.Support;

/// <summary>The backend stand-in (stubs/ObriZa.Backend), started once on 127.0.0.1 on a free port.</summary>
public static class BackendServer
{
    private static readonly Lazy<string> url = new(Start);
    private static Process? process;

    public static string BaseUrl => url.Value;

    private static string Start()
    {
        string dll = FindDll() ?? throw new FileNotFoundException("ObriZa.Backend.dll not found; build stubs/ObriZa.Backend first");
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        string baseUrl = $"http://127.0.0.1:{port}/";

        var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = Path.GetDirectoryName(dll)!, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(dll);
        psi.ArgumentList.Add("--urls");
        psi.ArgumentList.Add($"http://127.0.0.1:{port}");
        psi.Environment["DOTNET_ReadyToRun"] = "1";
        psi.Environment["OBRIZA_PARENT_PID"] = Environment.ProcessId.ToString();
        process = Process.Start(psi)!;
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) Console.Error.WriteLine("[backend] " + e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { process.Kill(true); } catch { } };

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        var until = DateTime.UtcNow.AddSeconds(60);
        while (DateTime.UtcNow < until)
        {
            if (process.HasExited) throw new InvalidOperationException($"ObriZa.Backend exited with code {process.ExitCode}");
            try
            {
                if (http.GetAsync(baseUrl + "health").Result.IsSuccessStatusCode) return baseUrl;
            }
            catch { }
            Thread.Sleep(200);
        }
        throw new TimeoutException("ObriZa.Backend did not answer at " + baseUrl);
    }

    // Normal builds: stubs/ObriZa.Backend/bin/<cfg>/net10.0/; artifacts builds: <artifacts>/bin/ObriZa.Backend/<cfg>/.
    private static string? FindDll()
    {
        var candidates = new List<FileInfo>();
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            foreach (var root in new[] { Path.Combine(dir.FullName, "ObriZa.Backend"), Path.Combine(dir.FullName, "stubs", "ObriZa.Backend", "bin") })
                if (Directory.Exists(root))
                    candidates.AddRange(new DirectoryInfo(root).EnumerateFiles("ObriZa.Backend.dll", SearchOption.AllDirectories)
                        .Where(f => !f.FullName.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}") && File.Exists(Path.ChangeExtension(f.FullName, ".runtimeconfig.json"))));
            if (candidates.Count > 0) break;
        }
        return candidates.OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault()?.FullName;
    }
}
