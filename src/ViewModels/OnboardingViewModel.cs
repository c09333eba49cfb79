/*
 * Runs the first-run tour: a welcome screen, then a chat in which the launcher explains itself
 * step by step and the user answers by picking a choice. The last step leaves only the finish
 * button. Finish and Skip both record the tour as done, save the settings and hand over to the
 * caller, which opens the search window.
 */
using System.Collections.ObjectModel;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using Jalvotia.Services;

namespace Jalvotia.ViewModels;

public partial class OnboardingViewModel : ViewModelBase
{
    const string SearchGlyph = "M9.5,3A6.5,6.5 0 0,1 16,9.5C16,11.11 15.41,12.59 14.44,13.73L14.71,14H15.5L20.5,19L19,20.5L14,15.5V14.71L13.73,14.44C12.59,15.41 11.11,16 9.5,16A6.5,6.5 0 0,1 3,9.5A6.5,6.5 0 0,1 9.5,3M9.5,5C7,5 5,7 5,9.5C5,12 7,14 9.5,14C12,14 14,12 14,9.5C14,7 12,5 9.5,5Z";
    const string ClipboardGlyph = "M19,20H5V4H7V7H17V4H19M12,4A1,1 0 0,1 13,5A1,1 0 0,1 12,6A1,1 0 0,1 11,5A1,1 0 0,1 12,4M19,2H14.82C14.4,0.84 13.3,0 12,0C10.7,0 9.6,0.84 9.18,2H5A2,2 0 0,0 3,4V20A2,2 0 0,0 5,22H19A2,2 0 0,0 21,20V4A2,2 0 0,0 19,2Z";
    const string NoteGlyph = "M6,2H14L20,8V20A2,2 0 0,1 18,22H6C4.89,22 4,21.1 4,20V4C4,2.89 4.89,2 6,2M13,3.5V9H18.5L13,3.5M8,11V13H16V11H8M8,15V17H16V15H8Z";

    private readonly Action _complete;

    public OnboardingViewModel(Action complete) => _complete = complete;

    public IImage MascotImage { get; } = new Bitmap(AssetLoader.Open(new Uri("avares://Jalvotia/Assets/mascot.png")));

    public ObservableCollection<OnboardingMessage> Messages { get; } = new();
    public ObservableCollection<OnboardingChoice> Choices { get; } = new();

    [ObservableProperty] private bool _isWelcome = true;
    [ObservableProperty] private bool _isFinished;

    public void Start()
    {
        IsWelcome = false;
        ShowStep(0);
    }

    public void Choose(OnboardingChoice choice)
    {
        Messages.Add(OnboardingMessage.Create(choice.Title, isUser: true));
        ShowStep(choice.Step);
    }

    public void Finish() => Complete();

    public void Skip() => Complete();

    private void Complete()
    {
        SettingsService.Instance.Current.OnboardingCompleted = true;
        SettingsService.Instance.Save();
        _complete();
    }

    private void ShowStep(int step)
    {
        Choices.Clear();
        switch (step)
        {
            case 0:
                Messages.Add(OnboardingMessage.Create("Привет! Я Спот — быстрый поиск по компьютеру."));
                Messages.Add(OnboardingMessage.Create("Нажмите Alt + Space в любой программе, и откроется строка поиска.", isFeature: true, glyph: SearchGlyph));
                Choices.Add(new OnboardingChoice { Title = "Что можно искать?", Step = 1 });
                Choices.Add(new OnboardingChoice { Title = "А что с буфером обмена?", Step = 2 });
                break;
            case 1:
                Messages.Add(OnboardingMessage.Create("Приложения, файлы из выбранных папок, заметки, напоминания и команды. Можно и считать: введите 2+3*4.", isFeature: true, glyph: NoteGlyph));
                Choices.Add(new OnboardingChoice { Title = "А что с буфером обмена?", Step = 2 });
                Choices.Add(new OnboardingChoice { Title = "Понятно, начнём!", Step = 3 });
                break;
            case 2:
                Messages.Add(OnboardingMessage.Create("Я помню всё, что вы копируете. Ctrl + Shift + V откроет историю буфера обмена.", isFeature: true, glyph: ClipboardGlyph));
                Choices.Add(new OnboardingChoice { Title = "Что можно искать?", Step = 1 });
                Choices.Add(new OnboardingChoice { Title = "Понятно, начнём!", Step = 3 });
                break;
            default:
                Messages.Add(OnboardingMessage.Create("Отлично! Горячие клавиши, папки и оформление можно поменять в настройках."));
                IsFinished = true;
                break;
        }
    }
}
