/*
 * These tests give the server a version number, optionally a minimum version, and a folder of
 * files, then sign in. Depending on the versions, the app asks before updating or downloads the
 * files unprompted. The files land under Data/App/components, and button 11 on the login page
 * shows a check whose result ends in False or True.
 */
using System.IO;
using Xunit;

public class UpdateTests : AppTest
{
    /// <summary>
    /// Creates the folder the server offers, with two files, inside this test's data folder.
    /// </summary>
    string Components()
    {
        string folder = Directory.CreateDirectory(Path.Combine(Data, "server")).FullName;
        File.WriteAllText(Path.Combine(folder, "{186}"), "component");
        File.WriteAllText(Path.Combine(folder, "other.bin"), "other");
        return folder;
    }

    [Fact]
    public void TooOldVersion_AgreeingUpdates_ThenTheFileIsThereAndSignInIsAccepted()
    {
        // Version 2 with minimum 1 makes the app ask before updating.
        Server("--account alice:secret1 --version 2 --min 1 --files " + Components());
        Session app = App();
        app.Do("tap 11");
        app.Expect("2 label: {187}False");
        app.Do("tap 3", "type 2 alice", "type 3 secret1", "tap 8");
        app.Expect("== {177}\n1 label: {177}\n2 label: {176}\n3 button: {178}\n4 button: {179}", 15);
        app.Do("tap 3");
        app.Expect("2 label: {175}");
        // The downloaded file keeps the content it had on the server.
        Assert.Equal("other", File.ReadAllText(Path.Combine(Data, "App", "components", "other.bin")));
        app.Do("tap 3", "tap 11");
        // After the download, the same check ends in True.
        app.Expect("2 label: {187}True");
        app.Do("tap 3", "tap 8");
        app.Expect("== {174}");
    }

    [Fact]
    public void DecliningTheUpdateQuits()
    {
        Server("--account alice:secret1 --version 2 --min 1 --files " + Components());
        Session app = App();
        app.Do("type 2 alice", "type 3 secret1", "tap 8");
        app.Expect("4 button: {179}", 15);
        app.Do("tap 4");
        app.Expect("(app quit)");
        Assert.True(app.Ended);
        // Declining quits without creating the components folder.
        Assert.False(Directory.Exists(Path.Combine(Data, "App", "components")));
    }

    [Fact]
    public void NewerServerVersionDownloadsBeforeTheMainPage()
    {
        // Without --min, version 3 is downloaded before the main page, with no dialog.
        Server("--account alice:secret1 --version 3 --files " + Components());
        Session app = App();
        app.Do("type 2 alice", "type 3 secret1", "tap 8");
        app.Expect("== {174}");
        Assert.True(File.Exists(Path.Combine(Data, "App", "components", "{186}")));
    }
}
