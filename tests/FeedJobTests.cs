/*
 * Drives calvoriaOrderflow indicators and CalvoRiaOrderflowClient against the feed process through
 * the Feed helper, counting its printed negotiate, joined and closed lines. Load walks an
 * indicator through the platform's states, and Plots polls the current bar. The tests check that
 * indicators on one key and symbol share one negotiation and connection, that flow is summed per
 * bar and only in real time, that removing the last indicator closes the connection, that a
 * dropped connection rejoins after thirty seconds, and the client's start rules and events.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Indicators;
using Xunit;

namespace CalvoriaOrderflow.Tests
{
    /// <summary>
    /// The jobs, through calvoriaOrderflow driven as the platform drives it, against the feed
    /// stand-in. One class, so they run one after another: the recovery test drops every
    /// connection.
    /// </summary>
    public class FeedJobTests
    {
        /// <summary>
        /// Inputs are set after SetDefaults and before Configure. A null key leaves the default key
        /// in place. Each Tick(true) opens a bar: one in Historical and, when live is set, one more
        /// in Realtime.
        /// </summary>
        internal static calvoriaOrderflow Load(string key, string symbol, CalvoriaValueOrderFlow valueType = CalvoriaValueOrderFlow.Dex, CalvoriaDteType dte = CalvoriaDteType.DTE_0, bool live = true)
        {
            calvoriaOrderflow indicator = new calvoriaOrderflow();
            indicator.SetState(State.SetDefaults);
            if (key != null)
                indicator.APIKey = key;
            indicator.ticker = symbol;
            indicator.ValueType = valueType;
            indicator.Dte = dte;
            indicator.SetState(State.Configure);
            indicator.SetState(State.DataLoaded);
            indicator.SetState(State.Historical);
            indicator.Tick(true);
            if (live)
            {
                indicator.SetState(State.Realtime);
                indicator.Tick(true);
            }
            return indicator;
        }

        /// <summary>
        /// Tick(false) updates the current bar without opening a new one. The poll ends when index
        /// 0 equals the total or when Feed.WaitFor gives up.
        /// </summary>
        private static bool Plots(calvoriaOrderflow indicator, double total)
        {
            return Feed.WaitFor(() =>
            {
                indicator.Tick(false);
                return indicator.Impulsions[0] == total;
            });
        }

        [Fact]
        public void LivePlotAddsTheChosenReadingOfItsSymbolToTheCurrentBar()
        {
            int negotiations = Feed.Count("negotiate " + Feed.Key);
            List<calvoriaOrderflow> indicators = new List<calvoriaOrderflow>();
            foreach (CalvoriaDteType dte in new[] { CalvoriaDteType.DTE_0, CalvoriaDteType.DTE_1 })
                foreach (CalvoriaValueOrderFlow valueType in new[] { CalvoriaValueOrderFlow.Dex, CalvoriaValueOrderFlow.Gex, CalvoriaValueOrderFlow.Convexity })
                    indicators.Add(Load(Feed.Key, "ES_SPX", valueType, dte));
            calvoriaOrderflow historical = Load(Feed.Key, "ES_SPX", live: false);
            // Seven indicators on one key and symbol, the historical one included, produce a
            // single join of the group.
            Assert.True(Feed.WaitFor(() => Feed.Count("joined feed_ES_SPX_orderflow_orderflow") == 1));

            // The NQ_NDX line goes to another group, so it must not reach these indicators.
            Feed.Send("ES_SPX 1 2 3 4 5 6");
            Feed.Send("NQ_NDX 100 100 100 100 100 100");
            Feed.Send("ES_SPX -2 -4 -6 -8 -10 -12");
            for (int i = 0; i < indicators.Count; i++)
            {
                // Readings 1..6 in order Dex, Gex, Convexity, then the same for 1 DTE.
                double total = -(i + 1);
                // With i = 0 the two ES_SPX lines bring Dex readings 1 and -2, so Impulsions[0] is
                // -1, Values[1][0] is 1 and Values[2][0] is -1.
                Assert.True(Plots(indicators[i], total), "indicator " + i + " plots " + indicators[i].Impulsions[0]);
                Assert.Equal(-total, indicators[i].Values[1][0]);
                Assert.Equal(total, indicators[i].Values[2][0]);

                // Opening a bar starts the current total at zero and moves the finished bar's
                // total to index 1.
                indicators[i].Tick(true);
                Assert.Equal(0, indicators[i].Impulsions[0]);
                Assert.Equal(total, indicators[i].Impulsions[1]);
            }
            // All these indicators together added only one negotiation for the key.
            Assert.Equal(negotiations + 1, Feed.Count("negotiate " + Feed.Key));

            // Flow received while historical bars are processed goes neither on them nor on the
            // first live bar.
            historical.Tick(true);
            Assert.Equal(0, historical.Impulsions[0]);
            historical.SetState(State.Realtime);
            historical.Tick(true);
            Assert.Equal(0, historical.Impulsions[0]);

            indicators.Add(historical);
            foreach (calvoriaOrderflow indicator in indicators)
                indicator.SetState(State.Terminated);
            // The connection closes once, and only after every indicator on it is terminated.
            Assert.True(Feed.WaitFor(() => Feed.Count("closed feed_ES_SPX_orderflow_orderflow") == 1));
        }

        [Fact]
        public void PlaceholderKeyPrintsTheRegistrationErrorAndNeverNegotiates()
        {
            // A null key leaves the default placeholder, so no negotiation with that text may
            // appear either before or after loading.
            Assert.Equal(0, Feed.Count("negotiate Insert Key Here"));
            calvoriaOrderflow indicator = Load(null, "SPX");
            // Gives the background registration a second to fail and print before the check.
            Thread.Sleep(1000);
            Assert.Contains("[calvoria ERROR] Order-flow registration failed because the API key is not valid.", Feed.Printed);
            Assert.Equal(0, Feed.Count("negotiate Insert Key Here"));
            indicator.SetState(State.Terminated);
        }

        [Fact]
        public void RemovingTheLastIndicatorOfAKeyAndSymbolClosesTheConnection()
        {
            calvoriaOrderflow first = Load(Feed.Key, "NDX");
            // The padded lower-case symbol maps to the same group as NDX, so the two indicators
            // make one join.
            calvoriaOrderflow second = Load(Feed.Key, " ndx ");
            Assert.True(Feed.WaitFor(() => Feed.Count("joined feed_NDX_orderflow_orderflow") == 1));

            first.SetState(State.Terminated);
            Feed.Send("NDX 1 0 0 0 0 0");
            Assert.True(Plots(second, 1));
            Assert.Equal(0, Feed.Count("closed feed_NDX_orderflow_orderflow"));

            second.SetState(State.Terminated);
            Assert.True(Feed.WaitFor(() => Feed.Count("closed feed_NDX_orderflow_orderflow") == 1));
        }

        [Fact]
        public void DroppedConnectionReconnectsAfterThirtySecondsAndPlotsAgain()
        {
            calvoriaOrderflow indicator = Load(Feed.Key, "NQ_NDX");
            Assert.True(Feed.WaitFor(() => Feed.Count("joined feed_NQ_NDX_orderflow_orderflow") == 1));
            Feed.Send("NQ_NDX 1 0 0 0 0 0");
            Assert.True(Plots(indicator, 1));

            Feed.Send("drop");
            // At 25 seconds no rejoin may have happened yet; the longer wait that follows must
            // then see the second join.
            Thread.Sleep(25000);
            Assert.Equal(1, Feed.Count("joined feed_NQ_NDX_orderflow_orderflow"));
            Assert.True(Feed.WaitFor(() => Feed.Count("joined feed_NQ_NDX_orderflow_orderflow") == 2, 15));
            Feed.Send("NQ_NDX 2 0 0 0 0 0");
            // The total is 3 because the bar keeps the 1 received before the drop and adds the 2
            // received after it.
            Assert.True(Plots(indicator, 3));
            indicator.SetState(State.Terminated);
        }

        [Fact]
        public async Task ClientRaisesConnectedAndDecodedReadingsAndNoDisconnectedOnStop()
        {
            Assert.Equal(0, Feed.Count("joined feed_SPY_orderflow_orderflow"));
            using (CalvoRiaOrderflowClient client = new CalvoRiaOrderflowClient())
            {
                int connected = 0, disconnected = 0;
                TaskCompletionSource<orderflow_proto.Orderflow> received = new TaskCompletionSource<orderflow_proto.Orderflow>();
                client.Connected += (sender, e) => connected++;
                client.Disconnected += (sender, e) => disconnected++;
                client.OrderflowReceived += (sender, e) => received.TrySetResult(e.Message);

                // A blank key and an empty symbol are refused with ArgumentException without
                // raising Connected. Starting a client that is already started gives
                // InvalidOperationException.
                await Assert.ThrowsAsync<ArgumentException>(() => client.StartAsync(" ", null, "SPY", CancellationToken.None));
                await Assert.ThrowsAsync<ArgumentException>(() => client.StartAsync(Feed.Key, null, "", CancellationToken.None));
                await client.StartAsync(Feed.Key, null, "spy", CancellationToken.None);
                Assert.Equal(1, connected);
                await Assert.ThrowsAsync<InvalidOperationException>(() => client.StartAsync(Feed.Key, null, "SPY", CancellationToken.None));

                Assert.True(Feed.WaitFor(() => Feed.Count("joined feed_SPY_orderflow_orderflow") == 1));
                // Readings travel as whole hundredths, so 1.25, -2, 0.5 and -0.01 come back
                // exactly.
                Feed.Send("SPY 1.25 -2 0.5 0 0 -0.01");
                Assert.Same(received.Task, await Task.WhenAny(received.Task, Task.Delay(10000)));
                orderflow_proto.Orderflow message = await received.Task;
                Assert.Equal("SPY", message.Ticker);
                Assert.Equal(1.25, message.DexOrderflowValue);
                Assert.Equal(-2, message.GexOrderflowValue);
                Assert.Equal(0.5, message.ConvexityOrderflowValue);
                Assert.Equal(-0.01, message.OneConvexityOrderflowValue);

                await client.StopAsync(CancellationToken.None);
                Assert.True(Feed.WaitFor(() => Feed.Count("closed feed_SPY_orderflow_orderflow") == 1));
                // Half a second lets a late Disconnected event arrive before the assertion that
                // stopping raised none.
                Thread.Sleep(500);
                Assert.Equal(0, disconnected);
            }
        }
    }
}
