/*
 * Tests the note and reminder stores. A note saved through the view model survives a reload and
 * can be deleted. A reminder fires once when due and leaves the due list when dismissed.
 */
using Avalonia.Headless.XUnit;
using Jalvotia.Services;
using Jalvotia.ViewModels;

namespace Jalvotia.Tests;

public class NotesTests
{
    [AvaloniaFact]
    public void NoteEditsSurviveARestartAndDeleteRemovesIt()
    {
        var notes = new NotesViewModel();
        notes.NewNote();
        notes.SelectedNote!.Text = "список покупок";
        notes.SaveSelectedNote();

        NoteStore.Instance.Load();
        var reloaded = new NotesViewModel { Query = "покупок" };
        // The query narrows the list to exactly this note, which is then selected so that the
        // delete command acts on it.
        reloaded.SelectedNote = Assert.Single(reloaded.Notes);
        reloaded.DeleteNoteCommand.Execute(null);

        NoteStore.Instance.Load();
        Assert.Empty(NoteStore.Instance.Search("покупок", 5));
    }

    [AvaloniaFact]
    public void DueReminderIsRaisedOnceAndDismissingTakesItOffTheDueList()
    {
        var reminder = ReminderStore.Instance.Add("проверить почту", DateTime.Now.AddSeconds(-1));
        var raised = new List<ReminderEntry>();
        ReminderService.Instance.Due += raised.Add;
        try
        {
            ReminderService.Instance.Check();
            // The second check must not raise the same reminder again.
            ReminderService.Instance.Check();
        }
        finally
        {
            // Unsubscribes from the shared service so later checks do not add to this list.
            ReminderService.Instance.Due -= raised.Add;
        }
        Assert.Single(raised, r => r.Id == reminder.Id);

        ReminderStore.Instance.Dismiss(reminder);
        ReminderStore.Instance.Load();
        // Reminders are added in local time but queried in UTC, so the store is expected to
        // compare both on one clock.
        Assert.DoesNotContain(ReminderStore.Instance.Due(DateTime.UtcNow), r => r.Id == reminder.Id);
    }

    [AvaloniaFact]
    public void ReminderSetAheadIsNotDueYet()
    {
        var reminder = ReminderStore.Instance.Add("позже", DateTime.Now.AddMinutes(1));
        Assert.DoesNotContain(ReminderStore.Instance.Due(DateTime.UtcNow), r => r.Id == reminder.Id);
        Assert.Contains(ReminderStore.Instance.Due(DateTime.UtcNow.AddMinutes(2)), r => r.Id == reminder.Id);
    }
}
