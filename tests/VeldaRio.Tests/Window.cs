namespace VeldaRio.Tests;

internal static class Window
{
    /// <summary>Runs a test on a shown main window in English, and leaves the language as it was.</summary>
    public static void InEnglish(Action<MainForm> test)
    {
        var before = Localization.CurrentLanguage;
        Localization.SetLanguage(Language.English);
        using var form = new MainForm();
        try
        {
            form.Show();
            test(form);
        }
        finally
        {
            form.Close();
            Localization.SetLanguage(before);
        }
    }
}
