/*
 * Checks the credentials page end to end. Entries added through its commands are saved without
 * readable passwords, read back by a fresh view model and deleted. An entry without a title is
 * refused.
 */
using Avalonia.Headless.XUnit;
using Jalvotia.Services;
using Jalvotia.ViewModels;

namespace Jalvotia.Tests;

public class CredentialTests
{
    [AvaloniaFact]
    public void CredentialsAreStoredProtectedAndListedAfterARestart()
    {
        var page = new CredentialsViewModel();
        foreach (var (title, password) in new[] { ("Почта", "PlainSecret-1"), ("Банк", "PlainSecret-2") })
        {
            page.AddCommand.Execute(null);
            page.Selected!.Title = title;
            page.Selected.Password = password;
            page.SaveCommand.Execute(null);
        }

        // Decodes the raw file as UTF-8 and expects neither plaintext password to appear in it.
        var bytes = File.ReadAllBytes(CredentialStore.Instance.FilePath);
        Assert.DoesNotContain("PlainSecret", System.Text.Encoding.UTF8.GetString(bytes));

        // A new view model reads the store again and must give back the original password.
        var reloaded = new CredentialsViewModel();
        Assert.Contains(reloaded.Items, e => e.Title == "Банк" && e.Password == "PlainSecret-2");
        reloaded.Selected = reloaded.Items.First(e => e.Title == "Почта");
        reloaded.DeleteCommand.Execute(null);
        Assert.DoesNotContain(new CredentialsViewModel().Items, e => e.Title == "Почта");
    }

    [AvaloniaFact]
    public void EntryWithoutATitleIsNotSaved()
    {
        var page = new CredentialsViewModel();
        page.AddCommand.Execute(null);
        page.SaveCommand.Execute(null);
        Assert.True(page.HasError);
    }
}
