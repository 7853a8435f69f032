/*
 * Loads indicators for RUT with a refused key and with a no-access key. It checks that each prints
 * the error matching its 401 or 403 answer, ending in the symbol as that indicator spelled it, and
 * that neither key is ever negotiated again.
 */
using System.Threading;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Indicators;
using Xunit;

namespace CalvoriaOrderflow.Tests
{
    /// <summary>
    /// A class of its own, so its wait for a retry that must not come runs beside the recovery test.
    /// </summary>
    public class RefusedKeyTests
    {
        [Fact]
        public void RefusedKeyPrintsItsMessageOnEveryIndicatorAndIsNeverRetried()
        {
            Assert.Equal(0, Feed.Count("negotiate " + Feed.InvalidKey));
            calvoriaOrderflow invalid = FeedJobTests.Load(Feed.InvalidKey, "RUT");
            calvoriaOrderflow noAccess = FeedJobTests.Load(Feed.NoAccessKey, "RUT");
            string invalidMessage = "[calvoria ERROR] Order-flow Invalid API key (401) - update your key to resume. ";
            Assert.True(Feed.WaitFor(() => Feed.Printed.Contains(invalidMessage + "(RUT)")));
            Assert.True(Feed.WaitFor(() => Feed.Printed.Contains(
                "[calvoria ERROR] Order-flow This key has no access to Orderflow (403) - use the key made for this integration. (RUT)")));

            // A later indicator with the same refused key prints at once, with no wait, and adds
            // no negotiation.
            calvoriaOrderflow second = FeedJobTests.Load(Feed.InvalidKey, "rut");
            Assert.Contains(invalidMessage + "(rut)", Feed.Printed);

            // Thirty-two seconds outlasts the thirty-second reconnect delay seen in the recovery
            // test, so a retry would show up as a second negotiation.
            Thread.Sleep(32000);
            Assert.Equal(1, Feed.Count("negotiate " + Feed.InvalidKey + " 401"));
            Assert.Equal(1, Feed.Count("negotiate " + Feed.NoAccessKey + " 403"));
            foreach (calvoriaOrderflow indicator in new[] { invalid, noAccess, second })
                indicator.SetState(State.Terminated);
        }
    }
}
