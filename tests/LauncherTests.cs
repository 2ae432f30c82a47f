using System;
using System.IO;
using Xunit;

public class LauncherTests
{
    [Fact]
    public void LauncherStartsTheClientAndReturnsItsExitCode()
    {
        using (var sandbox = new Sandbox())
        {
            var launcher = sandbox.Start("Telmebex Reborn.exe");
            launcher.StandardInput.WriteLine("3");
            launcher.StandardInput.Close();
            Assert.True(launcher.WaitForExit(60000));
            Assert.Equal(Path.GetDirectoryName(sandbox.Client), launcher.StandardOutput.ReadLine());
            Assert.Equal(3, launcher.ExitCode);
        }
    }

    [Fact]
    public void ErrorBoxLanguageComesFromCurrentThenLegacyStorage()
    {
        using (var sandbox = new Sandbox())
        {
            Assert.Equal("en", ClientStorage.Language());
            sandbox.Write(Path.Combine(sandbox.Legacy, "language.txt"), "ru\n");
            Assert.Equal("ru", ClientStorage.Language());
            sandbox.Write(Path.Combine(sandbox.Current, "language.txt"), " ");
            Assert.Equal("ru", ClientStorage.Language());
            sandbox.Write(Path.Combine(sandbox.Current, "language.txt"), "pt_BR");
            Assert.Equal("pt_BR", ClientStorage.Language());
        }
    }
}
