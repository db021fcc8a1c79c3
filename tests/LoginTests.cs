/*
 * These tests run the app as its own process through Session, writing commands such as "tap N",
 * "type N text", "toggle N" and "back" to it, and matching the numbered screen lines it prints.
 * AppTest gives each test a fresh data folder and a free port. Tests that need answers from the
 * server call Server() first, which starts it with the account alice:secret1. The test that never
 * starts it gets failed connections. Some tests also read or write the saved settings directly in
 * the test process through 通信.配置, or build a LoginPage here.
 */
using System;
using System.IO;
using App.Views;
using Resources;
using Xunit;
using 我的模块;
using 通信模块;

public class LoginTests : AppTest
{
    [Fact]
    public void StartShowsLoginPage_EmptyUserNameIsRefused_BackQuits()
    {
        // App() waits for the home screen's last button, so Seen holds the whole first screen that
        // the checks below search.
        Session app = App();
        Assert.Contains("1 label: {104}\n2 entry: {105} []\n3 entry: {107} []\n4 switch: {109} [off]", app.Seen);
        Assert.Contains("6 switch: {110} [off]", app.Seen);
        Assert.Contains("8 button: {111}\n9 button: {112}\n10 button: {113}\n11 button: {114}", app.Seen);
        // Signing in with an empty user name opens a dialog, and its button 3 closes it.
        app.Do("tap 8");
        // Expect searches only output printed after the previous match, so an earlier screen
        // cannot satisfy it.
        app.Expect("== {142}\n1 label: {142}\n2 label: {183}\n3 button: {123}");
        app.Do("tap 3");
        app.Expect("8 button: {111}");
        app.Do("back");
        // Ended waits up to five seconds for the app process to exit.
        app.Expect("(app quit)");
        Assert.True(app.Ended);
    }

    [Fact]
    public void SignInShowsMainPage_AndSavesTheSettingsEncrypted_RememberOffForgetsThePassword()
    {
        Server();
        Session app = App();
        // The commands are written in order. Toggle 4 turns on the remember switch before signing
        // in.
        app.Do("type 2 alice", "type 3 secret1", "toggle 4", "tap 8");
        app.Expect("(screen reader) {185}");
        app.Expect("== {174}\n1 label: {174}");
        // The settings land under Data/App because AppTest points XDG_DATA_HOME at Data.
        string file = File.ReadAllText(Path.Combine(Data, "App", "settings.json"));
        Assert.DoesNotContain("alice", file);
        Assert.DoesNotContain("secret1", file);
        // Reading the same keys back through 通信.配置.读密文 gives the plain values, although the raw
        // file contains neither.
        Assert.Equal("alice", 通信.配置.读密文(StringTable.GetString115(), StringTable.GetString106(), ""));
        Assert.Equal("secret1", 通信.配置.读密文(StringTable.GetString115(), StringTable.GetString118(), ""));
        Assert.Equal("{116}", 通信.配置.读密文(StringTable.GetString115(), StringTable.GetString109(), ""));
        Assert.Equal("{119}", 通信.配置.读密文(StringTable.GetString115(), StringTable.GetString110(), ""));
        // Signing in again with remember switched off forgets the saved password.
        app = App();
        // The restored remember switch is on, so toggling it here turns it off for this sign-in.
        app.Do("toggle 4", "tap 8");
        app.Expect("== {174}");
        app = App();
        Assert.Contains("3 entry: {107} []\n4 switch: {109} [off]", app.Seen);
    }

    [Fact]
    public void RememberAndAutoSignIn_NextStartSignsInBySelf()
    {
        Server();
        Session app = App();
        app.Do("type 2 alice", "type 3 secret1", "toggle 4", "toggle 6", "tap 8");
        app.Expect("== {174}");
        app = App();
        // With auto sign-in on, the next start fills both entries and disables them, then reaches
        // the main page with no tap.
        Assert.Contains("2 entry: {105} [alice] (disabled)\n3 entry: {107} [*******] (disabled)", app.Seen);
        app.Expect("== {174}");
    }

    [Fact]
    public void WrongPasswordShowsTheServersMessage()
    {
        Server();
        Session app = App();
        app.Do("type 2 alice", "type 3 wrong1", "tap 8");
        app.Expect("== {181}\n1 label: {181}\n2 label: wrong user name or password", 15);
        app.Do("tap 3");
        app.Expect("8 button: {111}");
    }

    [Fact]
    public void ServerNotReachableShowsTheGenericMessage_CancelShowsNone()
    {
        // No server is started, so nothing listens on Port and the sign-in cannot connect.
        Session app = App();
        app.Do("type 2 alice", "type 3 secret1", "tap 8");
        app.Expect("2 label: {180}", 15);
        // A second attempt changes button 8's label. Tapping it again cancels, and the error
        // dialog must not follow afterwards.
        app.Do("tap 3", "tap 8");
        app.Expect("8 button: {182}");
        app.Do("tap 8");
        app.Expect("(screen reader) {111}");
        app.Do("wait 11", "back");
        Assert.DoesNotContain("{181}", app.Expect("(app quit)"));
    }

    [Fact]
    public void SettingsPageAddressIsUsedByTheNextSignIn()
    {
        // Port 1 on loopback, which the settings page shows before it is edited.
        通信.服务器地址 = "127.0.0.1:1";
        Server();
        Session app = App();
        app.Do("tap 9");
        app.Expect("3 entry: host:port [127.0.0.1:1]");
        // Saving with button 4 stores the working address that the next sign-in uses.
        app.Do("type 3 127.0.0.1:" + Port, "tap 4");
        app.Expect("8 button: {111}");
        app.Do("type 2 alice", "type 3 secret1", "tap 8");
        app.Expect("== {174}");
    }

    [Fact]
    public void SavedPasswordIsRestoredWithinThirtyDaysOnly()
    {
        foreach (int days in new[] { 30, 31 })
        {
            通信.配置.写密文(StringTable.GetString115(), StringTable.GetString118(), "secret1");
            // This stores a save time of now minus days × 86400 minus one second, for example
            // 2,592,001 seconds ago for 30 days.
            通信.配置.写密文(StringTable.GetString115(), StringTable.GetString117(), (时间.取时间戳(true) - days * 86400 - 1).ToString());
            var page = new LoginPage();
            // A LoginPage built here shows the password masked at 30 days and leaves the entry
            // null at 31.
            Assert.Equal(days == 30 ? "*******" : null, page.PasswordEntry.Text);
        }
    }
}
