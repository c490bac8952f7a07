namespace Ixvanor.Tests;

public class ChatTests
{
    [Fact]
    public void A_step_report_hides_secrets_and_a_message_hands_its_files_to_the_run()
    {
        // A password value and a long key each become •••, while the words and full stop around
        // them stay.
        Assert.Equal("typed password: ••• into Gmail", Redact.Apply("typed password: hunter2 into Gmail"));
        Assert.Equal("the key is •••.", Redact.Apply("the key is sk9f3a8b7c6d5e4f3a2b1c0d9e8f7a6b5c4d."));
        var plain = "opened com.google.android.apps.messaging; scrolled 1200 px";
        Assert.Equal(plain, Redact.Apply(plain));

        var m = new Msg { Content = "Use these", Files = [new() { Name = "a.txt", Text = "hi" }, new() { Name = "b.png", Id = 7 }] };
        // Files with text are quoted for the model, and b.png goes by its library id instead.
        Assert.Equal("Use these\n\na.txt:\nhi", Attachments.ForModel(m));
        Assert.Equal([7], Attachments.LibIds(m)!);
        Assert.Null(Attachments.LibIds(new Msg { Content = "no files" }));
    }
}
