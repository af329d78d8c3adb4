/*
 * Drives the WinForms parts the way a user would: the first-start terms dialog, the hand-over from
 * a second program copy to the first, the largest-files grid with its context menu, and the
 * command palette. UI work runs through UiThread, so modal dialogs and awaits share one message
 * loop, and private members are reached by reflection. The UI collection keeps these tests from
 * running in parallel with each other.
 */
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using FileAgent.Core;
using FileAgent.Infrastructure.Windows;
using FileAgent.WinForms;
using Xunit;

namespace FileAgent.Tests;

[Collection("UI")]
public sealed class WindowTests
{
    [Fact]
    public async Task FirstStartAsksForTheTermsDeclineEndsAcceptSavesAndLaterStartsSkip()
    {
        using var data = new TestFolder();
        // Settings and logs live in the fresh temp folder, so the first EnsureTermsAccepted call
        // finds no stored acceptance.
        var store = new JsonSettingsStore(data.Root);
        var logger = new FileAppLogger(data.Path("Logs"));

        await UiThread.RunAsync(async () =>
        {
            // Declining returns false and must save nothing, so acceptance is still required
            // afterwards.
            Assert.False(AnswerTerms(DialogResult.Cancel, () => EnsureTermsAccepted(store, logger)));
            Assert.True(UsageTerms.RequiresAcceptance(await store.LoadAsync()));

            Assert.True(AnswerTerms(DialogResult.OK, () => EnsureTermsAccepted(store, logger)));
            var settings = await store.LoadAsync();
            Assert.Equal(UsageTerms.Version, settings.AcceptedTermsVersion);
            Assert.False(UsageTerms.RequiresAcceptance(settings));

            // A later start shows no dialog: the answer would be a refusal.
            Assert.True(AnswerTerms(DialogResult.Cancel, () => EnsureTermsAccepted(store, logger)));
        });
    }

