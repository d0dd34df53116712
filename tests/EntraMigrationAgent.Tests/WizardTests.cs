using EntraMigrationAgent;

// One window at a time: Windows Forms under Mono is not driven from several threads.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EntraMigrationAgent.Tests;

/// <summary>
/// MainForm under Xvfb, driven by its own buttons.
/// </summary>
public class WizardTests
{
    private static IEnumerable<Control> All(Control root)
        => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    private static Button ButtonOf(Form form, string text) => All(form).OfType<Button>().First(b => b.Text == text);

    /// <summary>
    /// The page's title is the first control of the content panel, the one docked to fill.
    /// </summary>
    private static string Title(Form form) => All(form).First(c => c.Dock == DockStyle.Fill).Controls[0].Text;

    private static string Status(Form form) => All(form).OfType<Label>().First(l => l.Parent!.Dock == DockStyle.Bottom).Text;

    private static void Type(Form form, params string[] texts)
    {
        var boxes = All(form).OfType<TextBox>().ToList();
        for (int i = 0; i < texts.Length; i++)
        {
            boxes[i].Text = texts[i];
        }
    }

    /// <summary>
    /// Next awaits the backend and the directory; their answers come back through the message loop.
    /// </summary>
    private static void NextUntil(Form form, string title)
    {
        ButtonOf(form, "Next").PerformClick();
        var end = DateTime.Now.AddSeconds(30);
        while (Title(form) != title && DateTime.Now < end)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }

        Assert.Equal(title, Title(form));
    }

    [Fact]
    public void NextAndPreviousMoveBetweenStartAndSignIn()
    {
        using var form = new MainForm();
        form.Show();

        Assert.Equal("EvteDor Migration Agent 1.1.0", form.Text);
        Assert.Equal("Start", Title(form));
        Assert.False(ButtonOf(form, "Previous").Enabled);

        NextUntil(form, "Sign In");
        Assert.True(ButtonOf(form, "Previous").Enabled);

        ButtonOf(form, "Previous").PerformClick();
        Assert.Equal("Start", Title(form));
        Assert.False(ButtonOf(form, "Previous").Enabled);
    }

    [Fact]
    public void EveryPageLeadsToTheOusAndFinishEndsTheWizard()
    {
        var form = new MainForm();
        form.Show();
        NextUntil(form, "Sign In");
        Type(form, Environment.GetEnvironmentVariable("MIGRATION_API_URL")!, "contoso-key-1234");
        // A second click while sign-in is pending moves one page, not two.
        ButtonOf(form, "Next").PerformClick();
        NextUntil(form, "Enter API");
        for (var end = DateTime.Now.AddSeconds(1); DateTime.Now < end; Thread.Sleep(10))
        {
            Application.DoEvents();
        }

        Assert.Equal("Enter API", Title(form));
        Type(form, "contoso-key-1234", "Contoso-Migration");
        NextUntil(form, "AD Login");

        ButtonOf(form, "Previous").PerformClick();
        Assert.Equal(["contoso-key-1234", "Contoso-Migration"], All(form).OfType<TextBox>().Select(b => b.Text));
        NextUntil(form, "AD Login");
        Type(form, "localhost", "AD\\svc-migration", AdScannerTests.Password, "ad.local");
        NextUntil(form, "OU's Selection");
        Assert.Equal("Connected to AD. Base DN: DC=ad,DC=local", Status(form));

        ButtonOf(form, "Load OUs").PerformClick();
        var tree = All(form).OfType<TreeView>().Single();
        Assert.Contains("OU=Sales,DC=ad,DC=local", tree.Nodes.Cast<TreeNode>().Select(n => n.Text));
        Assert.Equal($"Loaded {tree.Nodes.Count} OUs/containers.", Status(form));

        ButtonOf(form, "Finish").PerformClick();
        Assert.True(form.IsDisposed);
    }
}
