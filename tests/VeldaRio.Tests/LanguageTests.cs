/*
 * Checks that the language button switches the main window's captions to Chinese, and that
 * Localization returns an unknown key unchanged. Both tests change the process-wide language, so
 * the assembly attribute turns off parallel test runs and each test restores the language
 * afterwards.
 */
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VeldaRio.Tests;

public class LanguageTests
{
    [Fact]
    public void LanguageButtonSwitchesTheWindowsCaptions() => Window.InEnglish(form =>
    {
        var group = form.Controls.OfType<GroupBox>().Single();
        var buttons = form.Controls.OfType<Button>().ToList();
        var list = form.Controls.OfType<ListView>().Single();
        // Reads the first button, the group box and columns 0, 4 and 7, so the same five captions
        // can be compared in each language.
        string[] Captions() => new[] { buttons[0].Text, group.Text, list.Columns[0].Text, list.Columns[4].Text, list.Columns[7].Text };

        Assert.Equal(new[] { "Start Scan", "Scan Configuration", "Device ID", "Subnet Mask", "MAC Address 0" }, Captions());
        Assert.Equal("VeldaRio v1.0.1", form.Text);

        buttons[2].PerformClick();

        Assert.Equal(Language.Chinese, Localization.CurrentLanguage);
        Assert.Equal(new[] { "开始扫描", "扫描配置", "设备ID", "子网掩码", "MAC地址0" }, Captions());
        Assert.Equal("中文", buttons[2].Text);
    });

    [Fact]
    public void LookupRules()
    {
        var before = Localization.CurrentLanguage;
        var raised = 0;
        EventHandler count = (_, _) => raised++;
        Localization.LanguageChanged += count;
        try
        {
            Assert.Equal("NoSuchKey", Localization.GetString("NoSuchKey"));

            // Setting the language that is already current raises no event, and switching to the
            // other one raises exactly one.
            Localization.SetLanguage(before);
            Assert.Equal(0, raised);
            Localization.SetLanguage(before == Language.English ? Language.Chinese : Language.English);
            Assert.Equal(1, raised);
        }
        finally
        {
            Localization.LanguageChanged -= count;
            Localization.SetLanguage(before);
        }
    }
}
