namespace Ixvanor.Tests;

// Paths.UseAccount is global to the process: every test that switches accounts is in "paths".
[Collection("paths")]
public class StoreTests
{
    [Fact]
    public void Chats_are_kept_per_account_and_trash_hides_them()
    {
        Paths.UseAccount(Paths.AccountKey("store-ann@example.com"));
        var chat = new Chat { Title = "Book a table", Device = "phone-1" };
        chat.Messages.Add(new Msg { Role = "user", Content = "book it", Files = [new FileAtt { Name = "menu.pdf", Id = 7 }] });
        Store.SaveChat(chat);
        File.WriteAllText(Path.Combine(Paths.Chats, "damaged.json"), "{\"Id\": ");

        var back = Assert.Single(Store.LoadChats());
        Assert.Equal((chat.Id, "Book a table", "phone-1"), (back.Id, back.Title, back.Device));
        Assert.Equal("book it", back.Messages[0].Content);
        Assert.Equal("menu.pdf", back.Messages[0].Files![0].Name);

        Paths.UseAccount(Paths.AccountKey("store-bob@example.com"));
        Assert.Empty(Store.LoadChats());

        Paths.UseAccount(Paths.AccountKey("store-ann@example.com"));
        Store.TrashChat(chat);
        Assert.Empty(Store.LoadChats());
    }

    [Fact]
    public void Settings_keep_their_values_and_the_language()
    {
        Store.Save(Store.SettingsFile, new Settings { Lang = "pt", Email = "a@b.c", WallRate = 2, RightOpen = false, WinW = 1200.5, LastChat = "c1" });
        var s = Store.Load(Store.SettingsFile, new Settings());
        Assert.Equal(("pt", "a@b.c", 2, false, 1200.5, "c1"), (s.Lang, s.Email, s.WallRate, s.RightOpen, s.WinW, s.LastChat));
        Assert.Equal("pt", L.Saved());
    }
}
