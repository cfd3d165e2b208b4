/*
 * Tests the status badges, the login, and PatchService's status rules against a StubServer whose
 * data file holds one account and fixed status values. Window tests read badge text through each
 * badge's _value field, and label text through the form's private fields. Service tests check that
 * a missing server gives results rather than exceptions. They also check how a ClientArchiveUrl in
 * the status is judged against the server's own origin.
 */
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ArenaServer;
using PBTikArenaLauncher;
using Xunit;
using static LauncherTests.Harness;

namespace LauncherTests
{
    /// <summary>
    /// The status badges and the login, against the arena stand-in.
    /// </summary>
    public class ServerJobTests
    {
        [Fact]
        public void BadgesShowServerStatusThenOfflineWhenItStops()
        {
            OnUi(() =>
            {
                string url;
                StubServer server = StartServer(out url);
                WriteIni(url, NewDir());
                using (LauncherForm form = Show())
                {
                    // The expected values come from the data StartServer writes: GameOnline false,
                    // 1234 players and patch 2.0.1.
                    PumpUntil(() => Badge(form, "_badgeAuth") == "ONLINE");
                    Assert.Equal("OFFLINE", Badge(form, "_badgeGame"));
                    Assert.Equal("ONLINE", Badge(form, "_badgeBattle"));
                    Assert.Equal("1234", Badge(form, "_badgePlayers"));
                    Assert.Equal("2.0.1", Badge(form, "_badgePatch"));

                    // After the server is disposed, Cek Update starts a new status request that
                    // fails, which turns the patch badge OFFLINE and the auth badge N/A.
                    server.Dispose();
                    Click(form, "Cek Update");
                    PumpUntil(() => Badge(form, "_badgePatch") == "OFFLINE");
                    Assert.Equal("N/A", Badge(form, "_badgeAuth"));
                }
            });
        }

        [Fact]
        public void LoginShowsProfileRefusesWrongPasswordAndRemembersUsername()
        {
            OnUi(() =>
            {
                string url;
                using (StartServer(out url))
                {
                    WriteIni(url, NewDir());
                    using (LauncherForm form = Show())
                    {
                        Field<TextBox>(form, "_txtUsername").Text = "tester";
                        TextBox password = Field<TextBox>(form, "_txtPassword");
                        password.Text = "benar";
                        Click(form, "Login Akun");
                        // The profile panel must show the account's name, rank, cash and GP, with
                        // the numbers formatted by the current culture's N0 pattern.
                        PumpUntil(() => Field<Panel>(form, "_pnlProfile").Visible);
                        Assert.Equal("Penguji", Label(form, "_lblPlayerNameVal"));
                        Assert.Equal("Kopral", Label(form, "_lblRankVal"));
                        Assert.Equal(string.Format("{0:N0}", 1234567L), Label(form, "_lblCashVal"));
                        Assert.Equal(string.Format("{0:N0}", 8900L), Label(form, "_lblGpVal"));

                        password.Text = "salah";
                        // OnKeyDown is protected, so reflection calls it with Return to log in as
                        // the Enter key would. The wrong password must then hide the profile and
                        // show the feedback.
                        typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)
                            .Invoke(password, new object[] { new KeyEventArgs(Keys.Return) });
                        PumpUntil(() => !Field<Panel>(form, "_pnlProfile").Visible);
                        PumpUntil(() => Label(form, "_lblLoginFeedback") == "Username atau password salah.");
                        // The feedback label must take exactly this colour.
                        Assert.Equal(Color.FromArgb(239, 68, 68), Field<Label>(form, "_lblLoginFeedback").ForeColor);
                    }
                    // A second window must start with the last username already filled in.
                    using (LauncherForm form = Show())
                    {
                        Assert.Equal("tester", Field<TextBox>(form, "_txtUsername").Text);
                    }
                }
            });
        }

        [Fact]
        public async Task NoServerGivesUnreachableStatusAndFailedLoginWithoutThrowing()
        {
            WriteIni("http://127.0.0.1:1", NewDir());
            using (PatchService service = new PatchService())
            {
                ServerStatusInfo status = await service.FetchStatusAsync(CancellationToken.None);
                // Port 1 refuses at once, so the status comes back unreachable with an error
                // message. The login then fails with a message mentioning the server, and neither
                // call throws.
                Assert.False(status.Reachable);
                Assert.NotEmpty(status.ErrorMessage);
                LoginResult login = await service.LoginAsync("tester", "benar", CancellationToken.None);
                Assert.False(login.Success);
                Assert.Contains("server", login.Message);
                // Empty fields are refused before any request, so the message is not a
                // connection failure.
                login = await service.LoginAsync("tester", "", CancellationToken.None);
                Assert.Equal("Username dan password wajib diisi.", login.Message);
            }
        }

        [Fact]
        public async Task ArchiveUrlOffTheServerOriginIsBlockedAndRelativeOneResolves()
        {
            string url;
            // The archive URL names port 1 rather than the server's port, so its origin differs.
            // The status still counts as reachable but is blocked with a same-origin message.
            using (StartServer(out url, ",\"ClientArchiveUrl\":\"http://127.0.0.1:1/client.zip\""))
            {
                WriteIni(url, NewDir());
                using (PatchService service = new PatchService())
                {
                    ServerStatusInfo status = await service.FetchStatusAsync(CancellationToken.None);
                    Assert.True(status.Reachable);
                    Assert.True(status.SecurityBlocked);
                    Assert.Contains("same-origin", status.ErrorMessage);
                }
            }
            using (StartServer(out url, ",\"ClientArchiveUrl\":\"/files/client.zip\""))
            {
                WriteIni(url, NewDir());
                using (PatchService service = new PatchService())
                {
                    ServerStatusInfo status = await service.FetchStatusAsync(CancellationToken.None);
                    Assert.False(status.SecurityBlocked);
                    // A relative archive URL is resolved against the server URL, and the status
                    // carries a 64-character hash for the archive.
                    Assert.Equal(url + "/files/client.zip", status.ClientArchiveUrl);
                    Assert.Equal(64, status.ClientArchiveSha256.Length);
                }
            }
        }
    }
}
