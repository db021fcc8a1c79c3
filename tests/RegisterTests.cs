/*
 * These tests reach the two registration pages through the login page's button 10, which opens a
 * chooser. They fill in fields, pass each check dialog by tapping its button 3, and finish either
 * by signing in or by reaching a refusal from the server. The verification code is taken from the
 * server's output with Code(). The last test checks that cancel and back both lead to the login
 * page.
 */
using Xunit;

public class RegisterTests : AppTest
{
    /// <summary>
    /// Opens the chooser and waits for its button 3 line before tapping, so the tap reaches the
    /// chooser screen.
    /// </summary>
    Session OpenFromHome(string button)
    {
        Session app = App();
        app.Do("tap 10");
        app.Expect("3 button: {79}");
        app.Do("tap " + button);
        return app;
    }

    [Fact]
    public void RegisterPage_ChecksNames_SendsCode_RegistersAndSignsIn()
    {
        Session server = Server();
        Session app = OpenFromHome("2");
        app.Expect("10 button: {103}");
        // The name alice already exists through the server's default account, so its check reports
        // it, while bob's check passes.
        app.Do("type 2 alice", "tap 3");
        app.Expect("== {142}\n1 label: {142}\n2 label: {150}alice{151}");
        app.Do("tap 3", "type 2 bob", "tap 3");
        app.Expect("== {140}\n1 label: {140}\n2 label: {150}bob{152}");
        // Fields 4 and 5 hold the password twice and field 6 the phone number. Button 7 asks for a
        // code, and the dialog shows the number's last four digits.
        app.Do("tap 3", "type 4 secret2", "type 5 secret2", "type 6 13800005678", "tap 7");
        app.Expect("2 label: {172}5678{173}");
        string code = Code(server, "13800005678");
        app.Do("tap 3");
        app.Expect("7 button: 5");
        // Expect("\n") returns the rest of the countdown button's line, which must show {120} and
        // the disabled mark.
        Assert.Contains("{120} (disabled)", app.Expect("\n"));
        app.Do("type 8 " + code, "tap 9");
        app.Expect("2 label: {165}");
        app.Do("tap 3");
        app.Expect("== {174}");
        // The server prints the registered name, which confirms the request reached it.
        server.Expect("registered bob");
    }

    [Fact]
    public void RegisterPage_RefusesDifferentOrUnsafePasswords_WrongCode_TakenName()
    {
        Session server = Server();
        Session app = OpenFromHome("2");
        // The two password fields differ, so registering is refused with no code typed.
        app.Do("type 2 alice", "type 4 secret2", "type 5 secret3", "tap 9");
        app.Expect("2 label: {129}");
        app.Do("tap 3");
        // After the refusal, both password fields are empty again.
        app.Expect("4 entry: {100} []\n5 entry: {90} []");
        app.Do("type 4 abc&def1", "type 5 abc&def1", "tap 9");
        app.Expect("2 label: {132}");
        app.Do("tap 3", "type 4 secret2", "type 5 secret2", "type 6 13800005678", "tap 7");
        string code = Code(server, "13800005678");
        // The wrong code always differs from the real one: 1001 is used when the real code is
        // 1000.
        app.Do("tap 3", "type 8 " + (code == "1000" ? "1001" : "1000"), "tap 9");
        app.Expect("2 label: wrong code");
        app.Do("tap 3", "type 8 " + code, "tap 9");
        // With the right code, the server then refuses the name alice, and its message is shown
        // verbatim.
        app.Expect("2 label: name already taken");
    }

    [Fact]
    public void RegistrationPage_EmailClearsFields_SendsCode_RegistersThenSignsIn()
    {
        Session server = Server();
        Session app = OpenFromHome("3");
        app.Expect("9 button: {93}");
        // Picking option 1 in picker 2 switches the page's form, and field 3 is cleared, as the
        // next screen shows.
        app.Do("type 3 12345", "pick 2 1");
        app.Expect("3 entry: {82} []\n4 button: {94}\n5 entry: {95} []");
        app.Do("type 3 cy@example", "tap 4");
        app.Expect("2 label: {124}");
        app.Do("tap 3", "type 3 cy@example.com", "tap 4");
        app.Expect("2 label: {145}");
        string code = Code(server, "cy@example.com");
        app.Do("tap 3", "type 5 " + code, "type 6 secret3", "type 7 secret3", "tap 8");
        app.Expect("2 label: {139}");
        app.Do("tap 3");
        // After both dialogs, the login page opens with the e-mail address already filled in as
        // the user name.
        app.Expect("2 label: {184}");
        app.Do("tap 3");
        app.Expect("2 entry: {105} [cy@example.com]");
        app.Do("type 3 secret3", "tap 8");
        app.Expect("== {174}");
    }

    [Fact]
    public void CancelAndBackReturnToTheLoginPage()
    {
        Session app = OpenFromHome("2");
        // The same round runs once with the cancel buttons and once with the system back command.
        foreach (string command in new[] { "tap 10", "back" })
        {
            app.Expect("== {97}");
            app.Do(command);
            app.Expect("8 button: {111}");
            app.Do("tap 10", "tap 3");
            app.Expect("9 button: {93}");
            app.Do(command == "back" ? "back" : "tap 9");
            app.Expect("8 button: {111}");
            // Reopens the chooser and either opens the first page for the next round or goes back
            // to the login page.
            app.Do("tap 10", command == "back" ? "back" : "tap 2");
        }
        app.Expect("8 button: {111}");
    }
}
