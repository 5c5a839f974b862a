/*
 * Draws daily high and low values as two dashed indicator lines on an intraday chart, and can
 * project one day's levels across the current day. Init requests daily bars and subscribes to the
 * loaded event. When the bars arrive, OnLoadedHandler runs every chart bar through FindHighLow,
 * which maps the bar to a daily bar and writes that bar's high and low into the two lines.
 * isLoaded then lets OnPaintChart draw the projection, and Complete removes the subscription.
 */
using System;
using System.Drawing;
using Runtime.Script;
using Runtime.Script.Charts;
using TradeApi.History;
using TradeApi.Indicators;
using PaintChartEventArgs = Runtime.Script.Charts.PaintChartEventArgs;

namespace YHL
{
    [DisplayGroup("Trend")]
    public class YHL : IndicatorBuilder
    {
        [InputParameter(InputType.CheckBox, "Apply projection?", 1)]
        public bool applyProjection;

        /// <summary>
        /// SimpleNumeric limits this to 1 through 15, and Init also uses it to widen the daily
        /// request window.
        /// </summary>
        [InputParameter(InputType.Integer, "Day's back", 0)]
        [SimpleNumeric(1, 15)]
        public int historyDays = 3;

        private TradeApi.History.HistoricalData dayData;
        /// <summary>
        /// Stays false until a chart bar maps to daily index 1, so bars handled before that get no
        /// line values; only Init resets it.
        /// </summary>
        private bool dayBorder;
        private bool isLoaded;

        public YHL()
        {
            Credentials.ProjectName = "Yesterday's High Low";

            Lines.Set("BackwardHigh");
            Lines["BackwardHigh"].Color = Color.FromArgb(108, 255, 174);
            Lines["BackwardHigh"].Width = 2;
            Lines["BackwardHigh"].Style = LineStyle.Dash;

            Lines.Set("BackwardLow");
            Lines["BackwardLow"].Color = Color.FromArgb(58, 167, 255);
            Lines["BackwardLow"].Width = 2;
            Lines["BackwardLow"].Style = LineStyle.Dash;
        }

        public override void Init()
        {
            ScriptShortName = string.Format("YHL ({0})", historyDays);
            var dayReq = new TimeHistoricalRequest(
                InstrumentsManager.Current,
                HistoryDataSeries.HistoricalRequest.DataType,
                Period.DAY, 1);

            // With historyDays = 3, the daily request runs from four days before now to one day
            // after now.
            var startDate = DateTime.UtcNow.AddDays(-(historyDays + 1));
            var endDate = DateTime.UtcNow.AddDays(1);

            // Complete removes this handler, and the handler recomputes every chart bar rather
            // than only the data passed in.
            HistoricalDataManager.OnLoaded += OnLoadedHandler;
            dayData = HistoricalDataManager.Get(dayReq, new Interval(startDate, endDate));

            dayBorder = false;
            Notification.Comment("\r\n\r\nData is loading");
        }

        private void OnLoadedHandler(TradeApi.History.HistoricalData data)
        {
            Notification.Comment("");

            for (int i = 0; i < HistoryDataSeries.Count; i++)
            {
                FindHighLow(i);
            }

            isLoaded = true;
        }

        public override void Update(TickStatus args)
        {
        }

        private void FindHighLow(int barIndex)
        {
            DateTime barTime = HistoryDataSeries.GetTimeUtc(barIndex);

            if (barTime == DateTime.MinValue)
                return;

            // A result of -1 means no daily bar covers this time, so this chart bar is left
            // without values.
            int dayIndex = dayData.FindInterval(barTime);
            if (dayIndex == -1)
                return;

            if (!dayBorder && dayIndex == 1)
                dayBorder = true;

            if (dayBorder)
            {
                var high = dayData.GetValue(PriceType.High, dayIndex);
                var low = dayData.GetValue(PriceType.Low, dayIndex);

                // Lines[0] and Lines[1] are taken as the high and low lines in the order the
                // constructor sets them.
                Lines[0].SetValue(high, barIndex);
                Lines[1].SetValue(low, barIndex);
            }
        }

        public override void OnPaintChart(object sender, PaintChartEventArgs args)
        {
            // Waits for isLoaded because the projection reads daily index 1 from dayData.
            if (applyProjection && isLoaded)
            {
                using var penHigh = new Pen(Lines[0].Color, Lines[0].Width * 1.5f);
                float[] dashValues = { 2, 2};
                penHigh.DashPattern = dashValues;
                // The segment runs from local midnight to the last tick before the next midnight,
                // for example from 00:00 to 23:59:59.9999999.
                args.Graphics.DrawLine(penHigh,
                    ChartSource.GetChartPoint(new TimeValue(DateTime.UtcNow.ToLocalTime().Date, dayData.GetValue(PriceType.High, 1)), ChartSource.FindWindow(this)),
                    ChartSource.GetChartPoint(new TimeValue(DateTime.UtcNow.ToLocalTime().Date.AddDays(1).AddTicks(-1), dayData.GetValue(PriceType.High, 1)), ChartSource.FindWindow(this)));

                using var penLow = new Pen(Lines[1].Color, Lines[1].Width * 1.5f);
                penLow.DashPattern = dashValues;
                args.Graphics.DrawLine(penLow,
                    ChartSource.GetChartPoint(new TimeValue(DateTime.UtcNow.ToLocalTime().Date, dayData.GetValue(PriceType.Low, 1)), ChartSource.FindWindow(this)),
                    ChartSource.GetChartPoint(new TimeValue(DateTime.UtcNow.ToLocalTime().Date.AddDays(1).AddTicks(-1), dayData.GetValue(PriceType.Low, 1)), ChartSource.FindWindow(this)));
            }
        }

        public override void Complete()
        {
            HistoricalDataManager.OnLoaded -= OnLoadedHandler;
        }
    }
}
