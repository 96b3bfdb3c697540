using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;

// Starts the built helper the way its desktop app does: mono on the exe, one
// command in the arguments, bytes on stdin, stdout read as bytes, the exit code.
internal sealed class Helper
{
    public int ExitCode;
    public byte[] Stdout;
    public string Stderr;

    public string Json { get { return Encoding.UTF8.GetString(Stdout).TrimEnd('\n'); } }

    static readonly string Root = FindRoot(AppContext.BaseDirectory);

    static string FindRoot(string dir)
    {
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
        return dir;
    }

    public static Helper Run(byte[] stdin, IDictionary<string, string> env, params string[] args)
    {
        ProcessStartInfo psi = new ProcessStartInfo("mono");
        psi.ArgumentList.Add(Path.Combine(Root, "src", "bin", "Debug", "net48", "RaptoolVaultHelper.exe"));
        foreach (string a in args) psi.ArgumentList.Add(a);
        psi.RedirectStandardInput = psi.RedirectStandardOutput = psi.RedirectStandardError = true;
        psi.Environment["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs");
        psi.Environment["LD_PRELOAD"] = "libkernel32.so";
        if (env != null) foreach (KeyValuePair<string, string> kv in env) psi.Environment[kv.Key] = kv.Value;

        using (Process p = Process.Start(psi))
        {
            Task<string> stderr = p.StandardError.ReadToEndAsync();
            MemoryStream stdout = new MemoryStream();
            Task copy = p.StandardOutput.BaseStream.CopyToAsync(stdout);
            p.StandardInput.BaseStream.Write(stdin, 0, stdin.Length);
            p.StandardInput.Close();
            p.WaitForExit();
            copy.Wait();
            Helper run = new Helper();
            run.ExitCode = p.ExitCode;
            run.Stdout = stdout.ToArray();
            run.Stderr = stderr.Result;
            return run;
        }
    }
}
