/*
 * Builds, once per test run, a temp folder holding the built host and a second copy named deploy.
 * It writes deploy.commands.txt there by running the host's --@schema job on the example source,
 * then runs either copy as a child process with redirected streams.
 */
using System.Diagnostics;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace FoxCliHost.Tests;

// Runs the built host as a user does: the FoxCli executable copied into a folder of its own, once as
// FoxCli and once under the tool's name "deploy", beside deploy.commands.txt made from the example.
public sealed class ToolRun
{
    public static readonly ToolRun Shared = new ToolRun();

    public string Dir { get; }
    public string FoxCli { get; }
    public string Deploy { get; }
    public string Example { get; }

    ToolRun()
    {
        // A fresh temp folder keeps each run apart; the executable needs its dll, runtime config
        // and deps file beside it.
        Dir = Directory.CreateTempSubdirectory("foxcli-").FullName;
        foreach (string cFile in new[] { "FoxCli", "FoxCli.dll", "FoxCli.runtimeconfig.json", "FoxCli.deps.json" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, cFile), Path.Combine(Dir, cFile));
        FoxCli = Path.Combine(Dir, "FoxCli");
        Deploy = Path.Combine(Dir, "deploy");
        File.Copy(FoxCli, Deploy);
        string cRoot = AppContext.BaseDirectory;
        // Walks up from the build output to the folder holding main.slnx, where the example lives.
        while (!File.Exists(Path.Combine(cRoot, "main.slnx")))
            cRoot = Path.GetDirectoryName(cRoot);
        Example = Path.Combine(cRoot, "FoxCliHost", "example", "deploy.prg");
        // A failing schema step throws with the host's stderr, so every test using Shared fails
        // with that message.
        Result oSchema = Run(FoxCli, "--@schema", Example, Path.Combine(Dir, "deploy.commands.txt"), "1.4.0");
        if (oSchema.Code != 0)
            throw new InvalidOperationException(oSchema.Err);
    }

    public record Result(int Code, string Out, string Err);

    public static Result Run(string cExe, params string[] aArgs)
    {
        var oInfo = new ProcessStartInfo(cExe)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false
        };
        foreach (string cArg in aArgs)
            oInfo.ArgumentList.Add(cArg);
        using Process oProc = Process.Start(oInfo);
        // Closing stdin lets a child that reads input see its end. Reading stderr in the
        // background while stdout is read keeps a full pipe from blocking the child.
        oProc.StandardInput.Close();
        Task<string> oErr = oProc.StandardError.ReadToEndAsync();
        string cOut = oProc.StandardOutput.ReadToEnd();
        oProc.WaitForExit();
        return new Result(oProc.ExitCode, cOut, oErr.Result);
    }

    public Result Tool(params string[] aArgs) { return Run(Deploy, aArgs); }
    public Result Host(params string[] aArgs) { return Run(FoxCli, aArgs); }
}
