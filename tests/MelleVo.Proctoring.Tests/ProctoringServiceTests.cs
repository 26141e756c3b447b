using System.Diagnostics;
using Xunit;

namespace MelleVo.Proctoring.Tests;

public class ProctoringServiceTests
{
    [Fact]
    public async Task ForbiddenProgram_IsReportedKilledOnRequestAndEndsInactiveOnce()
    {
        await using var run = await ProgramRun.Start();
        // "ExamCheat" stands in the API's list only.
        using var program = StartProgram("ExamCheat");

        var found = await run.Next("forbidden-program");
        Assert.Equal(("Exam Cheat Helper", true, program.Id), (found.GetProperty("name").GetString(), found.GetProperty("isActive").GetBoolean(), found.GetProperty("id").GetInt32()));
        await AudioDeviceServiceTests.WaitFor(() => run.Data.SuspiciousProcesses.Count == 1);
        var report = run.Data.SuspiciousProcesses[0];
        Assert.Equal(("ExamCheat", program.MainModule!.FileName), (report.GetProperty("Name").GetString(), report.GetProperty("Path").GetString()));
        Assert.Equal(64, report.GetProperty("Hash").GetString()!.Length);

        run.Send("kill-program", program.Id);

        Assert.True(program.WaitForExit(10_000));
        Assert.False((await run.Next("forbidden-program")).GetProperty("isActive").GetBoolean());
        // A kill request for an id other than the program's is answered with
        // process-termination-error, and the single report afterwards shows the ended program was
        // reported only once.
        run.Send("kill-program", 0x3FFFFFFF);
        await run.Next("process-termination-error");
        Assert.Single(run.Data.SuspiciousProcesses);
    }

    [Fact]
    public async Task ApiUnreachable_PredefinedListAloneIsUsed()
    {
        await using var run = await ProgramRun.Start(apiHost: "http://127.0.0.1:9");
        using var program = StartProgram("obs");

        Assert.Equal("OBS\u00A0Studio", (await run.Next("forbidden-program")).GetProperty("name").GetString());
        program.Kill();
    }

    private static Process StartProgram(string name)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, name);
        File.Copy("/bin/sleep", path);
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        return Process.Start(path, "60");
    }
}
