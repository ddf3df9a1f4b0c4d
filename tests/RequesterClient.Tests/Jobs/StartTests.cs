using Xunit;

namespace RequesterClient.Tests.Jobs
{
    /// <summary>
    /// The start on the device stand-in with no server: Login, its validation, and the app's error
    /// when the server can't be reached.
    /// </summary>
    [Collection("device")]
    public class StartTests
    {
        [Fact]
        public void StartShowsLoginThatValidatesAndReportsAnUnreachableServer()
        {
            using var device = new Device();
            var screen = device.WaitFor("#loginScreen_logIn_button");

            screen = device.Type(screen, "#loginScreen_email_entry", "tech1@acme.test");
            screen = device.Tap(screen, "#loginScreen_logIn_button");
            Assert.Contains("Password must not be empty.", screen);

            screen = device.Type(screen, "#loginScreen_password_entry", "Tech123!");
            device.Tap(screen, "#loginScreen_logIn_button");
            device.WaitFor("No internet connection.");
        }
    }
}
