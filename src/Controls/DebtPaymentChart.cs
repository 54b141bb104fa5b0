/*
 * Draws the home page's debt and payment bars: for each period row a debt bar and a payment bar
 * side by side, scaled to the largest amount, with the row's label underneath. It redraws when new
 * rows arrive and when its size changes; with nothing but zero amounts it draws labels only.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using PelneVel.Desktop.Models;

namespace PelneVel.Desktop.Controls;

public sealed class DebtPaymentChart : FrameworkElement
{
    private static readonly Brush DebtBrush = new SolidColorBrush(Color.FromRgb(220, 38, 38));
    private static readonly Brush PaymentBrush = new SolidColorBrush(Color.FromRgb(22, 163, 74));
    private const double LabelHeight = 18;

    private IReadOnlyList<HomePeriodSummaryRow> _items = Array.Empty<HomePeriodSummaryRow>();

    public DebtPaymentChart()
    {
        MinHeight = 160;
        SizeChanged += (_, _) => InvalidateVisual();
    }

    public void SetItems(IEnumerable<HomePeriodSummaryRow> items)
    {
        _items = items.ToList();
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        if (_items.Count == 0 || ActualWidth <= 0 || ActualHeight <= LabelHeight) return;

        var max = _items.Max(x => Math.Max(x.DebtAmount, x.PaymentAmount));
        var slot = ActualWidth / _items.Count;
        var barWidth = Math.Max(1, slot * 0.35);
        var chartHeight = ActualHeight - LabelHeight;
        var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // Labels are thinned out so that at most about twelve stand under a long period.
        var labelStep = Math.Max(1, (int)Math.Ceiling(_items.Count / 12.0));

        for (var i = 0; i < _items.Count; i++)
        {
            var row = _items[i];
            var left = i * slot + (slot - 2 * barWidth) / 2;
            if (max > 0)
            {
                var debtHeight = (double)(row.DebtAmount / max) * chartHeight;
                var paymentHeight = (double)(row.PaymentAmount / max) * chartHeight;
                if (debtHeight > 0) dc.DrawRectangle(DebtBrush, null, new Rect(left, chartHeight - debtHeight, barWidth, debtHeight));
                if (paymentHeight > 0) dc.DrawRectangle(PaymentBrush, null, new Rect(left + barWidth, chartHeight - paymentHeight, barWidth, paymentHeight));
            }

            if (i % labelStep != 0) continue;
            var label = new FormattedText(row.PeriodLabel, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 10, Brushes.Gray, pixelsPerDip);
            dc.DrawText(label, new Point(i * slot + (slot - label.Width) / 2, chartHeight + 2));
        }
    }
}
