// A plain stand-in for the trading platform's script API and chart host, with a start that runs
// an indicator on bars from a CSV file.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Runtime.Script;
using Runtime.Script.Charts;
using TradeApi.History;
using TradeApi.Indicators;
#pragma warning disable CS9113 // unread names and captions

namespace Runtime.Script
{
    /// <summary>
    /// Imitates the platform's script API and chart host so that an IndicatorBuilder can run
    /// outside it, and adds a start that drives one. HistoricalData keeps bars newest first, so
    /// index 0 is the latest bar. HistoricalDataManager.Get merges bars into buckets of the
    /// request's period and remembers each result, and OnLoaded fires only when Deliver runs, which
    /// Run calls after Init returns. ChartSource maps time and price linearly onto the bitmap, from
    /// the oldest to the newest bar and from the highest high to the lowest low. Main loads the
    /// first IndicatorBuilder subclass from an assembly and sets its fields from name=value
    /// arguments, clamped by SimpleNumeric. It then reads CSV bars, runs the indicator, saves the
    /// picture and prints the first two lines per bar, oldest first.
    /// </summary>
    public enum InputType { CheckBox, Integer }
    public enum TickStatus { IsBar }
    public class DisplayGroupAttribute(string name) : Attribute;
    public class InputParameterAttribute(InputType type, string caption, int order) : Attribute;
    public class SimpleNumericAttribute(int min, int max) : Attribute { public readonly int Min = min, Max = max; }
    public class Credentials { public string ProjectName; }
    public class InstrumentsManager { public Instrument Current; }

    public class Notification : List<string> { public void Comment(string text) => Add(text); }

    public abstract class IndicatorBuilder
    {
        public readonly Credentials Credentials = new();
        public readonly Lines Lines = new();
        public readonly Notification Notification = new();
        public string ScriptShortName;
        public InstrumentsManager InstrumentsManager;
        public HistoricalData HistoryDataSeries;
        public HistoricalDataManager HistoricalDataManager;
        public ChartSource ChartSource;
        public abstract void Init();
        public abstract void Update(TickStatus args);
        public abstract void OnPaintChart(object sender, PaintChartEventArgs args);
        public abstract void Complete();
    }
}

namespace Runtime.Script.Charts
{
    public class PaintChartEventArgs { public Graphics Graphics; }
    public record struct TimeValue(DateTime Time, double Value);

    public class ChartSource(HistoricalData bars, Size size)
    {
        readonly DateTime first = bars.GetTimeUtc(bars.Count - 1), last = bars.GetTimeUtc(0);
        readonly double low = Enumerable.Range(0, bars.Count).Min(i => bars.GetValue(PriceType.Low, i)),
            high = Enumerable.Range(0, bars.Count).Max(i => bars.GetValue(PriceType.High, i));

        public int FindWindow(IndicatorBuilder indicator) => 0;

        public PointF GetChartPoint(TimeValue point, int window) => new PointF(
            (float)((point.Time.ToUniversalTime() - first).Ticks * (size.Width - 1.0) / (last - first).Ticks),
            (float)((high - point.Value) * (size.Height - 1) / (high - low)));
    }
}

namespace TradeApi.History
{
    public enum PriceType { Open, High, Low, Close }
    public static class Period { public static readonly TimeSpan DAY = TimeSpan.FromDays(1); }
    public class Instrument { public List<Bar> Bars; }
    public record struct Bar(DateTime Time, double[] Prices);
    public record struct Interval(DateTime From, DateTime To);

    public class TimeHistoricalRequest(Instrument instrument, string dataType, TimeSpan period, int count)
    {
        public Instrument Instrument => instrument;
        public string DataType => dataType;
        public TimeSpan Period => TimeSpan.FromTicks(period.Ticks * count);
    }

    public class HistoricalData(TimeHistoricalRequest request, IEnumerable<Bar> bars)
    {
        public TimeHistoricalRequest HistoricalRequest => request;
        readonly List<Bar> bars = bars.OrderByDescending(b => b.Time).ToList();
        public int Count => bars.Count;
        public DateTime GetTimeUtc(int i) => i >= 0 && i < Count ? bars[i].Time : DateTime.MinValue;
        public double GetValue(PriceType type, int i) => bars[i].Prices[(int)type];
        public int FindInterval(DateTime time) =>
            bars.FindIndex(b => b.Time <= time && time < b.Time + HistoricalRequest.Period);
    }

