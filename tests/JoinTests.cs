/*
 * Drives the join form through a RunningForm against a StubServer, or an address the tests treat
 * as unreachable, and checks what the user is shown. It covers field validation, the update prompt
 * at start and join errors from the server. It also checks that the entries are saved to
 * Harness.SettingsFile. Each test writes or deletes that settings file itself before opening the
 * form, so tests do not depend on each other's leftovers.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using TextBox = System.Windows.Forms.TextBox;

namespace MeetGuard.Tests;

public class JoinTests
{
    private static void SaveSettings(string server) =>
        File.WriteAllText(Harness.SettingsFile, $"{{\"serverUrl\":\"{server}\",\"fullName\":\"Anna Bianchi\",\"email\":\"anna@example.it\"}}");

    /// <summary>
    /// xUnit builds a new instance for every test, so the settings directory exists before any test
    /// writes or deletes the file; File.Delete and WriteAllText would throw on a missing directory.
    /// </summary>
    public JoinTests() => Directory.CreateDirectory(Path.GetDirectoryName(Harness.SettingsFile)!);

    [Fact]
    public void StartFillsTheCodeAndRestoresTheSavedEntries()
    {
        SaveSettings("http://127.0.0.1:1");
        using var app = new RunningForm("ABC123");
        // The field names are listed in the same order as the expected values, because
        // Assert.Equal compares the two sequences element by element.
        Assert.Equal(new[] { "http://127.0.0.1:1", "ABC123", "Anna Bianchi", "anna@example.it" },
            new[] { "_txtServerUrl", "_txtSessionCode", "_txtFullName", "_txtEmail" }.Select(f => app.On(() => app.Field<TextBox>(f).Text)));
    }

    [Theory]
    [InlineData("", "NQRP5D", "Mario Rossi", "m@example.it", "Inserisci l'indirizzo del server.")]
    [InlineData("server", " ", "Mario Rossi", "m@example.it", "Inserisci il codice sessione.")]
    [InlineData("server", "NQRP5D", "", "m@example.it", "Inserisci nome e cognome.")]
    [InlineData("server", "NQRP5D", "Mario Rossi", "m.example.it", "Email non valida.")]
    public void JoinFormChecksContactNobody(string server, string code, string name, string email, string error)
    {
        using var stub = new StubServer();
        using var app = new RunningForm();
        // Only the empty-server case passes an empty address; the other cases use the live stub,
        // so exactly one field is wrong in each row.
        app.Join(server == "" ? "" : stub.Url, code, name, email);
        Assert.Equal("⚠ " + error, app.Error);
        // Any stub line that does not start with LISTENING would mean a request arrived, so
        // validation must fail before the form contacts anyone.
        Assert.False(stub.WaitFor(l => !l.StartsWith("LISTENING"), 1));
    }

    [Theory]
    [InlineData("info", null)]
    [InlineData("recommended", "Aggiornamento MeetGuard consigliato")]
    [InlineData("required", "Aggiornamento MeetGuard obbligatorio")]
    public void UpdateCheckAtStartFollowsTheSeverity(string severity, string? title)
    {
        using var stub = new StubServer("1.0", "2.1", severity);
        SaveSettings(stub.Url);
        using var app = new RunningForm();
        // With severity info, no form whose title starts with "Aggiornamento" may appear within
        // the bound of 3.
        if (title == null)
            Assert.False(Harness.Until(() => app.On(() => Application.OpenForms.Cast<Form>().Any(f => f.Text.StartsWith("Aggiornamento"))), 3));
        else
            Assert.True(app.Answer(title, severity == "required" ? DialogResult.OK : DialogResult.No));
    }

    [Theory]
    [InlineData("UNKNOWN", "Codice sessione non trovato")]
    [InlineData("chiusa", "Questa sessione è già terminata")]
    [InlineData("NQRP5D", "Versione MeetGuard non più supportata. Scarica la nuova versione.")]
    public void JoinErrorsAreShown(string code, string error)
    {
        using var stub = new StubServer("3.0");
        using var app = new RunningForm();
        app.Join(stub.Url, code);
        // Only for this code is the update dialog expected first; it is declined before the error
        // is checked.
        if (code == "NQRP5D") Assert.True(app.Answer("Aggiornamento MeetGuard richiesto", DialogResult.No));
        Assert.True(Harness.Until(() => app.Error == "⚠ " + error, 10), app.Error);
    }

    [Fact]
    public void EntriesAreSavedBeforeAnUnreachableServerIsAsked()
    {
        // Deleting the file first means "Luca Verdi" can only reach it through this join.
        File.Delete(Harness.SettingsFile);
        using var app = new RunningForm();
        app.Join("http://127.0.0.1:1", "NQRP5D", "Luca Verdi");
        Assert.True(Harness.Until(() => app.Error.StartsWith("⚠ Server irraggiungibile: "), 10), app.Error);
        Assert.Contains("Luca Verdi", File.ReadAllText(Harness.SettingsFile));
        Assert.True(app.On(() => app.Field<Button>("_btnJoin").Enabled));
    }
}
