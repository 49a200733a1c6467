/*
 * Checks rules that need neither device nor server: an error model's message taken from the
 * resources, the preset line written for a device, and string values read from an enum whose
 * members share values.
 */
using System.Globalization;
using System.Threading;
using AldeFen.Common.Attributes;
using Common.Devices.Sync;
using SyncRestClient;
using Xunit;

namespace SyncDesk.Tests
{
    public class RulesTests
    {
        [Fact]
        public void SyncErrorMessageComesFromTheResourceText()
        {
            // The UI culture is fixed, so the resource lookup and the expected text resolve in the
            // same language.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
            var error = new SyncErrorModel(SyncErrorCode.UnassignedDeviceError, "x");

            Assert.Equal(inReach.Sync.Resources.RESOURCES_SYNCAPP.SYNCAPP_IMEI_NOT_ASSIGNED, error.Message);
            Assert.False(string.IsNullOrEmpty(error.Message));
        }

        [Fact]
        public void PresetLineDropsRecipientsFromTheEndToFit()
        {
            // 200 recipients make the line far longer than MAX_SCRIPT_LENGTH, so recipients have
            // to be dropped from the end.
            var recipients = string.Join(",", System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(0, 200), i => "person" + i + "@example.com"));

            var line = Commands.GetPresetWriteString(2, recipients, "On \"my\" way");

            Assert.True(System.Text.Encoding.UTF8.GetByteCount(line) + 6 <= inReachSE.MAX_SCRIPT_LENGTH);
            Assert.StartsWith("i,3,2,\"person0@example.com,person1@example.com,", line);
            // Quotes in the message are doubled, a pipe separates the message from the recipients,
            // and the line ends in CRLF.
            Assert.EndsWith("|On \"\"my\"\" way\"\r\n", line);
            Assert.DoesNotContain("person199@", line);
        }

        [Fact]
        public void PresetLineKeepsAPipeInTheMessageAndStopsAtOneRecipient()
        {
            var recipients = string.Join(",", System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(0, 200), i => "person" + i + "@example.com"));

            Assert.EndsWith("@example.com|Left | right\"\r\n", Commands.GetPresetWriteString(2, recipients, "Left | right"));
            var message = new string('m', inReachSE.MAX_SCRIPT_LENGTH);
            // A message as long as the limit on its own still keeps one recipient, so the line
            // exceeds the limit rather than losing every recipient.
            Assert.Equal("i,3,2,\"a@example.com|" + message + "\"\r\n", Commands.GetPresetWriteString(2, "a@example.com,b@example.com", message));
        }

        private enum Small : byte
        {
            [StringValue("One")] One = 1,
            /// <summary>
            /// One and Uno share the value 1, so the assertion accepts either attribute for Uno.
            /// </summary>
            [StringValue("Uno")] Uno = 1,
            [StringValue("Two")] Two = 2
        }

        [Fact]
        public void StringValuesComeFromSmallEnumsWithSharedValues()
        {
            Assert.Equal("Two", Small.Two.GetStringValue("en-US"));
            Assert.Contains(Small.Uno.GetStringValue("en-US"), new[] { "One", "Uno" });
        }
    }
}
