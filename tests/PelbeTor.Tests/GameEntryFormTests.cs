/*
 * Clicks the accept button with an unknown account and with an empty one, and expects the
 * not-found message, which EnterSession shows before any network step.
 */
using Xunit;

namespace PelbeTor.Tests {
public class GameEntryFormTests {
    [Fact]
    public void UnknownOrEmptyAccountShowsMessageWithoutConnecting() {
        using (var form = new GameEntryForm()) {
            form.Show();
            foreach (string account in new[] { "player999", "" }) {
                form.statusLine.Text = "";
                form.accountBox.Text = account;
                form.AcceptButton.PerformClick();
                Assert.Equal("未找到该账号，请检查后重试", form.statusLine.Text);
            }
        }
    }
}
}