    [Fact]
    public void SecondStartHandsTheActivationToTheFirstCopy()
    {
        // A fresh GUID in the name keeps this coordinator apart from a running program and from
        // other test runs.
        var name = "FileAgent.Tests." + Guid.NewGuid().ToString("N");
        using var primary = SingleInstanceCoordinator.Create(name);
        Assert.True(primary.IsPrimary);
        using (var second = SingleInstanceCoordinator.Create(name))
        {
            Assert.False(second.IsPrimary);
            // The second copy signals and is disposed before the first one starts listening.
            second.SignalPrimaryInstance();
        }

        using var activated = new ManualResetEventSlim();
        // The request came before the window listened; it is delivered when listening starts.
        primary.StartListening(activated.Set);
        Assert.True(activated.Wait(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task LargestFilesFilterByTypeAndHandTheFolderAndSelectionOn()
    {
        using var folder = TestFolder.CreateSampleTree();
        var result = await TestFolder.ScanAsync(folder.Root);

        await UiThread.RunAsync(async () =>
        {
            using var view = new LargestFilesView();
            string? folderRequested = null;
            IReadOnlyList<RecycleSelection>? recycle = null;
            view.FolderRequested += path => folderRequested = path;
            view.RecycleRequested = selection => recycle = selection;
            view.SetResult(result);
            view.SetExtensionFilter(".jpg");
            // The grid is a private field, read by reflection to check the rows and drive the
            // menu.
            var grid = (DataGridView)typeof(LargestFilesView).GetField("_grid", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(view)!;

            Assert.Equal(["b.jpg", "c.jpg"], grid.Rows.Cast<DataGridViewRow>().Select(row => ((LargestFileEntry)row.Tag).Name));
            // Column 1 of row 1 belongs to c.jpg, the smaller of the two .jpg rows.
            grid.CurrentCell = grid[1, 1];
            grid.Rows[1].Selected = true;
            Click(grid.ContextMenuStrip!, "Ordner in der Analyse zeigen");
            Click(grid.ContextMenuStrip!, "In den Papierkorb verschieben");
            Assert.Equal(folder.Path("sub", "deep"), folderRequested);
            // c.jpg lies in sub\deep and takes 8,192 bytes on 4 KiB clusters.
            Assert.Equal([(folder.Path("sub", "deep", "c.jpg"), 8_192L)], recycle!.Select(item => (item.Path, item.AllocatedSize)));
            // A right-click on another row makes the menu act on that row.
            typeof(DataGridView).GetMethod("OnCellMouseDown", BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(grid, [new DataGridViewCellMouseEventArgs(1, 0, 5, 5, new MouseEventArgs(MouseButtons.Right, 1, 0, 0, 0))]);
            Click(grid.ContextMenuStrip!, "In den Papierkorb verschieben");
            Assert.Equal([folder.Path("sub", "b.jpg")], recycle.Select(item => item.Path));

            view.SetExtensionFilter(null);
            Assert.Equal(5, grid.Rows.Count);
            // Gives the async lambda an await, as RunAsync takes a Func<Task>.
            await Task.CompletedTask;
        });
    }

    [Fact]
    public async Task PaletteRunsTheCommandItsSearchFinds()
    {
        await UiThread.RunAsync(async () =>
        {
            var ran = new List<string>();
            using var palette = new CommandPalette(
            [
                new("Übersicht", "Seite", UiIcon.Grid, () => ran.Add("Übersicht")),
                new("Dateitypen", "Seite", UiIcon.Pie, () => ran.Add("Dateitypen")),
                new("Nutzungsbedingungen anzeigen", "Info", UiIcon.ShieldCheck, () => ran.Add("Nutzungsbedingungen"))
            ]);
            var search = (TextBox)typeof(CommandPalette).GetField("_search", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(palette)!;
            var onKeyDown = typeof(CommandPalette).GetMethod("SearchOnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)!;

            search.Text = "nicht vorhanden";
            // Enter with no match runs nothing; "typen" then matches only Dateitypen.
            onKeyDown.Invoke(palette, [search, new KeyEventArgs(Keys.Enter)]);
            search.Text = "typen";
            onKeyDown.Invoke(palette, [search, new KeyEventArgs(Keys.Enter)]);

            Assert.Equal(["Dateitypen"], ran);
            await Task.CompletedTask;
        });
    }

    private static bool EnsureTermsAccepted(ISettingsStore store, IAppLogger logger) =>
        (bool)typeof(MainForm).Assembly.GetType("FileAgent.WinForms.Program")!
            .GetMethod("EnsureTermsAccepted", BindingFlags.Static | BindingFlags.NonPublic)!
            .Invoke(null, [store, logger])!;

    /// <summary>
    /// Clicks the terms dialog's button with the given result once it is open, as a user would.
    /// </summary>
    private static bool AnswerTerms(DialogResult answer, Func<bool> start)
    {
        // A WinForms timer ticks on this thread's message loop, which keeps running inside the
        // modal dialog, so it can click while start is still blocked.
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            var dialog = Application.OpenForms.OfType<TermsDialog>().FirstOrDefault(form => form.Visible);
            // Until the dialog is visible, each tick does nothing; once it is, the button with the
            // wanted DialogResult is clicked, which closes the dialog with that result.
            var target = dialog is null ? null : AllControls(dialog).OfType<Button>().FirstOrDefault(item => item.DialogResult == answer);
            target?.PerformClick();
        };
        timer.Start();
        return start();
    }

    /// <summary>
    /// Depth first, each control listed before its own children.
    /// </summary>
    private static IEnumerable<Control> AllControls(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => AllControls(child).Prepend(child));

    /// <summary>
    /// Single fails the test if no item or more than one item has exactly this text.
    /// </summary>
    private static void Click(ContextMenuStrip menu, string text) =>
        menu.Items.OfType<ToolStripMenuItem>().Single(item => item.Text == text).PerformClick();
}
