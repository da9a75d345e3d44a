/*
 * Checks the PlayerMessage wire format. A message written with ToString and read back by the
 * two-argument constructor must keep its fields. CreateMessageFromCommandLine turns launcher
 * arguments into an External message with JSON request parameters, or into an Internal Initialize.
 * Raw and Header build message XML by hand to feed in malformed input. Parse failures show up in
 * HasError and LastError rather than as exceptions, while a missing partner or host on the
 * command-line path throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Telvovo.Core;
using Telvovo.Core.Player;
using Xunit;

namespace Telvovo.Tests
{
    /// <summary>
    /// The listener's wire format (Player/PlayerMessage.cs): the XML a message becomes and is read back from,
    /// and the message a launcher builds from its command line.
    /// </summary>
    public class CorePlayerMessageTests
    {
        /// <summary>
        /// Declared on the root element of every hand-built message.
        /// </summary>
        const string Xmlns = "xmlns:i=\"http://www.w3.org/2001/XMLSchema-instance\"";

        /// <summary>
        /// The body, if any, follows Headers inside PlayerMessage. The headers argument is already
        /// a run of Item elements, and nothing is escaped.
        /// </summary>
        static string Raw(string messageType, string headers, string body = "")
        {
            return "<PlayerMessage " + Xmlns + "><MessageType>" + messageType + "</MessageType><Headers>" + headers + "</Headers>" + body + "</PlayerMessage>";
        }

        /// <summary>
        /// One Name/Value item. The value is inserted unescaped, so it has to be XML-safe.
        /// </summary>
        static string Header(string name, string value)
        {
            return "<Item><Name>" + name + "</Name><Value>" + value + "</Value></Item>";
        }

        [Fact]
        public void InternalMessageSurvivesToStringAndFromString()
        {
            // The error fields are set too, so the round trip covers them alongside the partner
            // and command fields.
            var sent = new PlayerMessage("a1") { MessageType = MessageType.Internal, Command = PlayerCommand.PauseDownload, PartnerID = "demo", PartnerHost = "games.demo.example", Source = Partner.InitSource.Applet, HasError = true, LastError = "boom" };
            sent.Headers.Add("eventname", "OnGameEnded");

            var read = new PlayerMessage("a1", sent.ToString());

            Assert.Equal(MessageType.Internal, read.MessageType);
            Assert.Equal(PlayerCommand.PauseDownload, read.Command);
            Assert.Equal("demo", read.PartnerID);
            Assert.Equal("games.demo.example", read.PartnerHost);
            Assert.Equal(Partner.InitSource.Applet, read.Source);
            Assert.True(read.HasError);
            Assert.Equal("boom", read.LastError);
            Assert.Equal("OnGameEnded", read.Headers["eventname"]);
        }

        [Fact]
        public void CommandLineWithACommandAndProductBecomesAnExternalMessageWithJsonParams()
        {
            // The partner and host switches come first, then name/value pairs: command and
            // productid go into the request, and theme is an extra.
            PlayerMessage sent = PlayerMessage.CreateMessageFromCommandLine("demo", "games.demo.example",
                new[] { "Launcher.exe", "-partner", "demo", "-host", "games.demo.example", "command", "InstallGame", "productid", "1001", "launchsessionid", "s-7", "theme", "dark" });
            Assert.Equal(MessageType.External, sent.MessageType);
            Assert.Equal(Partner.InitSource.CommandLine, sent.Source);

            var read = new PlayerMessage("b2", sent.ToString());

            Assert.False(read.HasError, read.LastError);
            Assert.Equal(MessageType.External, read.MessageType);
            Assert.Equal(PlayerCommand.InstallGame, read.Command);
            Assert.Equal("1001", read.RequestParams["productid"]);
            Assert.Equal("s-7", read.RequestParams["launchsessionid"]);
            // The partner's own arguments are left out; anything else is passed on as additional data.
            Assert.Single(read.AdditionalData);
            Assert.Equal("dark", read.AdditionalData["theme"]);

            // Without a command the launcher's message is an Initialize.
            PlayerMessage initialize = PlayerMessage.CreateMessageFromCommandLine("demo", "games.demo.example", new[] { "Launcher.exe" });
            Assert.Equal(MessageType.Internal, initialize.MessageType);
            Assert.Equal(PlayerCommand.Initialize, initialize.Command);
        }

        /// <summary>
        /// Text outside ASCII survives a message's XML and its JSON parameters whatever the machine's
        /// default encoding: a probe turns such messages into text and back under the C locale, where
        /// Mono's default encoding is ASCII.
        /// </summary>
        [Fact]
        public void NonAsciiTextSurvivesTheWireFormatUnderAnyLocale()
        {
            string dir = TestSupport.NewTempDirectory();
            try
            {
                // One non-ASCII value travels through the message XML (PartnerID) and one through
                // the JSON parameters (productid). The probe prints one True/False line for each.
                string exe = TestSupport.CompileProgram(dir, "EncodingProbe", @"
using System;
using Telvovo.Core.Player;

class EncodingProbe
{
    static void Main()
    {
        var sent = new PlayerMessage(""a"") { MessageType = MessageType.Internal, Command = PlayerCommand.Initialize, PartnerID = ""démo"", PartnerHost = ""games.demo.example"" };
        Console.WriteLine(new PlayerMessage(""a"", sent.ToString()).PartnerID == ""démo"");
        var command = PlayerMessage.CreateMessageFromCommandLine(""demo"", ""games.demo.example"", new[] { ""Launcher.exe"", ""command"", ""GetGame"", ""productid"", ""café"" });
        Console.WriteLine(new PlayerMessage(""b"", command.ToString()).RequestParams[""productid""] == ""café"");
    }
}");
                // MONO_PATH points at the folder of the loaded core assembly so the probe can
                // resolve Telvovo.Core.
                var environment = new Dictionary<string, string> { { "LC_ALL", "C" }, { "MONO_PATH", Path.GetDirectoryName(typeof(Partner).Assembly.Location) } };
                string output;
                // The probe's output is the assertion message, so a failure shows what it printed.
                Assert.True(0 == Processes.RunMono(exe, "", dir, environment, TimeSpan.FromSeconds(60), out output), output);
                // Trim drops the final newline, and splitting on '\n' matches the Unix line
                // endings the probe writes under Mono.
                Assert.Equal(new[] { "True", "True" }, output.Trim().Split('\n'));
            }
            finally
            {
                TestSupport.DeleteDirectory(dir);
            }
        }

        [Fact]
        public void CommandLineWithoutPartnerOrHostIsRefused()
        {
            // A null partner id is refused, and so is an empty host on the next line.
            Assert.Throws<ApplicationException>(() => PlayerMessage.CreateMessageFromCommandLine(null, "games.demo.example", new[] { "Launcher.exe" }));
            Assert.Throws<ApplicationException>(() => PlayerMessage.CreateMessageFromCommandLine("demo", "", new[] { "Launcher.exe" }));
        }

        [Fact]
        public void MalformedMessagesAreFlaggedWithTheirError()
        {
            string partner = Header("partner", "demo");
            string host = Header("host", "games.demo.example");

            // Each message lacks one thing or has one bad value; the partner is checked before the
            // host. "Dance" is not a PlayerCommand.
            Assert.Equal("Partner ID required", new PlayerMessage("c", Raw("Internal", host + Header("command", "Initialize"))).LastError);
            Assert.Equal("Host required", new PlayerMessage("c", Raw("Internal", partner + Header("command", "Initialize"))).LastError);
            Assert.Equal("Unknown or missing command", new PlayerMessage("c", Raw("Internal", partner + host + Header("command", "Dance"))).LastError);
            // An External message needs a requestformat header.
            Assert.Equal("Unknown or missing Request Format", new PlayerMessage("c", Raw("External", partner + host)).LastError);
            // The format is json, but the JSON carries the unknown command "Dance", so its
            // parameters cannot be read.
            var badJson = new PlayerMessage("c", Raw("External", partner + host + Header("requestformat", "json"), "<Body><Data><![CDATA[{\"Command\":\"Dance\"}]]></Data></Body>"));
            Assert.True(badJson.HasError);
            Assert.Equal("Unable to read request parameters", badJson.LastError);
            // Text that is not XML only sets HasError; its exact message isn't checked.
            var notXml = new PlayerMessage("c", "hello");
            Assert.True(notXml.HasError);
        }
    }
}
