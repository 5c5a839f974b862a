/*
 * Runs the YHL indicator through Platform.Run on eight fixed bars spread over four days, then
 * checks its name, its two lines, its notifications and the painted picture. Each test makes a
 * fresh indicator, sets any fields first, and calls Run, which wires the data series and managers,
 * calls Init and delivers the loaded data once. Line values are read by bar index in the run's
 * history series, which is ordered newest first.
 */
using System;
using System.Drawing;
using System.Linq;
using Runtime.Script.Charts;
using TradeApi.History;
using Xunit;

public class YHLTests
{
    // Two bars a day 5 and 2 days back, yesterday and today; day d's high is 10d + 7, its low 10d + 2.
    static Bitmap Run(YHL.YHL indicator)
    {
        var today = DateTime.UtcNow.Date;
        return Platform.Run(indicator, new[] { 5, 2, 1, 0 }.SelectMany(d => new[] {
            new Bar(today.AddDays(-d).AddHours(d == 0 ? 0 : 6), [10 * d + 5, 10 * d + 7, 10 * d + 3, 10 * d + 5]),
            new Bar(d == 0 ? DateTime.UtcNow : today.AddDays(-d).AddHours(18), [10 * d + 5, 10 * d + 6, 10 * d + 2, 10 * d + 5])
        }).ToList());
    }

    [Fact]
    public void InitNamesTheIndicatorAndSaysDataIsLoading()
    {
        var indicator = new YHL.YHL { historyDays = 4 };
        Run(indicator);
        Assert.Equal("YHL (4)", indicator.ScriptShortName);
        Assert.Contains("Data is loading", indicator.Notification[0]);
    }

    [Fact]
    public void DeliveryGivesPastDaysInTheWindowTheirHighAndLow()
    {
        var indicator = new YHL.YHL();
        Run(indicator);
        double n = double.NaN;
        // Indexes run newest first: 0–1 are today's bars, 2–3 yesterday's (high 17, low 12), 4–5
        // those of two days back (27, 22) and 6–7 those of five days back, and with the default
        // settings today and day five get no values.
        Assert.Equal([n, n, 17, 17, 27, 27, n, n], Enumerable.Range(0, 8).Select(indicator.Lines[0].GetValue));
        Assert.Equal([n, n, 12, 12, 22, 22, n, n], Enumerable.Range(0, 8).Select(indicator.Lines[1].GetValue));
        Assert.Equal("", indicator.Notification.Last());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ProjectionPaintsYesterdaysHighAcrossToday(bool applyProjection)
    {
        var indicator = new YHL.YHL { applyProjection = applyProjection };
        var chart = Run(indicator);
        var end = indicator.ChartSource.GetChartPoint(new TimeValue(DateTime.UtcNow, 17), 0);
        // Columns 770 to 789 of the 800-pixel-wide picture lie just left of today's latest bar, on
        // the row for price 17.
        Assert.Equal(applyProjection, Enumerable.Range(chart.Width - 30, 20).Any(x => chart.GetPixel(x, (int)Math.Round(end.Y)) == indicator.Lines[0].Color));
    }

    [Fact]
    public void CompleteIgnoresLaterDeliveries()
    {
        var indicator = new YHL.YHL();
        Run(indicator);
        int comments = indicator.Notification.Count;
        indicator.HistoricalDataManager.Deliver();
        Assert.Equal(comments, indicator.Notification.Count);
    }
}
