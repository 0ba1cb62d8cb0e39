/*
 * Checks the four ways a key reaches the window: pasting from the clipboard, typing, dropping a
 * file, and the replace button with its back link. Keys are built by Ui.KeyFor, and a broken key
 * is either empty or one whose profile names no channel. A save counts as done only when three
 * things hold: the saved-key title is shown, the main view is visible, and the profile file does
 * not hold the profile in plain text.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

/// <summary>Jobs 3 to 6: a key from the clipboard, typed, dropped, and replaced.</summary>
public sealed class KeyTests : ClientTest
{
    /// <summary>
    /// Import through the core beside the tests only resolves the server name, so nothing needs to
    /// listen on 8443.
    /// </summary>
    private static readonly string Key = Ui.KeyFor("server=127.0.0.1;tls=8443");

    private void AssertSaved()
    {
        Ui.Until(() => Ui.Title(client) == "Ключ сохранён");
        Assert.True(Ui.Get<Panel>(client, "mainView").Visible);
        Assert.DoesNotContain("server=", File.ReadAllText(ConnectionStore.ProfilePath));
    }

    [Fact]
    public void ClipboardKeyIsSavedAndClipboardCleared()
    {
        // First the clipboard holds text with no key, and pressing paste must give a hint rather
        // than save anything.
        Clipboard.SetText("no key here");
        client = Ui.Open();
        Button paste = Ui.Get<Button>(client, "pasteKey");
        Assert.Equal("Вставить ключ", paste.Text);
        Ui.Click(paste);
        Assert.StartsWith("В буфере обмена нет ключа", Ui.Get<Label>(client, "keyHint").Text);

        Clipboard.SetText(Key);
        // Hiding and showing the window again must make it look at the clipboard again, after
        // which the button offers the key.
        client.Hide();
        client.Show();
        Assert.Equal("✓  Вставить ключ из буфера", paste.Text);
        Ui.Click(paste);
        AssertSaved();
        // A successful paste must clear the clipboard text.
        Assert.False(Clipboard.ContainsText());
    }

    [Fact]
    public void TypedKeyIsSavedAndABrokenOneKeepsThePrevious()
    {
        client = Ui.Open();
        // Surrounding spaces and a trailing newline must not stop the key from being accepted.
        Ui.Get<TextBox>(client, "manualKey").Text = "  " + Key + "\n";
        Ui.Click(Ui.Find<Button>(client, "Сохранить ключ"));
        AssertSaved();
        byte[] saved = File.ReadAllBytes(ConnectionStore.ProfilePath);

        // An empty key and a key whose profile has no channel must both fail and leave the saved
        // file byte-for-byte unchanged.
        foreach (string broken in new[] { "", Ui.KeyFor("server=127.0.0.1") })
        {
            Ui.Click(Ui.Find<Button>(client, "Заменить ключ"));
            Ui.Get<TextBox>(client, "manualKey").Text = broken;
            Ui.Click(Ui.Find<Button>(client, "Сохранить ключ"));
            Label hint = Ui.Get<Label>(client, "keyHint");
            Ui.Until(() => hint.Text.StartsWith("Ключ не подошёл"));
            Assert.Equal(saved, File.ReadAllBytes(ConnectionStore.ProfilePath));
        }
    }

    [Fact]
    public void DroppedFileKeyIsImported()
    {
        client = Ui.Open();
        string file = Path.GetTempFileName();
        File.WriteAllText(file, "no key in here");
        Drop(file);
        Assert.Equal("В файле не найден ключ LIMVPN1….", Ui.Get<Label>(client, "keyHint").Text);

        // The key sits between other lines after a label, so the window must find the LIMVPN1.
        // token inside the file's text.
        File.WriteAllText(file, "Ваш ключ:\nkey: " + Key + "\nдо связи");
        Drop(file);
        AssertSaved();
        File.Delete(file);
    }

    private void Drop(string file)
    {
        // The drop is simulated by invoking the form's OnDragDrop with a FileDrop data object
        // holding one path; no real drag takes place.
        DataObject data = new DataObject(DataFormats.FileDrop, new[] { file });
        Ui.Raise(client, "OnDragDrop", new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
    }

    [Fact]
    public void ReplaceKeyOpensKeyViewAndBackLinkReturns()
    {
        // The key is only stored here; port 8443 is never connected to.
        Ui.SaveKey(8443);
        client = Ui.Show();
        Ui.Click(Ui.Find<Button>(client, "Заменить ключ"));
        Assert.True(Ui.Get<Panel>(client, "keyView").Visible);
        Assert.Equal("Новый ключ заменит сохранённый.", Ui.Get<Label>(client, "keyHint").Text);
        LinkLabel back = Ui.Get<LinkLabel>(client, "backLink");
        Assert.True(back.Visible);
        // LinkClicked is raised through OnLinkClicked with the label's first link, as a mouse
        // click would raise it.
        Ui.Raise(back, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(back.Links[0]));
        Assert.True(Ui.Get<Panel>(client, "mainView").Visible);
    }
}