    public class HistoricalDataManager
    {
        readonly List<HistoricalData> served = new();
        public event Action<HistoricalData> OnLoaded;

        public HistoricalData Get(TimeHistoricalRequest request, Interval interval)
        {
            var data = new HistoricalData(request, request.Instrument.Bars
                .Where(b => b.Time >= interval.From && b.Time < interval.To).OrderBy(b => b.Time)
                .GroupBy(b => b.Time.Ticks - b.Time.Ticks % request.Period.Ticks, b => b.Prices)
                .Select(g => new Bar(new DateTime(g.Key, DateTimeKind.Utc),
                    [g.First()[0], g.Max(p => p[1]), g.Min(p => p[2]), g.Last()[3]])));
            served.Add(data);
            return data;
        }

        // The platform loads data after Init has returned.
        public void Deliver() => served.ForEach(data => OnLoaded?.Invoke(data));
    }
}

namespace TradeApi.Indicators
{
    public enum LineStyle { Dash }

    public class Line
    {
        readonly Dictionary<int, double> values = new();
        public string Name;
        public Color Color; public int Width; public LineStyle Style;
        public void SetValue(double value, int barIndex) => values[barIndex] = value;
        public double GetValue(int barIndex) => values.TryGetValue(barIndex, out var value) ? value : double.NaN;
    }

    public class Lines : List<Line>
    {
        public Line this[string name] => Find(l => l.Name == name);
        public void Set(string name) => Add(new Line { Name = name });
    }
}

public static class Platform
{
    public static void Main(string[] args)
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        var indicator = (IndicatorBuilder)Activator.CreateInstance(Assembly.LoadFrom(args[0]).GetTypes()
            .First(t => t.IsSubclassOf(typeof(IndicatorBuilder))));
        foreach (var input in args.Skip(3).Select(a => a.Split('=')))
        {
            var field = indicator.GetType().GetField(input[0]);
            var value = Convert.ChangeType(input[1], field.FieldType);
            var limits = field.GetCustomAttribute<SimpleNumericAttribute>();
            field.SetValue(indicator, limits == null ? value : Math.Min(Math.Max((int)value, limits.Min), limits.Max));
        }
        var bars = File.ReadLines(args[1]).Skip(1).Select(line => line.Split(',')).Select(f => new Bar(
            DateTime.Parse(f[0], null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal),
            f.Skip(1).Select(double.Parse).ToArray())).ToList();

        Run(indicator, bars).Save(args[2]);
        Console.WriteLine(indicator.ScriptShortName);
        var data = indicator.HistoryDataSeries;
        for (int i = data.Count - 1; i >= 0; i--)
            Console.WriteLine($"{data.GetTimeUtc(i):u} {indicator.Lines[0].GetValue(i)} {indicator.Lines[1].GetValue(i)}");
    }

    // The chart run, from Init to Complete; returns the painted picture.
    public static Bitmap Run(IndicatorBuilder indicator, List<Bar> bars)
    {
        var bitmap = new Bitmap(800, 400);
        var instrument = new Instrument { Bars = bars };
        indicator.InstrumentsManager = new InstrumentsManager { Current = instrument };
        indicator.HistoricalDataManager = new HistoricalDataManager();
        indicator.HistoryDataSeries = new HistoricalData(new TimeHistoricalRequest(instrument, "Bid", TimeSpan.Zero, 1), bars);
        indicator.ChartSource = new ChartSource(indicator.HistoryDataSeries, bitmap.Size);
        indicator.Init();
        indicator.HistoricalDataManager.Deliver();
        using var graphics = Graphics.FromImage(bitmap);
        graphics.Clear(Color.White);
        indicator.OnPaintChart(null, new PaintChartEventArgs { Graphics = graphics });
        indicator.Complete();
        return bitmap;
    }
}
