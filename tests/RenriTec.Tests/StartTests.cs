/*
 * Starting with no stored user shows the Login page with user name, password and button, and the
 * drawer holds only the single login entry.
 */
using Xunit;

namespace RenriTec.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartShowsLoginPageAndOnlyTheLoginMenuEntry()
        {
            using var run = new AppRun();
            var screen = run.Phone.Screen();
            Assert.Contains("== Login ==", screen);
            Assert.Contains("Entry txtUserName", screen);
            Assert.Contains("Entry txtUserPass", screen);
            Assert.Contains("Button: Login", screen);

            screen = run.Send("menu");
            Assert.Contains("navigationDrawerList: 1 rows", screen);
            Assert.Contains("Login to Every", screen);
        }
    }
}
