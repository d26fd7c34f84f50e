/*
 * Runs one SIX Wrapper session in order: login, a booked purchase, a refused purchase, the
 * closing, and logout. Each call returns JSON that is checked for a zero or non-zero Code and
 * selected fields. The assembly attribute turns off parallel execution for every test in this
 * assembly, so tests that share static state or a fixed config file never run at once.
 */
using System.Text.Json;
using Bridetia.Ralvovik.DeviceConnector.Terminal.SIX;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bridetia.Ralvovik.Tests
{
    public class SixTests
    {
        private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

        [Fact]
        public void LoginTransactionClosingLogout()
        {
            // One instance carries the session, so the calls below depend on the login that comes
            // before them.
            var wrapper = new Wrapper();

            Assert.Equal(0, Json(wrapper.Login("ECR1", "CHF", "de", "T42", 0)).GetProperty("Code").GetInt32());

            // The amount is in minor units: 1250 appears on both slips as "12.50 CHF".
            JsonElement booked = Json(wrapper.Transaction("Purchase", 1250, "", 7, 0));
            Assert.Equal(0, booked.GetProperty("Code").GetInt32());
            Assert.Equal(1250, booked.GetProperty("Amount").GetInt32());
            Assert.Equal("T42", booked.GetProperty("TID").GetString());
            Assert.False(string.IsNullOrEmpty(booked.GetProperty("RefNo").GetString()));
            Assert.Contains("12.50 CHF", booked.GetProperty("CustomerSlip").GetString());
            Assert.Contains("12.50 CHF", booked.GetProperty("DealerSlip").GetString());

            // A zero amount with reference REF9 is refused, with a non-zero Code and Amount 0.
            JsonElement refused = Json(wrapper.Transaction("Purchase", 0, "REF9", 8, 0));
            Assert.NotEqual(0, refused.GetProperty("Code").GetInt32());
            Assert.Equal(0, refused.GetProperty("Amount").GetInt32());

            JsonElement closing = Json(wrapper.Closing());
            Assert.Equal(0, closing.GetProperty("Code").GetInt32());
            // Only the booked purchase counts in the closing, so the refused one must not raise
            // the count or the total.
            Assert.Contains("Transactions 1", closing.GetProperty("ClosingSlip").GetString());
            Assert.Contains("12.50 CHF", closing.GetProperty("ClosingSlip").GetString());

            Assert.Equal(0, Json(wrapper.Logout()).GetProperty("Code").GetInt32());
        }
    }
}
