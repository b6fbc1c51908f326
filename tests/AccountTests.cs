/*
 * Drives the launcher's account commands end to end through StandIns.Start, which returns a
 * command's printed output and sets code to its exit code, and reads named values out of that
 * output with StandIns.Field. Each flow chains its steps: the challengeId from one command is
 * passed to the next, and the one-time code is read from the API's outbox for the address. A
 * failure prints "error: name (HTTP status)" and exits 1. The last test builds LauncherAuthClient
 * directly to watch origin failover change its BaseOrigin.
 */
using System;
using Xunit;

namespace TorriTec.Launcher.Tests
{
    public class AccountTests
    {
        /// <summary>
        /// The login test expects this account to already exist with password launcher-pass-1,
        /// since no test here registers it.
        /// </summary>
        private const string Player = "player@example.test";

        /// <summary>
        /// Returns the reply of the outbox endpoint for an address, which the tests pass unchanged
        /// as the code argument; EscapeDataString keeps the @ of the address from breaking the
        /// query.
        /// </summary>
        private static string Outbox(string address)
        {
            return StandIns.Get(StandIns.ApiOrigin + "outbox?to=" + Uri.EscapeDataString(address));
        }

        [Fact]
        public void LoginOnANewDeviceTakesTheMailedCode()
        {
            int code;
            // A wrong password fails before any challenge is issued: it prints the error name with
            // HTTP 401 and exits 1.
            Assert.Contains("error: invalid_credentials (HTTP 401)", StandIns.Start(out code, "login", Player, "wrong"));
            Assert.Equal(1, code);
            // The right password on a device not yet known gives a challenge rather than a
            // session; the mailed code and a device name then complete it.
            string challenge = StandIns.Field(StandIns.Start(out code, "login", Player, "launcher-pass-1"), "challengeId");
            Assert.NotNull(challenge);
            string session = StandIns.Start(out code, "verify-device", challenge, Outbox(Player), "Test PC");
            Assert.Equal(0, code);
            // A session token is 64 lowercase hex characters, that is 32 bytes.
            Assert.Matches("^[0-9a-f]{64}$", StandIns.Field(session, "sessionToken"));
        }

        [Fact]
        public void RegisterByMailGivesASessionAndRefusesMismatchedPasswords()
        {
            // A fresh address each run keeps registration from colliding with accounts made by
            // earlier runs.
            string email = Guid.NewGuid().ToString("N") + "@example.test";
            int code;
            string challenge = StandIns.Field(StandIns.Start(out code, "register", email), "challengeId");
            Assert.Equal("verified", StandIns.Field(StandIns.Start(out code, "register-verify", challenge, Outbox(email)), "status"));
            // password_mismatch exits 1 but leaves the verified challenge usable, so the next call
            // with equal passwords still completes it.
            Assert.Contains("password_mismatch", StandIns.Start(out code, "register-complete", challenge, "pass-1", "pass-2"));
            Assert.Equal(1, code);
            Assert.NotNull(StandIns.Field(StandIns.Start(out code, "register-complete", challenge, "pass-1", "pass-1"), "sessionToken"));
        }

        [Fact]
        public void TelegramSignInCompletesAfterTheLinkIsOpened()
        {
            int code;
            // The output of this command carries both the challengeId and the link to open.
            string started = StandIns.Start(out code, "telegram", "--remember");
            string challenge = StandIns.Field(started, "challengeId");
            Assert.Equal("pending", StandIns.Field(StandIns.Start(out code, "telegram-status", challenge), "status"));
            // Completing before the link is opened fails with not_confirmed.
            Assert.Contains("not_confirmed", StandIns.Start(out code, "telegram-complete", challenge, "pass-1", "pass-1"));
            // Opening the link with a plain GET is what confirms the challenge.
            StandIns.Get(StandIns.Field(started, "link"));
            Assert.Equal("confirmed", StandIns.Field(StandIns.Start(out code, "telegram-status", challenge), "status"));
            Assert.NotNull(StandIns.Field(StandIns.Start(out code, "telegram-complete", challenge, "pass-1", "pass-1"), "sessionToken"));
        }

        [Fact]
        public void RestoreRotatesTheTokenAndLogoutRevokesIt()
        {
            string token = SignIn();
            int code;
            // restore gives a new token, and the token it was given stops working at once, as the
            // next call shows.
            string rotated = StandIns.Field(StandIns.Start(out code, "restore", token), "sessionToken");
            Assert.NotEqual(token, rotated);
            Assert.Contains("invalid_session", StandIns.Start(out code, "restore", token));
            // logout revokes the rotated token, so restoring it afterwards fails with HTTP 401 and
            // exit code 1.
            StandIns.Start(out code, "logout", rotated);
            Assert.Contains("error: invalid_session (HTTP 401)", StandIns.Start(out code, "restore", rotated));
            Assert.Equal(1, code);
        }

        [Fact]
        public void TicketCarriesAValidFrontPassThatTheEnvironmentSignalTakes()
        {
            int code;
            // The same third argument goes to both ticket and env-signal; the front pass carried
            // in the ticket must be accepted by env-signal for the pre-launch stage.
            string ticket = StandIns.Start(out code, "ticket", SignIn(), "x64dbg");
            Assert.Equal("yes", StandIns.Field(ticket, "frontPassValid"));
            Assert.Contains("answered: yes", StandIns.Start(out code, "env-signal", StandIns.Field(ticket, "frontPass"), "pre-launch", "x64dbg"));
        }

        [Fact]
        public void AnUnreachableOriginFailsOverAndTheAnsweringOneLeads()
        {
            // The first origin, port 1 on localhost, does not answer, so the request can only
            // succeed by failing over to the second.
            LauncherAuthClient client = new LauncherAuthClient(LauncherAuthClient.ResolveBaseOrigins("https://localhost:1/," + StandIns.ApiOrigin));
            Assert.Equal("code_sent", client.RegisterStart(Guid.NewGuid().ToString("N") + "@example.test", null).Status);
            // After the failover the client keeps the origin that answered as BaseOrigin, so later
            // calls start there.
            Assert.Equal(new Uri(StandIns.ApiOrigin), client.BaseOrigin);
        }

        /// <summary>Registers a new account and gives its session token.</summary>
        private static string SignIn()
        {
            // Same three steps as the registration test, without checking the statuses in between.
            string email = Guid.NewGuid().ToString("N") + "@example.test";
            int code;
            string challenge = StandIns.Field(StandIns.Start(out code, "register", email), "challengeId");
            StandIns.Start(out code, "register-verify", challenge, Outbox(email));
            return StandIns.Field(StandIns.Start(out code, "register-complete", challenge, "pass-1", "pass-1"), "sessionToken");
        }
    }
}
