/*
 * Runs Main by reflection with arguments that should fail, and checks that it returns exit code 1
 * and writes the expected text to standard error.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

public class CommandLineTests
{
    [Theory]
    [InlineData(new string[0], "Expected install-service, uninstall-service, or route-service.")]
    [InlineData(new[] { "restart" }, "Unknown command: restart")]
    [InlineData(new[] { "install-service", "no-such-folder/no-such.exe" }, "not found: no-such-folder/no-such.exe")]
    public void FailingCommandExitsWithOneAndTellsStandardError(string[] args, string message)
    {
        TextWriter original = Console.Error;
        StringWriter error = new StringWriter();
        Console.SetError(error);
        try
        {
            // Main is non-public, so it is located by reflection. Invoke boxes its int result,
            // which still compares equal to 1.
            object exitCode = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { args });
            Assert.Equal(1, exitCode);
        }
        finally
        {
            // Restoring the writer in finally keeps later tests from writing into this
            // StringWriter even when an assertion fails.
            Console.SetError(original);
        }
        // Contains allows the message to be part of a longer error line.
        Assert.Contains(message, error.ToString());
    }
}
