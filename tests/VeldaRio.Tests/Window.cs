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

    /// <summary>Runs the window's messages until done holds or five seconds pass.</summary>
    public static void PumpUntil(Func<bool> done)
    {
        for (var deadline = DateTime.Now.AddSeconds(5); !done() && DateTime.Now < deadline; Thread.Sleep(20))
            Application.DoEvents();
    }
}
