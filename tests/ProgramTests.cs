/*
 * Checks that Program.Puerto takes GESTORAVISOS_PUERTO only above 1024, uses 47800 for 1024 or
 * when the variable is unset, and restores the variable afterwards.
 */
using System;
using GestorAvisos.Motor;
using Xunit;

public class ProgramTests
{
    [Fact]
    public void PuertoTomaElDeLaVariableSoloSiPasaDe1024()
    {
        string antes = Environment.GetEnvironmentVariable("GESTORAVISOS_PUERTO");
        try
        {
            Environment.SetEnvironmentVariable("GESTORAVISOS_PUERTO", "8080");
            Assert.Equal(8080, Program.Puerto());
            Environment.SetEnvironmentVariable("GESTORAVISOS_PUERTO", "1024");
            Assert.Equal(47800, Program.Puerto());
            Environment.SetEnvironmentVariable("GESTORAVISOS_PUERTO", null);
            Assert.Equal(47800, Program.Puerto());
        }
        finally { Environment.SetEnvironmentVariable("GESTORAVISOS_PUERTO", antes); }
    }
}
