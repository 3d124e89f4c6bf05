/*
 * Runs real processes through Platform using /bin/sh. It checks what RunProcess, RunCommand and
 * RunCommandWithExitCode return on success, on a non-zero exit and on error output, and that
 * ComputeMachineId gives the same non-empty value twice.
 */
using System.IO;
using Xunit;

public class PlatformTests
{
    [Fact]
    public void RunProcessReportsFailuresOnly()
    {
        string script = Path.Combine(Path.GetTempPath(), "security-tests-exit.sh");
        // The script exits with its first argument, so each call chooses its own exit code.
        File.WriteAllText(script, "exit $1\n");

        Assert.Null(Platform.RunProcess("/bin/sh", script + " 0", false, true));
        Assert.EndsWith("3", Platform.RunProcess("/bin/sh", script + " 3", false, true));
        // A program that does not exist also gives a non-null result.
        Assert.NotNull(Platform.RunProcess("/no/such/program", "", false, true));
    }

    [Fact]
    public void RunCommandGivesOutputAndExitCode()
    {
        int exitCode;

        Assert.Equal("out\n", Platform.RunCommand("/bin/sh", "-c \"echo out\""));
        Assert.Equal("out\n", Platform.RunCommandWithExitCode("/bin/sh", "-c \"echo out; exit 4\"", out exitCode));
        Assert.Equal(4, exitCode);
        // Output only on standard error gives null.
        Assert.Null(Platform.RunCommandWithExitCode("/bin/sh", "-c \"echo err >&2\"", out exitCode));
    }

    [Fact]
    public void MachineIdIsStable()
    {
        string id = Platform.ComputeMachineId();

        Assert.False(string.IsNullOrEmpty(id));
        Assert.Equal(id, Platform.ComputeMachineId());
    }
}
